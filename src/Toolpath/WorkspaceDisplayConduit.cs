/*
 * Draws the laser bed outline as a rectangle from the origin to the configured width and height,
 * plus a cross at the origin. Configure and DrawForeground share the size through one lock, and
 * the drawing works on a copy taken under it.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using RhinoLaserGRBL.Geometry;

namespace RhinoLaserGRBL.Toolpath;

internal sealed class WorkspaceDisplayConduit : DisplayConduit
{
    private readonly object _sync = new();
    private double _width = LaserBed.DefaultSafeWidth;
    private double _height = LaserBed.DefaultSafeHeight;

    public WorkspaceDisplayConduit()
    {
    }

    public void Configure(double width, double height)
    {
        lock (_sync)
        {
            // Sizes below 1 are raised to 1, so a zero or negative setting still draws a visible
            // rectangle.
            _width = System.Math.Max(1, width);
            _height = System.Math.Max(1, height);
        }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        double width;
        double height;
        lock (_sync)
        {
            width = _width;
            height = _height;
        }

        Color workspace = Color.FromArgb(105, 150, 190);
        Color xEdge = Color.FromArgb(190, 80, 80);
        Color yEdge = Color.FromArgb(80, 165, 100);
        Color origin = Color.FromArgb(230, 180, 60);

        Point3d p0 = new(0, 0, 0);
        Point3d px = new(width, 0, 0);
        Point3d pxy = new(width, height, 0);
        Point3d py = new(0, height, 0);

        // The X-axis edge is red and the Y-axis edge is green. The two far edges use the workspace
        // blue.
        e.Display.DrawLine(new Line(p0, px), xEdge, 2);
        e.Display.DrawLine(new Line(px, pxy), workspace, 2);
        e.Display.DrawLine(new Line(pxy, py), workspace, 2);
        e.Display.DrawLine(new Line(py, p0), yEdge, 2);

        // A 10-unit cross centred on 0,0 marks the origin.
        e.Display.DrawLine(new Line(new Point3d(-5, 0, 0), new Point3d(5, 0, 0)), origin, 2);
        e.Display.DrawLine(new Line(new Point3d(0, -5, 0), new Point3d(0, 5, 0)), origin, 2);
    }
}
