// THE START. A console program standing in for Rhino 8: it starts the headless Eto platform (the
// stand-in for the one Rhino gives plug-ins), loads the RhinoLaserGRBL plug-in the way Rhino does,
// opens an empty document, then runs each line of standard input — the plug-in's commands by name,
// plus the few verbs a person needs in place of Rhino's viewport and mouse (see Usage). The Eto
// queue (Invoke/AsyncInvoke) is pumped between lines and while waiting for input.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HeadlessEto;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Program
    {
        private const string Usage =
            "Commands: the plug-in's (RhinoLaserGRBL, RhinoLaserPanel, GRBLPorts, GRBLConnect, GRBLStatus, LaserBedSafe), and\n" +
            "  _Layer <name> [r,g,b]     create the layer if needed and make it current\n" +
            "  _Polyline x,y x,y ...     add a polyline on the current layer\n" +
            "  _SelAll | _SelNone        select all objects | none\n" +
            "  _Click <caption>          click a button, tab or check box of the open panel or a window\n" +
            "  _Set <label> <value>      set the editor after that label (text, number, item, true/false)\n" +
            "  _Set #<n> <value>         set the editor that _Show numbers #n (r,g,b for a colour)\n" +
            "  _Show                     the open panel and windows as text, each editor numbered #n\n" +
            "  _List                     the document's objects\n" +
            "  _Wait <ms>                keep the UI running for a while (timers, serial replies)\n" +
            "  _Exit                     shut the plug-in down and exit (also at end of input)";

        private static HeadlessPlatform s_platform;
        private static InputLines s_input;

        public static int Main(string[] args)
        {
            // Standard input is read on a background thread; everything that reads Console.In
            // (the host loop, message boxes, file dialogs, command prompts) takes lines from it and
            // keeps the UI pumped while waiting, as a modal loop does.
            s_input = new InputLines(Console.In);
            Console.SetIn(s_input);

            HeadlessPlatform.EnsureApplication();
            s_platform = HeadlessPlatform.Current;
            s_input.WhileWaiting = () => s_platform.Pump();

            Assembly assembly = Assembly.Load(new AssemblyName("RhinoLaserGRBL"));
            PlugIn plugIn = PlugIn.LoadPlugIn(assembly, out string error);
            if (plugIn == null)
            {
                Console.WriteLine("Plug-in failed to load: " + error);
                return 1;
            }
            if (!string.IsNullOrEmpty(error))
                Console.WriteLine(error.TrimEnd());
            RhinoDoc.Create(null);
            Console.WriteLine($"Rhino stand-in: plug-in {plugIn.Name} loaded, empty document open. _Help lists the commands.");
            s_platform.Pump();

            string input;
            while ((input = Console.In.ReadLine()) != null)
            {
                if (!Execute(input))
                    break;
                s_platform.Pump();
            }

            Console.WriteLine(input == null ? "> (end of input) shutting down" : "shutting down");
            try { plugIn.Shutdown(); }
            catch (Exception ex) { Console.WriteLine("Plug-in shutdown failed: " + ex); }
            s_platform.Pump();
            Console.Out.Flush();
            System.Environment.Exit(0);
            return 0;
        }

        /// <summary>Runs one input line; false to stop (_Exit).</summary>
        private static bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                return true;
            Console.WriteLine("> " + line);
            string verb = line.Split(' ', 2)[0];
            string rest = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
            try
            {
                switch (verb.TrimStart('_', '-').ToLowerInvariant())
                {
                    case "exit": return false;
                    case "help": Console.WriteLine(Usage); break;
                    case "layer": Console.WriteLine(Layer(rest)); break;
                    case "polyline": Console.WriteLine(Polyline(rest)); break;
                    case "selall": Console.WriteLine(SelectAll(true)); break;
                    case "selnone": Console.WriteLine(SelectAll(false)); break;
                    case "click": Console.WriteLine(UiTree.Click(rest)); break;
                    case "set": Console.WriteLine(UiTree.Set(rest)); break;
                    case "show": Show(); break;
                    case "list": List(); break;
                    case "wait": Console.WriteLine(Wait(rest)); break;
                    default:
                        if (RhinoApp.RunScript(line, false))
                            Console.WriteLine($"{verb.TrimStart('_', '-', '!')}: {Command.LastCommandResult}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{verb} failed: {ex.GetType().Name}: {ex.Message}");
                Console.Error.WriteLine(ex);
            }
            return true;
        }

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        private static string Layer(string args)
        {
            Match m = Regex.Match(args, @"^(?<name>.+?)(?:\s+(?<r>\d{1,3}),(?<g>\d{1,3}),(?<b>\d{1,3}))?$");
            if (args.Length == 0 || !m.Success)
                return "usage: _Layer <name> [r,g,b]";
            string name = m.Groups["name"].Value.Trim();
            System.Drawing.Color? color = m.Groups["r"].Success
                ? System.Drawing.Color.FromArgb(Byte(m.Groups["r"].Value), Byte(m.Groups["g"].Value), Byte(m.Groups["b"].Value))
                : null;
            int index = Doc.Layers.FindByFullPath(name, -1);
            bool created = index < 0;
            if (created)
                index = Doc.Layers.Add(new Layer { Name = name, Color = color ?? System.Drawing.Color.Black });
            else if (color != null)
                Doc.Layers[index].Color = color.Value;
            Doc.Layers.SetCurrentLayerIndex(index, true);
            System.Drawing.Color c = Doc.Layers[index].Color;
            return $"layer \"{name}\" ({c.R},{c.G},{c.B}) {(created ? "created and " : "")}made current";
        }

        private static int Byte(string s) => Math.Clamp(int.Parse(s, CultureInfo.InvariantCulture), 0, 255);

        private static string Polyline(string args)
        {
            var points = new List<Point3d>();
            foreach (string token in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                double[] xyz = token.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (xyz.Length is < 2 or > 3)
                    return "usage: _Polyline x,y x,y ... (x,y or x,y,z)";
                points.Add(new Point3d(xyz[0], xyz[1], xyz.Length == 3 ? xyz[2] : 0));
            }
            Guid id = Doc.Objects.AddPolyline(points);
            if (id == Guid.Empty)
                return "no polyline added (needs two or more distinct points)";
            Doc.Views.Redraw();
            return $"polyline {Short(id)} added on layer \"{Doc.Layers.CurrentLayer?.Name}\" ({points.Count} points{(points[0] == points[^1] ? ", closed" : "")})";
        }

        private static string SelectAll(bool select)
        {
            int count;
            if (select)
                count = Doc.Objects.ToList().Count(o => Doc.Objects.Select(o.Id));
            else
                count = Doc.Objects.UnselectAll();
            Doc.Views.Redraw();
            return select ? $"{count} object(s) selected" : $"{count} object(s) unselected";
        }

        private static void Show()
        {
            string text = UiTree.Show();
            Console.Write(text.Length == 0 ? "(no panel or window is open)\n" : text);
        }

        private static void List()
        {
            List<RhinoObject> objects = Doc.Objects.ToList();
            Console.WriteLine($"{objects.Count} object(s)");
            foreach (RhinoObject o in objects)
            {
                ObjectAttributes a = o.Attributes;
                var parts = new List<string> { Short(o.Id), o.ObjectType.ToString(), $"layer=\"{Doc.Layers[a.LayerIndex]?.Name}\"" };
                if (!string.IsNullOrEmpty(a.Name)) parts.Add($"name=\"{a.Name}\"");
                if (o.IsSelected(false) > 0) parts.Add("selected");
                var strings = a.GetUserStrings();
                foreach (string key in strings.AllKeys)
                    parts.Add($"{key}={strings[key]}");
                Console.WriteLine("  " + string.Join("  ", parts));
            }
        }

        private static string Wait(string args)
        {
            int ms = int.TryParse(args, out int v) ? Math.Max(0, v) : 500;
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                s_platform.Pump();
                Thread.Sleep(20);
            }
            return $"waited {ms} ms";
        }

        private static string Short(Guid id) => id.ToString("N").Substring(0, 8);

        /// <summary>
        /// Console.In for the whole process: lines of the real standard input, read on a background
        /// thread. A reader on the UI thread keeps the UI pumped (every 20 ms) while it waits.
        /// Null at the end of input.
        /// </summary>
        private sealed class InputLines : TextReader
        {
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            private readonly int _uiThread = System.Environment.CurrentManagedThreadId;

            public Action WhileWaiting { get; set; }

            public InputLines(TextReader source)
            {
                var reader = new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = source.ReadLine()) != null)
                            _lines.Add(line);
                    }
                    finally { _lines.CompleteAdding(); }
                }) { IsBackground = true, Name = "stdin" };
                reader.Start();
            }

            public override string ReadLine()
            {
                while (true)
                {
                    if (_lines.TryTake(out string line, 20))
                        return line;
                    if (_lines.IsCompleted)
                        return null;
                    if (System.Environment.CurrentManagedThreadId == _uiThread)
                        WhileWaiting?.Invoke();
                }
            }

            /// <summary>
            /// Peek and Read always report end of input, unlike a TextReader over real input, which
            /// returns the next character; only ReadLine gives lines here.
            /// </summary>
            public override int Peek() => -1;

            public override int Read() => -1;
        }
    }
}
