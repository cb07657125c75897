// Headless stand-in for the Eto platform Rhino provides to plug-ins (Eto.Wpf on Windows, Eto.Mac
// on macOS). Neither exists on Linux and no Eto platform package is served, so this one keeps
// every widget's state in memory: one HandlerProxy answers for every Eto handler interface.
// What a real platform does and this one keeps: widgets' changed events are raised when a value
// changes; Application.Invoke/AsyncInvoke are queued for the UI thread and run when the host calls
// Pump(); MessageBox and file dialogs talk on the console (ConsoleDialogs); and WPF's thread rule:
// a control used from a thread other than the one that created it throws InvalidOperationException.
using System.Collections.Concurrent;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace HeadlessEto
{
    public sealed class HeadlessPlatform : Platform
    {
        /// <summary>The message WPF's Dispatcher gives for a control used from a foreign thread.</summary>
        public const string WrongThreadMessage = "The calling thread cannot access this object because a different thread owns it.";

        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        private readonly List<Window> _openWindows = new List<Window>();

        public override string ID => "Headless";
        public override bool IsDesktop => true;

        /// <summary>Managed thread id of the UI thread (the one that created the Application).</summary>
        public int UIThreadId { get; internal set; } = Environment.CurrentManagedThreadId;

        public bool IsUIThread => Environment.CurrentManagedThreadId == UIThreadId;

        /// <summary>Set when a queued action throws; the default prints it to stderr and goes on
        /// (Rhino reports UI exceptions and keeps running).</summary>
        public Action<Exception> UnhandledException { get; set; } =
            ex => Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);

        public static HeadlessPlatform Current => Platform.Instance as HeadlessPlatform;

        /// <summary>
        /// The one Application of the process, created on first use. The calling thread becomes the
        /// UI thread (the one Pump runs on and Invoke marshals to), so a test framework that runs
        /// each test on its own thread calls this at the start of each test. Controls keep
        /// belonging to the thread that created them.
        /// </summary>
        public static Application EnsureApplication()
        {
            if (Application.Instance is { } app)
            {
                if (Current is { } platform)
                    platform.UIThreadId = Environment.CurrentManagedThreadId;
                return app;
            }
            return new Application(new HeadlessPlatform());
        }

        public HeadlessPlatform()
        {
            var etoAssembly = typeof(Widget).Assembly;
            foreach (Type type in etoAssembly.GetExportedTypes())
            {
                // Every handler interface of a widget (Button.IHandler, ...) and the few shared ones
                // not called IHandler (Screen.IScreensHandler, Window.IWindowHandler).
                if (!type.IsInterface || !type.IsNested || !type.Name.EndsWith("Handler", StringComparison.Ordinal))
                    continue;
                Type iface = type;
                Add(iface, () => HandlerProxy.Create(iface, this));
            }
        }

        /// <summary>Opened windows (Form.Show) not yet closed, oldest first.</summary>
        public IReadOnlyList<Window> OpenWindows { get { lock (_openWindows) return _openWindows.ToList(); } }

        internal void WindowOpened(Window w) { lock (_openWindows) if (!_openWindows.Contains(w)) _openWindows.Add(w); }
        internal void WindowClosed(Window w) { lock (_openWindows) _openWindows.Remove(w); }

        internal void Enqueue(Action action) => _queue.Enqueue(action);

        internal void InvokeOnUIThread(Action action)
        {
            if (IsUIThread) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim(false);
            _queue.Enqueue(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs, on the UI thread, every queued Invoke/AsyncInvoke action (also those queued by the
        /// actions themselves). The host calls it between commands and while it waits for input.
        /// Returns the number of actions run.
        /// </summary>
        public int Pump()
        {
            if (!IsUIThread)
                throw new InvalidOperationException(WrongThreadMessage);
            int count = 0;
            // A cap keeps an action that re-queues itself from starving the caller.
            while (count < 10000 && _queue.TryDequeue(out Action action))
            {
                count++;
                try { action(); }
                catch (Exception ex) { UnhandledException?.Invoke(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex); }
            }
            return count;
        }
    }
}
