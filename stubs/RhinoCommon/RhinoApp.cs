// Stand-in for Rhino's RhinoCommon API: Rhino.RhinoApp (command line output and RunScript).
using System.Text.RegularExpressions;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        // Words of the running script that the running command has not read yet; its prompts
        // (GetString) take their answers from here before reading standard input.
        private static Queue<string> s_scriptInput = new Queue<string>();

        /// <summary>Writes one line to the command line (standard output).</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Runs a script as if typed at the command line: the first word names a registered
        /// command (English name, any case, prefixes "_", "-" and "!" allowed; "-" runs it
        /// Scripted). The words after it answer the command's prompts; words left over when the
        /// command ends are run as the next commands, as Rhino does. As in Rhino, a script started
        /// while a command runs is refused unless that command is [CommandStyle(Style.ScriptRunner)].
        /// Returns false when refused or when a word names no command; the outcome of the last
        /// command run is Command.LastCommandResult.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (string.IsNullOrWhiteSpace(script))
                return false;
            if (Command.InCommand() && !Command.InScriptRunnerCommand())
                return false;

            Queue<string> outer = s_scriptInput;
            var words = new Queue<string>();
            foreach (Match m in Regex.Matches(script, "\"([^\"]*)\"|(\\S+)"))
                words.Enqueue(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

            s_scriptInput = words;
            try
            {
                while (words.Count > 0)
                {
                    string word = words.Dequeue();
                    string name = word.TrimStart('!', ' ');
                    bool scripted = false;
                    while (name.StartsWith('_') || name.StartsWith('-'))
                    {
                        scripted |= name[0] == '-';
                        name = name.Substring(1);
                    }

                    Command command = Command.Find(name);
                    if (command == null)
                    {
                        WriteLine("Unknown command: " + word);
                        return false;
                    }
                    if (echo)
                        WriteLine("Command: " + word);
                    command.Execute(RhinoDoc.ActiveDoc, scripted ? RunMode.Scripted : RunMode.Interactive);
                }
                return true;
            }
            finally
            {
                s_scriptInput = outer;
            }
        }

        /// <summary>
        /// The next answer for a prompt: the next unread word of the running script, otherwise one
        /// line of standard input; null at the end of input.
        /// </summary>
        internal static string ReadCommandLine()
        {
            if (s_scriptInput.Count > 0)
                return s_scriptInput.Dequeue();
            return Console.In.ReadLine();
        }
    }
}
