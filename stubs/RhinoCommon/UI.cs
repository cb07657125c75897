// Stand-in for Rhino's RhinoCommon API: Rhino.UI types other than Panels (which lives with the
// Eto platform stand-in). Rhino3dm already declares a few Rhino.UI types (LOC, ...).
namespace Rhino.UI
{
    /// <summary>Rhino's own file dialog. Only its name matters here: code importing both Rhino.UI and Eto.Forms must qualify Eto's.</summary>
    public class OpenFileDialog
    {
    }
}
