using Rhino;
using Rhino.Commands;
using Rhino.UI;
using RhinoLaserGRBL.UI;

namespace RhinoLaserGRBL;

// RunScript from inside a command runs only for a command marked as a script runner.
[CommandStyle(Style.ScriptRunner)]
public class RhinoLaserGRBLCommand : Command
{
    public static RhinoLaserGRBLCommand Instance { get; private set; }

    public RhinoLaserGRBLCommand()
    {
        Instance = this;
    }

    /// <summary>
    /// The command name typed in Rhino to open the laser panel.
    /// </summary>
    public override string EnglishName => "RhinoLaserGRBL";

    /// <summary>
    /// Prints workspace size from saved settings, runs the bed-bounds script silently, then opens
    /// the docked panel.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        RhinoApp.WriteLine("Rhino Laser GRBL v0.9.1 — Dockable Panel Compile Fix");
        var settings = RhinoLaserGRBLPlugin.Instance.LaserSettings;
        RhinoApp.WriteLine(
            $"Workspace: {settings.BedWidthMm:0.#} x {settings.BedHeightMm:0.#} mm | Color operations | GRBL 1.1f");

        // Safety bounds are drawn when the command opens.
        RhinoApp.RunScript("_LaserBedSafe", echo: false);
        // Opening requires the panel type to be registered first, which OnLoad does.
        Panels.OpenPanel(typeof(LaserPanel), true);
        return Result.Success;
    }
}
