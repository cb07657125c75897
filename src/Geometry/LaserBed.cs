using Rhino.Geometry;

namespace RhinoLaserGRBL.Geometry;

/// <summary>
/// Default laser-cutter working area.  A 350 x 350 mm work envelope intentionally
/// maps to GRBL machine coordinates X0..350 / Y0..350.
/// </summary>
internal static class LaserBed
{
    public const double DefaultSafeWidth = 350.0;
    public const double DefaultSafeHeight = 350.0;

    /// <summary>
    /// Corner at the world origin, so drawing units map directly onto machine X/Y.
    /// </summary>
    public static Rectangle3d Rectangle => new(Plane.WorldXY, new Interval(0, DefaultSafeWidth), new Interval(0, DefaultSafeHeight));

    /// <summary>
    /// Only X and Y are checked, and the edges are inclusive. A box touching 350 exactly still
    /// counts as inside.
    /// </summary>
    public static bool Contains(BoundingBox box)
    {
        return box.Min.X >= 0 && box.Min.Y >= 0 && box.Max.X <= DefaultSafeWidth && box.Max.Y <= DefaultSafeHeight;
    }
}
