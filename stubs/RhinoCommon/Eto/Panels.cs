// Stand-in for Rhino 8's Rhino.UI.Panels: dockable panels that plug-ins register and open.
// RegisterPanel remembers the panel type; OpenPanel creates the panel once (only when its type
// was registered), attaches it as Rhino's dock bar does (Load events) and keeps it open; the host
// finds the open panels through OpenedPanels.
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly Dictionary<Type, string> s_registered = new Dictionary<Type, string>();
        private static readonly List<Eto.Forms.Control> s_open = new List<Eto.Forms.Control>();

        /// <summary>
        /// Registers a panel type under a caption. Real RhinoCommon types the icon as
        /// System.Drawing.Icon; this stand-in takes any object (the plug-in passes null), which keeps
        /// System.Drawing.Common out of RhinoCommon.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, object icon)
        {
            if (panelType == null)
                throw new ArgumentNullException(nameof(panelType));
            lock (s_registered)
                s_registered[panelType] = caption;
        }

        /// <summary>Opens the panel: creates it the first time, then keeps showing the same one.
        /// A type that was never registered opens nothing, as in Rhino.</summary>
        public static void OpenPanel(Type panelType, bool makeSelectedPanel)
        {
            lock (s_registered)
                if (panelType == null || !s_registered.ContainsKey(panelType))
                    return;
            lock (s_open)
                if (s_open.Any(p => p.GetType() == panelType))
                    return;
            Eto.Forms.Control panel;
            try { panel = (Eto.Forms.Control)Activator.CreateInstance(panelType); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            lock (s_open)
                s_open.Add(panel);
            panel.AttachNative();
        }

        public static bool IsPanelVisible(Type panelType)
        {
            lock (s_open)
                return s_open.Any(p => p.GetType() == panelType);
        }

        // ---- host-facing (not part of RhinoCommon) ----

        /// <summary>The caption a panel type was registered with, or null.</summary>
        public static string CaptionOf(Type panelType)
        {
            lock (s_registered)
                return s_registered.TryGetValue(panelType, out string caption) ? caption : null;
        }

        /// <summary>The open panels, in the order they were opened.</summary>
        public static IReadOnlyList<Eto.Forms.Control> OpenedPanels
        {
            get { lock (s_open) return s_open.ToList(); }
        }
    }
}
