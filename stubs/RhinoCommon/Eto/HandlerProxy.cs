// Headless stand-in for the Eto platform Rhino provides: the one handler behind every Eto widget.
// A DispatchProxy created for each handler interface (Button.IHandler, Font.IHandler, ...) keeps
// property values in a bag, starts them where a real platform does, and raises the widget's
// On<Name>Changed callback when a stored value changes, as real handlers do. The handful of
// behaviours a bag cannot give are the special cases below, each marked with its widget.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace HeadlessEto
{
    public class HandlerProxy : DispatchProxy
    {
        private readonly Dictionary<string, object> _bag = new Dictionary<string, object>();
        private Type _iface;
        private HeadlessPlatform _platform;
        private int _ownerThread;
        private bool _isControl;
        private double _lastStepperValue;          // NumericStepper: last value reported as changed
        private INotifyCollectionChanged _observed; // ListControl: the DataStore being watched

        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> s_props = new();
        private static readonly ConcurrentDictionary<(Type, string), object> s_defaults = new();
        private static readonly ConcurrentDictionary<(Type, string, Type), MethodInfo> s_callbacks = new();

        internal static object Create(Type iface, HeadlessPlatform platform)
        {
            object proxy = DispatchProxy.Create(iface, typeof(HandlerProxy));
            var h = (HandlerProxy)proxy;
            h._iface = iface;
            h._platform = platform;
            h._ownerThread = Environment.CurrentManagedThreadId;
            h._isControl = typeof(Control.IHandler).IsAssignableFrom(iface);
            if (iface == typeof(Application.IHandler))
                platform.UIThreadId = h._ownerThread;
            return proxy;
        }

        /// <summary>The handler of a widget, or null when it is not one of this platform's.</summary>
        public static HandlerProxy Of(Widget widget) => widget?.Handler as HandlerProxy;

        /// <summary>The widget this handler serves (null for shared handlers such as MessageBox).</summary>
        public Widget Widget { get { lock (_bag) return _bag.TryGetValue("Widget", out object w) ? w as Widget : null; } }

        /// <summary>The handler interface this proxy stands for.</summary>
        public Type HandlerInterface => _iface;

        /// <summary>Reads a stored value (or its starting value) without the thread check.</summary>
        public object this[string name] => Get(name, PropertyType(name) ?? typeof(object));

        internal void Preset(string name, object value) { lock (_bag) _bag[name] = value; }

        private bool Is<T>() => typeof(T).IsAssignableFrom(_iface);

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            // WPF's thread rule: a control belongs to the thread that created it.
            if (_isControl && name != "set_Widget" && name != "get_Widget" && Environment.CurrentManagedThreadId != _ownerThread)
            {
                // Also said on stderr, so that a violation swallowed by a catch still shows.
                Console.Error.WriteLine($"[headless Eto] {Widget?.GetType().Name ?? _iface.DeclaringType?.Name}.{name} used from thread {Environment.CurrentManagedThreadId}, owned by thread {_ownerThread}");
                throw new InvalidOperationException(HeadlessPlatform.WrongThreadMessage);
            }
            if (name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
                return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                Set(name.Substring(4), args[0]);
                return null;
            }
            return Call(method, args);
        }

        // ---------------------------------------------------------------- properties

        private bool HasSize => Is<Control.IHandler>() || Is<Eto.Drawing.Image.IHandler>();

        private object Get(string name, Type type)
        {
            if (HasSize && (name == "Width" || name == "Height"))
            {
                var size = (Size)Get("Size", typeof(Size));
                return name == "Width" ? size.Width : size.Height;
            }
            if (Is<NumericStepper.IHandler>() && name == "Value")
                return StepperValue();
            // Containers: load events reach the children, as every real platform's containers do.
            if (name == "RecurseToChildren")
                return true;
            if (name == "VisualControls")
                return (Widget as Eto.Forms.Container)?.Controls ?? Enumerable.Empty<Control>();
            // Only one name is ever returned, taken from FileName, whereas a real Eto
            // OpenFileDialog with MultiSelect can return several.
            if (Is<OpenFileDialog.IHandler>() && name == "Filenames")
                return Get("FileName", typeof(string)) is string f && f.Length > 0 ? new[] { f } : Array.Empty<string>();
            lock (_bag)
            {
                if (_bag.TryGetValue(name, out object value))
                    return value;
                value = StartingValue(name, type);
                if (type.IsValueType || value is Array)
                    _bag[name] = value;
                return value;
            }
        }

        private T Get<T>(string name) => (T)Get(name, typeof(T));

        private void Set(string name, object value)
        {
            if (HasSize && (name == "Width" || name == "Height"))
            {
                var size = Get<Size>("Size");
                Set("Size", name == "Width" ? new Size((int)value, size.Height) : new Size(size.Width, (int)value));
                return;
            }
            if (Is<NumericStepper.IHandler>() && name is "Value" or "MinValue" or "MaxValue" or "DecimalPlaces" or "MaximumDecimalPlaces")
            {
                SetStepper(name, value);
                return;
            }
            if (name == "SelectedIndex" && (Is<ListControl.IHandler>() || Is<TabControl.IHandler>()))
            {
                int index = (int)value;
                int count = Is<TabControl.IHandler>() ? Get<int>("TabCount") : ItemCount();
                value = index >= 0 && index < count ? index : -1;
            }
            object old = Get(name, PropertyType(name) ?? value?.GetType() ?? typeof(object));
            lock (_bag) _bag[name] = value;
            if (name == "DataStore" && Is<ListControl.IHandler>())
                WatchDataStore(value);
            if (!Equals(old, value))
                Raise("On" + name + "Changed");
        }

        /// <summary>Starting values a real platform has; the rest from the widget's [DefaultValue].</summary>
        private object StartingValue(string name, Type type)
        {
            if (type == typeof(void))
                return null;
            switch (name)
            {
                case "SelectedIndex": return -1;
                case "Checked" when type == typeof(bool?): return false;
                case "Text" when type == typeof(string): return "";
                case "Enabled": return true;
                case "Visible": return !Is<Window.IHandler>(); // a window shows on Show()
                case "Size" when type == typeof(Size): return new Size(-1, -1);
                case "Increment" when Is<NumericStepper.IHandler>(): return 1d;
                case "MaxValue" when Is<NumericStepper.IHandler>(): return double.MaxValue;
                case "MinValue" when Is<NumericStepper.IHandler>(): return double.MinValue;
                case "IsActive": return true;
                case "CommonModifier": return Keys.Control;
                case "AlternateModifier": return Keys.Alt;
                case "LogicalPixelSize": return 1f;
            }
            Type widgetType = Widget?.GetType() ?? _iface.DeclaringType;
            if (widgetType != null)
            {
                object d = s_defaults.GetOrAdd((widgetType, name), key => DeclaredDefault(key.Item1, key.Item2));
                if (d != null && Convert(d, type) is { } converted)
                    return converted;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static object DeclaredDefault(Type widgetType, string name)
        {
            for (Type t = widgetType; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p?.GetCustomAttribute<DefaultValueAttribute>() is { } attr)
                    return attr.Value;
            }
            return null;
        }

        private static object Convert(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            try { return target.IsEnum ? Enum.ToObject(target, value) : System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        private Type PropertyType(string name)
        {
            return s_props.GetOrAdd((_iface, name), key =>
                new[] { key.Item1 }.Concat(key.Item1.GetInterfaces())
                    .Select(i => i.GetProperty(name)).FirstOrDefault(p => p != null))?.PropertyType;
        }

        // ---------------------------------------------------------------- NumericStepper

        // As Eto.Wpf: the stored value is clamped to [MinValue, MaxValue] and read back rounded to
        // the larger of DecimalPlaces and MaximumDecimalPlaces; ValueChanged fires when that changes.
        private double StepperValue()
        {
            double raw;
            int digits;
            lock (_bag)
            {
                raw = _bag.TryGetValue("Value", out object v) ? (double)v : 0d;
                digits = Math.Max(_bag.TryGetValue("DecimalPlaces", out object d) ? (int)d : 0,
                                  _bag.TryGetValue("MaximumDecimalPlaces", out object m) ? (int)m : 0);
            }
            return Math.Round(raw, Math.Clamp(digits, 0, 15));
        }

        private void SetStepper(string name, object value)
        {
            lock (_bag)
            {
                _bag[name] = value;
                double min = _bag.TryGetValue("MinValue", out object a) ? (double)a : double.MinValue;
                double max = _bag.TryGetValue("MaxValue", out object b) ? (double)b : double.MaxValue;
                double raw = _bag.TryGetValue("Value", out object v) ? (double)v : 0d;
                _bag["Value"] = Math.Max(min, Math.Min(max, raw));
            }
            double now = StepperValue();
            if (now != _lastStepperValue)
            {
                _lastStepperValue = now;
                Raise("OnValueChanged");
            }
        }

        // ---------------------------------------------------------------- DropDown / ListControl

        private int ItemCount() => Get("DataStore", typeof(IEnumerable<object>)) switch
        {
            ICollection c => c.Count,
            IEnumerable e => e.Cast<object>().Count(),
            _ => 0,
        };

        private void WatchDataStore(object store)
        {
            if (_observed != null)
                _observed.CollectionChanged -= OnItemsChanged;
            _observed = store as INotifyCollectionChanged;
            if (_observed != null)
                _observed.CollectionChanged += OnItemsChanged;
            if (Get<int>("SelectedIndex") >= ItemCount())
                Set("SelectedIndex", -1);
        }

        // Keeps SelectedIndex on the same item as items come and go; losing the selected item
        // selects nothing and raises SelectedIndexChanged, as WPF's ComboBox does.
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Environment.CurrentManagedThreadId != _ownerThread)
                throw new NotSupportedException("This type of CollectionView does not support changes to its SourceCollection from a thread different from the Dispatcher thread.");
            int selected = Get<int>("SelectedIndex");
            if (selected < 0)
                return;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewStartingIndex <= selected:
                    lock (_bag) _bag["SelectedIndex"] = selected + e.NewItems.Count;
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= selected:
                    lock (_bag) _bag["SelectedIndex"] = selected - e.OldItems.Count;
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex <= selected && selected < e.OldStartingIndex + e.OldItems.Count:
                case NotifyCollectionChangedAction.Replace when e.OldStartingIndex <= selected && selected < e.OldStartingIndex + e.OldItems.Count:
                    Set("SelectedIndex", -1);
                    break;
                case NotifyCollectionChangedAction.Reset when selected >= ItemCount():
                    Set("SelectedIndex", -1);
                    break;
            }
        }

        // ---------------------------------------------------------------- methods

        private object Call(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                // These do nothing here, so no native event is ever hooked. Callbacks reach the
                // widget only through Raise, after a stored value changes or a window opens or
                // closes.
                case "Initialize":
                case "HandleEvent":
                    return null;
                case "Create":
                    Created(method, args);
                    return null;

                // Application
                case "AsyncInvoke" when Is<Application.IHandler>():
                    _platform.Enqueue((Action)args[0]);
                    return null;
                case "Invoke" when Is<Application.IHandler>():
                    _platform.InvokeOnUIThread((Action)args[0]);
                    return null;
                case "RunIteration" when Is<Application.IHandler>():
                    _platform.Pump();
                    return null;

                // TextArea
                case "Append" when Is<TextArea.IHandler>():
                    // The scrollToCursor argument of Eto's Append is ignored, as there is no view
                    // to scroll.
                    Set("Text", Get<string>("Text") + (string)args[0]);
                    return null;

                // TabControl: the first page inserted is selected, as WPF's TabControl does.
                case "InsertTab":
                {
                    // Only the page count is kept. The page in args[1] is not stored, unlike a
                    // real TabControl, which holds its pages.
                    int count = Get<int>("TabCount") + 1, index = (int)args[0], selected = Get<int>("SelectedIndex");
                    Preset("TabCount", count);
                    if (selected < 0) Set("SelectedIndex", 0);
                    else if (index <= selected) Preset("SelectedIndex", selected + 1);
                    return null;
                }

                // FileDialog filters
                case "InsertFilter":
                    Filters().Insert((int)args[0], (FileFilter)args[1]);
                    return null;

                // Windows
                case "Show" when Is<Form.IHandler>():
                    Opened();
                    return null;
                case "Close" when Is<Window.IHandler>():
                    Closed();
                    return null;

                // MessageBox and file dialogs: on the console.
                case "ShowDialog" when Is<MessageBox.IHandler>():
                    return ConsoleDialogs.ShowMessageBox(this, (Control)args[0]);
                case "ShowDialog" when Is<CommonDialog.IHandler>():
                    return ConsoleDialogs.ShowFileDialog(this);
            }
            // Any other method does nothing and returns the starting value for its name and return
            // type, where a real handler would act on a native control.
            if (method.ReturnType == typeof(void))
                return null;
            return StartingValue(method.Name, method.ReturnType);
        }

        internal List<FileFilter> Filters()
        {
            lock (_bag)
            {
                if (!_bag.TryGetValue("Filters", out object list))
                    _bag["Filters"] = list = new List<FileFilter>();
                return (List<FileFilter>)list;
            }
        }

        // Create(...) overloads keep their arguments by parameter name (width/height as Size);
        // system fonts (the only kind made here) get family name, size and style.
        private void Created(MethodInfo method, object[] args)
        {
            ParameterInfo[] ps = method.GetParameters();
            lock (_bag)
                for (int i = 0; i < ps.Length; i++)
                    _bag[char.ToUpperInvariant(ps[i].Name[0]) + ps[i].Name.Substring(1)] = args[i];
            lock (_bag)
            {
                if (_bag.TryGetValue("Width", out object w) && _bag.TryGetValue("Height", out object h) && HasSize)
                    _bag["Size"] = new Size((int)w, (int)h);
                if (Is<Font.IHandler>() && _bag.TryGetValue("SystemFont", out object sys))
                {
                    // The family is fixed, and every system font but Bold gets no style, whereas a
                    // real platform takes both from the operating system.
                    _bag["FamilyName"] = "Segoe UI";
                    _bag["Size"] = (float?)args[1] ?? 9f;
                    _bag["FontStyle"] = (SystemFont)sys == SystemFont.Bold ? FontStyle.Bold : FontStyle.None;
                }
            }
        }

        // ---------------------------------------------------------------- windows

        private void Opened()
        {
            Set("Visible", true);
            if (Widget is Window window)
                _platform.WindowOpened(window);
            Raise("OnShown");
        }

        private void Closed()
        {
            var closing = new CancelEventArgs();
            Raise("OnClosing", closing);
            if (closing.Cancel)
                return;
            Set("Visible", false);
            if (Widget is Window window)
                _platform.WindowClosed(window);
            Raise("OnClosed");
        }

        // ---------------------------------------------------------------- callbacks

        /// <summary>
        /// Calls the widget's callback method (e.g. TextControl.ICallback.OnTextChanged(widget, e)),
        /// as a real handler does; nothing when the widget's callback has no such method.
        /// </summary>
        public void Raise(string callbackMethod, EventArgs e = null)
        {
            Widget widget = Widget;
            if (widget == null)
                return;
            object callback = ((ICallbackSource)widget).Callback;
            if (callback == null)
                return;
            e ??= EventArgs.Empty;
            MethodInfo m = s_callbacks.GetOrAdd((callback.GetType(), callbackMethod, widget.GetType()), key =>
                key.Item1.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(mi =>
                    mi.Name == key.Item2 && mi.GetParameters() is { Length: 2 } p
                    && p[0].ParameterType.IsAssignableFrom(key.Item3) && typeof(EventArgs).IsAssignableFrom(p[1].ParameterType)));
            if (m == null || !m.GetParameters()[1].ParameterType.IsInstanceOfType(e))
                return;
            try { m.Invoke(callback, new object[] { widget, e }); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
