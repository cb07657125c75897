/*
 * Plain settable holder that groups an object id with a Curve and a ColorProcessRule, either of
 * which may be null.
 */
using Rhino;
using Rhino.Geometry;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.Geometry;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.GCode;

internal sealed class ColorCurve
{
    public Guid ObjectId { get; set; }
    public Curve? Curve { get; set; }
    public ColorProcessRule? Rule { get; set; }
}
