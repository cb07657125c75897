// Stand-in for Rhino's RhinoCommon API: Rhino.Commands (Command, Result, RunMode, CommandStyle).
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        ScriptRunner = 2,
    }

    /// <summary>Marks a command class; ScriptRunner lets it start scripts (RhinoApp.RunScript).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    /// <summary>
    /// A command the user runs by name. Constructing one registers it, which is how
    /// RhinoApp.RunScript finds it; a later command with the same English name replaces an earlier.
    /// </summary>
    public abstract class Command
    {
        private static readonly object s_sync = new object();
        private static readonly List<Command> s_registered = new List<Command>();
        private static readonly List<Command> s_running = new List<Command>();

        protected Command()
        {
            lock (s_sync)
                s_registered.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Result of the most recent command that finished.</summary>
        public static Result LastCommandResult { get; private set; } = Result.Nothing;

        /// <summary>True while any command runs.</summary>
        public static bool InCommand()
        {
            lock (s_sync)
                return s_running.Count > 0;
        }

        /// <summary>True while the innermost running command is marked Style.ScriptRunner.</summary>
        public static bool InScriptRunnerCommand()
        {
            lock (s_sync)
            {
                if (s_running.Count == 0)
                    return false;
                var style = s_running[^1].GetType().GetCustomAttribute<CommandStyleAttribute>();
                return style != null && (style.Styles & Style.ScriptRunner) != 0;
            }
        }

        internal static Command Find(string englishName)
        {
            lock (s_sync)
            {
                for (int i = s_registered.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(s_registered[i].EnglishName, englishName, StringComparison.OrdinalIgnoreCase))
                        return s_registered[i];
                }
                return null;
            }
        }

        /// <summary>Runs the command as Rhino does: tracked as running; an exception is reported and counts as Failure.</summary>
        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            lock (s_sync)
                s_running.Add(this);
            Result result;
            try
            {
                result = RunCommand(doc, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Command " + EnglishName + " failed: " + ex);
                result = Result.Failure;
            }
            finally
            {
                lock (s_sync)
                    s_running.RemoveAt(s_running.LastIndexOf(this));
            }
            LastCommandResult = result;
            return result;
        }
    }
}
