// Headless stand-in for the Eto platform Rhino provides: what a person does with the screen and
// mouse, for a host or a test. It walks the open panels and windows in tree order, finds a control
// by caption or by the label in front of it, clicks it (through the handler callback, as a real
// platform does), sets an editor's value, and describes what is visible as indented text.
// A person can only reach what is visible, enabled and on the selected tab; so can these.
using System.Globalization;
using System.Text;
using Eto.Forms;
using Rhino.UI;

namespace HeadlessEto
{
    public static class UiTree
    {
        /// <summary>One control met on a walk: how deep, and whether a person could reach it.</summary>
        public sealed record Node(Control Control, int Depth, string Unreachable, TabControl Tabs)
        {
            public bool Reachable => Unreachable == null;
        }

        /// <summary>The open panels (in the order opened), then the open windows.</summary>
        public static IEnumerable<Control> Roots()
        {
            var roots = new List<Control>(Panels.OpenedPanels);
            if (HeadlessPlatform.Current is { } platform)
                roots.AddRange(platform.OpenWindows.Where(w => !roots.Contains(w)));
            return roots;
        }

        /// <summary>Where a person looks for something to click or type into: the open windows,
        /// topmost (newest) first, as they float over the panels; then the panels.</summary>
        public static IEnumerable<Control> SearchOrder()
        {
            var windows = HeadlessPlatform.Current?.OpenWindows.Reverse().Cast<Control>() ?? Enumerable.Empty<Control>();
            return windows.Concat(Panels.OpenedPanels.Where(p => !windows.Contains(p)));
        }

        /// <summary>Every control under the roots in tree order (Container.Controls: panel content,
        /// layout rows and cells, tab pages, scrollable content; a DynamicLayout's created table),
        /// roots in SearchOrder.</summary>
        public static List<Node> Walk() => SearchOrder().SelectMany(r => Walk(r)).ToList();

        public static IEnumerable<Node> Walk(Control root)
        {
            var nodes = new List<Node>();
            Visit(root, 0, null, null, nodes);
            return nodes;
        }

        private static void Visit(Control c, int depth, string unreachable, TabControl tabs, List<Node> into)
        {
            unreachable ??= !c.Visible ? "hidden" : !c.Enabled ? "disabled" : null;
            into.Add(new Node(c, depth, unreachable, tabs));
            if (c is TabControl tc)
            {
                foreach (TabPage page in tc.Pages)
                {
                    var pageNode = new Node(page, depth + 1, unreachable, tc);
                    into.Add(pageNode);
                    string inside = unreachable ?? (page == tc.SelectedPage ? null : $"on tab {page.Text} (not selected)");
                    if (page.Content != null)
                        Visit(page.Content, depth + 2, inside, null, into);
                }
            }
            else if (c is Container container)
            {
                foreach (Control child in Children(container))
                    Visit(child, depth + 1, unreachable, null, into);
            }
        }

        // What a container shows: a DynamicLayout shows the table its Create() built (its Content),
        // not the rows added since; other containers their controls.
        private static IEnumerable<Control> Children(Container container) =>
            (container is DynamicLayout dynamic ? new Control[] { dynamic.Content } : container.Controls).Where(x => x != null);

        // ------------------------------------------------------------------ find and click

        private static bool Clickable(Control c) => c is Button or CheckBox or RadioButton or TabPage or LinkButton;

        private static string TextOf(Control c) => c switch
        {
            TextControl t => t.Text ?? "",
            TabPage p => p.Text ?? "",
            _ => "",
        };

        // The caption without its icon: a leading word with no letter or digit ("⌗  FRAME" → "FRAME",
        // "!  E-STOP" → "E-STOP"), spaces collapsed.
        private static string Bare(string s)
        {
            string[] words = (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int skip = words.Length > 1 && !words[0].Any(char.IsLetterOrDigit) ? 1 : 0;
            return string.Join(" ", words.Skip(skip));
        }

        private static bool HasWord(string text, string word)
        {
            int at = 0;
            while ((at = (text ?? "").IndexOf(word, at, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                bool before = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
                bool after = at + word.Length >= text.Length || !char.IsLetterOrDigit(text[at + word.Length]);
                if (before && after) return true;
                at++;
            }
            return false;
        }

        /// <summary>
        /// The button, check box or tab a person would mean by <paramref name="caption"/>. Matches,
        /// best first: the same caption — exactly, or without its icon glyphs in any case ("FRAME"
        /// for "⌗  FRAME"); else a glyph-only button (a colour swatch "■") whose tooltip names the
        /// caption as a word; else a caption containing it. Of the best kind of match found, the
        /// first reachable one (SearchOrder, then tree order) wins; when none of them is reachable,
        /// null and the reason (a worse kind of match is not tried then).
        /// </summary>
        public static Node FindClickable(string caption, out string error)
        {
            error = null;
            List<Node> all = Walk().Where(n => Clickable(n.Control)).ToList();
            string bare = Bare(caption);
            var kinds = new Func<Node, bool>[][]
            {
                new Func<Node, bool>[]
                {
                    n => TextOf(n.Control) == caption,
                    n => bare.Length > 0 && string.Equals(Bare(TextOf(n.Control)), bare, StringComparison.OrdinalIgnoreCase),
                },
                new Func<Node, bool>[] { n => n.Control is Button b && !TextOf(b).Any(char.IsLetterOrDigit) && HasWord(b.ToolTip, caption) },
                new Func<Node, bool>[] { n => TextOf(n.Control).Contains(caption, StringComparison.OrdinalIgnoreCase) },
            };
            foreach (var kind in kinds)
            {
                List<Node> hits = kind.SelectMany(match => all.Where(match)).Distinct().ToList();
                if (hits.Count == 0) continue;
                Node hit = hits.FirstOrDefault(h => h.Reachable);
                if (hit != null) return hit;
                error = $"\"{TextOf(hits[0].Control)}\" is {hits[0].Unreachable}";
                return null;
            }
            error = $"nothing to click is captioned \"{caption}\"";
            return null;
        }

        /// <summary>Clicks a control as a person would: a button raises Click through its handler's
        /// callback (Button.ICallback.OnClick), a check box toggles, a radio button checks, a tab
        /// page becomes the selected tab. Returns what was done.</summary>
        public static string Click(Node node)
        {
            switch (node.Control)
            {
                case TabPage page:
                    node.Tabs.SelectedPage = page;
                    return $"selected tab \"{page.Text}\"";
                case CheckBox box:
                    box.Checked = box.Checked != true;
                    return $"{(box.Checked == true ? "checked" : "unchecked")} \"{box.Text}\"";
                case RadioButton radio:
                    radio.Checked = true;
                    return $"selected \"{radio.Text}\"";
                case Button or LinkButton:
                    // described before the click, which may change the caption (PAUSE → RESUME)
                    string text = TextOf(node.Control), tip = node.Control.ToolTip;
                    string done = $"clicked \"{text}\"" + (!text.Any(char.IsLetterOrDigit) && !string.IsNullOrEmpty(tip) ? $" ({tip})" : "");
                    HandlerProxy.Of(node.Control).Raise("OnClick");
                    return done;
            }
            return "cannot click " + node.Control.GetType().Name;
        }

        /// <summary>Finds and clicks; returns what happened, as one line.</summary>
        public static string Click(string caption)
        {
            Node node = FindClickable(caption, out string error);
            return node == null ? "not clicked: " + error : Click(node);
        }

        // ------------------------------------------------------------------ set a field

        private static bool IsEditor(Control c) => c is TextBox or TextArea or NumericStepper or ListControl or CheckBox or ColorPicker;

        /// <summary>
        /// "<label> <value>": sets the first editor (text box or area, stepper, drop-down, check box,
        /// colour picker) that follows the Label with that text (any case, a trailing ':' ignored)
        /// in tree order within the same panel or window — or a check box with that text, or a text
        /// box showing that placeholder (its only label, as for the raw GRBL command box). The label
        /// may be quoted; otherwise the longest leading words that name a label are the label. The
        /// first reachable label wins (SearchOrder). "#n <value>" sets the editor that Show numbers n.
        /// </summary>
        public static string Set(string labelAndValue)
        {
            string text = (labelAndValue ?? "").Trim();
            string[] numbered = text.Split(' ', 2);
            if (numbered[0].StartsWith('#') && int.TryParse(numbered[0].Substring(1), out int number))
            {
                var editors = new List<Control>();
                Show(editors);
                if (number < 1 || number > editors.Count) return $"not set: _Show numbers no editor #{number}";
                Node node = Walk().First(n => n.Control == editors[number - 1]);
                if (!node.Reachable) return $"not set: editor #{number} is {node.Unreachable}";
                return $"#{number} = {Apply(node.Control, numbered.Length > 1 ? numbered[1] : "")}";
            }
            List<Node> nodes = Walk();
            var tries = new List<(string label, string value)>();
            if (text.StartsWith('"') && text.IndexOf('"', 1) is int close and > 0)
                tries.Add((text.Substring(1, close - 1), text.Substring(close + 1).Trim()));
            else
            {
                string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int k = words.Length; k >= 1; k--)
                    tries.Add((string.Join(" ", words.Take(k)), string.Join(" ", words.Skip(k))));
            }
            foreach (var (label, value) in tries)
            {
                List<int> at = Enumerable.Range(0, nodes.Count).Where(i =>
                    (nodes[i].Control is Label l && Same(l.Text, label)) || (nodes[i].Control is CheckBox c && Same(c.Text, label))
                    || (nodes[i].Control is TextBox tb && Same(tb.PlaceholderText, label))).ToList();
                if (at.Count == 0) continue;
                int pick = at.FirstOrDefault(i => nodes[i].Reachable, at[0]);
                Node editor = nodes[pick].Control is CheckBox or TextBox ? nodes[pick] : null;
                Label passed = null; // a later label met on the way, named in the answer
                for (int i = pick + 1; editor == null && i < nodes.Count && nodes[i].Depth > 0; i++)
                {
                    if (nodes[i].Control is Label later && later.Visible) passed = later;
                    else if (IsEditor(nodes[i].Control)) editor = nodes[i];
                }
                if (editor == null) return $"not set: no editor follows \"{label}\"";
                if (!editor.Reachable) return $"not set: the editor after \"{label}\" is {editor.Unreachable}";
                string via = passed != null ? $" (the editor after \"{passed.Text}\")" : "";
                return $"{label}{via} = {Apply(editor.Control, value)}";
            }
            return $"not set: no field is labelled like \"{text}\"";
        }

        private static bool Same(string a, string b) =>
            string.Equals((a ?? "").Trim().TrimEnd(':').Trim(), (b ?? "").Trim().TrimEnd(':').Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Apply(Control editor, string value)
        {
            switch (editor)
            {
                case TextBox { ReadOnly: true } or TextArea { ReadOnly: true }:
                    return "(read-only, unchanged) " + Describe(editor);
                case TextControl t when editor is TextBox or TextArea:
                    t.Text = value;
                    return Describe(editor);
                case NumericStepper s:
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        return $"(not a number: \"{value}\") {Describe(editor)}";
                    s.Value = v;
                    return Describe(editor);
                case CheckBox box:
                    box.Checked = value.Trim().ToLowerInvariant() is "true" or "yes" or "y" or "on" or "1" or "x";
                    return Describe(editor);
                case ListControl list:
                    List<string> items = ItemTexts(list);
                    int index = items.FindIndex(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0) index = items.FindIndex(s => s.Contains(value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 && int.TryParse(value, out int n) && n >= 0 && n < items.Count) index = n;
                    if (index < 0) return $"(no item \"{value}\") {Describe(editor)}";
                    list.SelectedIndex = index;
                    return Describe(editor);
                case ColorPicker picker:
                    int[] rgb = value.Split(',').Select(p => int.TryParse(p.Trim(), out int c) ? c : -1).ToArray();
                    if (rgb.Length == 3 && rgb.All(c => c is >= 0 and <= 255))
                        picker.Value = Eto.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                    else if (Eto.Drawing.Color.TryParse(value, out var color))
                        picker.Value = color;
                    return Describe(editor);
            }
            return "cannot set " + editor.GetType().Name;
        }

        private static List<string> ItemTexts(ListControl list) =>
            (list.DataStore ?? Enumerable.Empty<object>())
                .Select(item => list.ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? "").ToList();

        // ------------------------------------------------------------------ show

        /// <summary>What a person sees: every open panel and window as an indented tree, in tree
        /// order, leaving out hidden controls and the pages of tabs that are not selected; each
        /// editor numbered "#n" for Set.</summary>
        public static string Show() => Show(new List<Control>());

        // Also numbers each editor shown, "#n", in the order shown; editors collects them.
        private static string Show(List<Control> editors)
        {
            var sb = new StringBuilder();
            foreach (Control root in Roots())
                Show(root, 0, sb, editors);
            return sb.ToString();
        }

        private static void Show(Control c, int depth, StringBuilder sb, List<Control> editors)
        {
            if (!c.Visible && c is not Window)
                return;
            string pad = new string(' ', depth * 2);
            switch (c)
            {
                case Window w:
                    sb.AppendLine($"{pad}window \"{w.Title}\"");
                    if (w.Content != null) Show(w.Content, depth + 1, sb, editors);
                    return;
                case TabControl tc:
                    sb.AppendLine(pad + "tabs " + string.Join(" | ", tc.Pages.Select(p => p == tc.SelectedPage ? $"[{p.Text}]" : p.Text)) + State(tc));
                    if (tc.SelectedPage?.Content != null) Show(tc.SelectedPage.Content, depth + 1, sb, editors);
                    return;
                case StackLayout { Orientation: Orientation.Horizontal } row when row.Controls.All(x => x is not Container):
                    string line = string.Join("  ", row.Controls.Where(x => x.Visible).Select(x => Numbered(x, editors)));
                    if (line.Length > 0) sb.AppendLine(pad + line);
                    return;
                case Container container when c is not Panel || c.GetType().Namespace == "Eto.Forms":
                    // layouts (DynamicLayout, StackLayout, TableLayout, Scrollable, Panel) only group
                    foreach (Control child in Children(container))
                        Show(child, depth, sb, editors);
                    return;
                case Panel panel:
                    // a panel class of its own (the plug-in's dock panel)
                    string caption = Panels.CaptionOf(panel.GetType());
                    sb.AppendLine($"{pad}panel {(caption != null ? $"\"{caption}\" " : "")}({panel.GetType().Name})");
                    if (panel.Content != null) Show(panel.Content, depth + 1, sb, editors);
                    return;
            }
            sb.AppendLine(pad + Numbered(c, editors));
        }

        private static string Numbered(Control c, List<Control> editors)
        {
            if (!IsEditor(c)) return Describe(c);
            editors.Add(c);
            return $"#{editors.Count} {Describe(c)}";
        }

        private static string State(Control c) => c.Enabled ? "" : " (disabled)";

        private static string Quote(string s)
        {
            s = (s ?? "").Replace("\r\n", "\n").Replace("\n", " ⏎ ");
            return "\"" + s + "\"";
        }

        /// <summary>One control as a short line: its kind and what it shows.</summary>
        public static string Describe(Control c)
        {
            string d = c switch
            {
                Label l => "label " + Quote(l.Text),
                Button b => $"button [{b.Text}]",
                LinkButton b => $"link [{b.Text}]",
                CheckBox x => $"[{(x.Checked == true ? "x" : " ")}] {x.Text}",
                RadioButton r => $"({(r.Checked ? "o" : " ")}) {r.Text}",
                TextArea a => TextAreaText(a),
                TextBox t => "textbox " + Quote(t.Text) + (string.IsNullOrEmpty(t.PlaceholderText) ? "" : $" (placeholder {Quote(t.PlaceholderText)})") + (t.ReadOnly ? " (read-only)" : ""),
                NumericStepper s => "stepper " + s.Value.ToString("F" + Math.Clamp(s.DecimalPlaces, 0, 15), CultureInfo.InvariantCulture),
                ListControl list => $"dropdown {Quote(list.SelectedIndex >= 0 && list.SelectedIndex < ItemTexts(list).Count ? ItemTexts(list)[list.SelectedIndex] : "")} of [{string.Join(" | ", ItemTexts(list))}]",
                ProgressBar p => $"progress {p.Value}/{p.MaxValue}",
                ColorPicker cp => $"color {cp.Value.R * 255:0},{cp.Value.G * 255:0},{cp.Value.B * 255:0}",
                TabPage p => $"tab {p.Text}",
                ImageView iv => $"image {iv.Image?.Width ?? 0}x{iv.Image?.Height ?? 0}",
                _ => c.GetType().Name,
            };
            return d + State(c);
        }

        private static string TextAreaText(TextArea a)
        {
            string[] lines = (a.Text ?? "").Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            if (lines.Length == 1 && lines[0].Length == 0) return "textarea (empty)";
            string tail = string.Join(" ⏎ ", lines.Skip(Math.Max(0, lines.Length - 3)));
            return $"textarea ({lines.Length} lines{(lines.Length > 3 ? ", last 3" : "")}) \"{tail}\"";
        }
    }
}
