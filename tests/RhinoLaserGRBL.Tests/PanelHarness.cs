using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using HeadlessEto;
using Rhino;
using RhinoLaserGRBL.Settings;
using Xunit;

namespace RhinoLaserGRBL.Tests;

/// <summary>
/// The laser panel as a person meets it, for tests. Eto allows one Application per process and
/// the headless platform keeps WPF's thread rule, while xunit runs tests on changing threads; so
/// one long-lived UI thread does all UI work. On first use it starts the Application, loads the
/// plug-in (PlugInFixture, the one loader), opens a document and runs "RhinoLaserPanel", pumps
/// what the panel queued on open (first-run wizard, license notice), keeps that as
/// <see cref="Startup"/> and closes the windows. Every member may be called from any thread; the
/// work runs on the UI thread with the Eto queue pumped before and after it. Dialogs answer from
/// Console.In, which is empty (No / Cancel) except inside <see cref="Transcript"/>.
/// </summary>
internal static class PanelHarness
{
    private static readonly BlockingCollection<Action> s_work = new();
    private static readonly List<Exception> s_uiErrors = new();
    private static readonly Lazy<int> s_uiThread = new(Start);

    /// <summary>What opening the panel printed (message boxes) and then showed (panel and windows).</summary>
    public static string Startup => s_uiThread.Value > 0 ? s_startup : "";

    private static string s_startup = "";

    public static LaserSettings Settings => PlugInFixture.PlugIn.LaserSettings;

    private static int Start()
    {
        int id = 0;
        ExceptionDispatchInfo failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                HeadlessPlatform.EnsureApplication();
                HeadlessPlatform.Current.UnhandledException = ex => { lock (s_uiErrors) s_uiErrors.Add(ex); };
                Console.SetIn(TextReader.Null);
                _ = PlugInFixture.PlugIn;
                RhinoDoc.Create("");
                id = Environment.CurrentManagedThreadId;
                s_startup = Capture(() =>
                {
                    Assert.True(RhinoApp.RunScript("RhinoLaserPanel", false));
                    Pump();
                    Console.Write(UiTree.Show());
                });
                foreach (var window in HeadlessPlatform.Current.OpenWindows) window.Close();
                ThrowUiErrors();
            }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            ready.Set();
            foreach (Action work in s_work.GetConsumingEnumerable()) work();
        }) { IsBackground = true, Name = "Eto UI (tests)" };
        thread.Start();
        ready.Wait();
        failure?.Throw();
        return id;
    }

    /// <summary>Runs <paramref name="work"/> on the UI thread (inline when already there), pumps
    /// the Eto queue around it and returns its result; its exception, or one raised by a queued UI
    /// action meanwhile, is rethrown here.</summary>
    public static T Run<T>(Func<T> work)
    {
        if (Environment.CurrentManagedThreadId == s_uiThread.Value)
        {
            T inline = work();
            Pump();
            return inline;
        }
        T result = default;
        ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        s_work.Add(() =>
        {
            try
            {
                HeadlessPlatform.EnsureApplication(); // the UI thread stays this one
                Pump();
                result = work();
                Pump();
                ThrowUiErrors();
            }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        if (!done.Wait(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("The UI thread did not finish the work within 60 s.");
        error?.Throw();
        return result;
    }

    public static void Run(Action work) => Run(() => { work(); return 0; });

    /// <summary>Clicks each caption in turn (UiTree.FindClickable); fails when one is not reachable.</summary>
    public static void Click(params string[] captions) => Run(() =>
    {
        foreach (string caption in captions)
        {
            string done = UiTree.Click(caption);
            Assert.False(done.StartsWith("not clicked", StringComparison.Ordinal), done);
            Pump();
        }
    });

    /// <summary>Sets each "label value" in turn (UiTree.Set); fails when the value was not taken.</summary>
    public static void Set(params string[] fields) => Run(() =>
    {
        foreach (string field in fields)
        {
            string done = UiTree.Set(field);
            Assert.False(done.StartsWith("not set", StringComparison.Ordinal) || done.Contains(" = ("), done);
            Pump();
        }
    });

    /// <summary>The open panel and windows as text (what is visible on the selected tabs).</summary>
    public static string Show() => Run(UiTree.Show);

    /// <summary>Runs UI work with <paramref name="answers"/> as the lines dialogs read and returns
    /// what was printed (message boxes, dialog prompts). Fails when an answer was left unasked.</summary>
    public static string Transcript(Action work, params string[] answers) => Run(() =>
    {
        var input = new StringReader(string.Join("\n", answers));
        Console.SetIn(input);
        try
        {
            string printed = Capture(work);
            string unasked = input.ReadToEnd();
            Assert.True(unasked.Length == 0, $"Not asked for: {unasked}\n{printed}");
            return printed;
        }
        finally { Console.SetIn(TextReader.Null); }
    });

    /// <summary>Transcript of clicking the captions in turn.</summary>
    public static string ClickTranscript(string[] captions, params string[] answers) => Transcript(() => Click(captions), answers);

    /// <summary>A new empty document (layer "Default"), made active, for a test to start from.</summary>
    public static RhinoDoc NewDocument() => Run(() => RhinoDoc.Create(""));

    /// <summary>Puts back every machine setting (not the process rules) when disposed, and saves.</summary>
    public static IDisposable KeepMachineSettings()
    {
        var properties = typeof(LaserSettings).GetProperties().Where(p => p.CanWrite && p.Name != nameof(LaserSettings.ColorRules)).ToArray();
        object[] saved = properties.Select(p => p.GetValue(Settings)).ToArray();
        return new Restore(() =>
        {
            for (int i = 0; i < properties.Length; i++) properties[i].SetValue(Settings, saved[i]);
            Settings.Save();
        });
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private static string Capture(Action work)
    {
        var printed = new StringWriter();
        TextWriter before = Console.Out;
        Console.SetOut(printed);
        try { work(); Pump(); }
        finally { Console.SetOut(before); }
        return printed.ToString();
    }

    private static void Pump()
    {
        for (int round = 0; round < 100 && HeadlessPlatform.Current.Pump() > 0; round++) { }
    }

    private static void ThrowUiErrors()
    {
        Exception[] errors;
        lock (s_uiErrors) { errors = s_uiErrors.ToArray(); s_uiErrors.Clear(); }
        if (errors.Length > 0) throw new AggregateException("A queued UI action failed.", errors);
    }
}
