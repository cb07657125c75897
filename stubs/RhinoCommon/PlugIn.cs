// Stand-in for Rhino's RhinoCommon API: Rhino.PlugIns (PlugIn, LoadReturnCode) plus the loading
// that Rhino itself does, for a host program.
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
    }

    public abstract class PlugIn
    {
        private bool _shutDown;

        public Assembly Assembly => GetType().Assembly;

        public string Name => Assembly.GetName().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>
        /// Loads a plug-in assembly as Rhino does: constructs its single PlugIn subclass, calls
        /// OnLoad, then constructs every non-abstract Command subclass (which registers them).
        /// Returns the plug-in, or null with errorMessage set when loading fails.
        /// </summary>
        public static PlugIn LoadPlugIn(Assembly assembly, out string errorMessage)
        {
            errorMessage = string.Empty;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            Type[] plugInTypes = types.Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract).ToArray();
            if (plugInTypes.Length != 1)
            {
                errorMessage = assembly.GetName().Name + " must contain exactly one PlugIn class; it has " + plugInTypes.Length + ".";
                return null;
            }

            PlugIn plugIn;
            try
            {
                plugIn = (PlugIn)Activator.CreateInstance(plugInTypes[0], nonPublic: true);
                string message = string.Empty;
                LoadReturnCode code = plugIn.OnLoad(ref message);
                if (code != LoadReturnCode.Success)
                {
                    errorMessage = string.IsNullOrEmpty(message) ? plugInTypes[0].Name + " failed to load." : message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Loading " + plugInTypes[0].Name + " failed: " + (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
                return null;
            }

            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            {
                try
                {
                    Activator.CreateInstance(type, nonPublic: true);
                }
                catch (Exception ex)
                {
                    errorMessage += "Command " + type.Name + " could not be created: " + (ex.InnerException ?? ex).Message + Environment.NewLine;
                }
            }
            return plugIn;
        }

        /// <summary>Closes the plug-in as Rhino does on exit: calls OnShutdown once.</summary>
        public void Shutdown()
        {
            if (_shutDown)
                return;
            _shutDown = true;
            OnShutdown();
        }
    }
}
