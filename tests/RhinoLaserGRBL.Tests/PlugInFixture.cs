using Xunit;

namespace RhinoLaserGRBL.Tests;

/// <summary>
/// The plug-in loaded the way Rhino loads it (constructor, OnLoad, every command registered).
/// RhinoLaserGRBLPlugin.Instance and the command registry are process-wide, so every test that
/// needs the plug-in shares this one load.
/// </summary>
internal static class PlugInFixture
{
    private static readonly Lazy<RhinoLaserGRBLPlugin> s_plugIn = new(() =>
    {
        Rhino.PlugIns.PlugIn plugIn = Rhino.PlugIns.PlugIn.LoadPlugIn(typeof(RhinoLaserGRBLPlugin).Assembly, out string error);
        Assert.True(plugIn != null && error.Length == 0, "Plug-in load failed: " + error);
        return (RhinoLaserGRBLPlugin)plugIn;
    });

    public static RhinoLaserGRBLPlugin PlugIn => s_plugIn.Value;
}
