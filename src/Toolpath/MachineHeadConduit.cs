/*
 * Draws a red crosshair marker for the machine head in Rhino viewports. Update and Hide write the
 * position and visibility under a lock, and DrawForeground copies both under the same lock before
 * drawing, so it never sees a position and visibility from different updates.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace RhinoLaserGRBL.Toolpath;

internal sealed class MachineHeadConduit : DisplayConduit
{
    private readonly object _sync = new();
    private Point3d _position = Point3d.Unset;
    private bool _visible;

    public bool Update(double x, double y, bool visible)
    {
        lock (_sync)
        {
            Point3d next = new(x, y, 0);
            // Reports a change when visibility flips, on the first valid position, or when the
            // head moved more than 0.02 units. The new position is stored either way.
            bool changed = visible != _visible || !_position.IsValid || _position.DistanceTo(next) > 0.02;
            _position = next;
            _visible = visible;
            return changed;
        }
    }

    public void Hide()
    {
        lock (_sync)
        {
            _visible = false;
        }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        Point3d p;
        bool visible;
        lock (_sync)
        {
            p = _position;
            visible = _visible && _position.IsValid;
        }
        if (!visible)
        {
            return;
        }

        Color color = Color.Red;

        e.Display.DrawLine(new Line(new Point3d(p.X - 3, p.Y, 0), new Point3d(p.X + 3, p.Y, 0)), color, 2);
        e.Display.DrawLine(new Line(new Point3d(p.X, p.Y - 3, 0), new Point3d(p.X, p.Y + 3, 0)), color, 2);
        e.Display.DrawLine(new Line(new Point3d(p.X - 1.5, p.Y - 1.5, 0), new Point3d(p.X + 1.5, p.Y + 1.5, 0)), color, 1);
        e.Display.DrawLine(new Line(new Point3d(p.X - 1.5, p.Y + 1.5, 0), new Point3d(p.X + 1.5, p.Y - 1.5, 0)), color, 1);
    }
}
