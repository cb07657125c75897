/*
 * Opens the LaserPanel dockable panel when the RhinoLaserPanel command runs, and always reports
 * success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using RhinoLaserGRBL.UI;

namespace RhinoLaserGRBL.Commands
{
    public class RhinoLaserPanelCommand : Command
    {
        public override string EnglishName => "RhinoLaserPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(typeof(LaserPanel), true);
            return Result.Success;
        }
    }
}
