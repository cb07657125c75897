// Headless stand-in for the Eto platform Rhino provides: MessageBox (OK or Yes/No), OpenFileDialog
// and SaveFileDialog on the console. Each prints its text to standard output and reads the answer
// or the path from Console.In (which a host may replace); end of input answers No / Cancel.
// OK-only message boxes read nothing.
using Eto.Forms;

namespace HeadlessEto
{
    internal static class ConsoleDialogs
    {
        internal static DialogResult ShowMessageBox(HandlerProxy box, Control parent)
        {
            if (parent != null)
                _ = parent.Enabled; // the owner window is used from this thread (WPF's thread rule)
            var buttons = (MessageBoxButtons)box["Buttons"];
            Console.WriteLine($"[MessageBox {box["Type"]}] {box["Caption"]}");
            foreach (string line in ((string)box["Text"] ?? "").Replace("\r\n", "\n").Split('\n'))
                Console.WriteLine("  " + line);
            if (buttons == MessageBoxButtons.OK)
            {
                Console.WriteLine("  [OK]");
                return DialogResult.Ok;
            }
            string answer = Ask("  Yes/No? ")?.Trim().ToLowerInvariant();
            return answer is "y" or "yes" or "ok" ? DialogResult.Yes : DialogResult.No;
        }

        internal static DialogResult ShowFileDialog(HandlerProxy dialog)
        {
            Type kind = dialog.HandlerInterface;
            bool open = kind == typeof(OpenFileDialog.IHandler);
            string name = kind.DeclaringType?.Name ?? kind.Name;
            Console.WriteLine($"[{name}] {dialog["Title"]}");
            if (dialog.Filters().Count > 0)
                Console.WriteLine("  filters: " + string.Join("; ", dialog.Filters().Select(f => f.Name + " (" + string.Join(" ", f.Extensions ?? Array.Empty<string>()) + ")")));

            string baseDir = (dialog["Directory"] as Uri)?.LocalPath;
            string suggested = open ? null : dialog["FileName"] as string;
            while (true)
            {
                string answer = Ask(string.IsNullOrEmpty(suggested) ? "  file name: " : $"  file name [{suggested}]: ");
                if (answer == null)
                    return DialogResult.Cancel;
                answer = answer.Trim().Trim('"');
                if (answer.Length == 0)
                    answer = suggested;
                if (string.IsNullOrEmpty(answer))
                    return DialogResult.Cancel;
                string path = Path.GetFullPath(answer, baseDir ?? Directory.GetCurrentDirectory());
                if (open && !File.Exists(path))
                {
                    Console.WriteLine($"  not found: {path}");
                    continue;
                }
                dialog.Preset("FileName", path);
                return DialogResult.Ok;
            }
        }

        /// <summary>Prints the prompt, reads one line from Console.In and echoes it (so a piped
        /// transcript shows the answer). Null at end of input.</summary>
        private static string Ask(string prompt)
        {
            Console.Write(prompt);
            Console.Out.Flush();
            string line = Console.In.ReadLine();
            Console.WriteLine(line ?? "<end of input>");
            return line;
        }
    }
}
