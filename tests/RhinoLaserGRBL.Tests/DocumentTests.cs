/*
 * Checks the two document-drawing features that write into a Rhino document: the toolpath preview
 * and the bed-area command. ToolpathPreviewService turns G-code lines into tagged burn and travel
 * curves and removes only those curves again. LaserBedSafe replaces its bed rectangle with one
 * sized from the current plug-in settings, on a locked layer, and leaves user geometry alone.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaserGRBL.Toolpath;
using Xunit;

namespace RhinoLaserGRBL.Tests;

public class DocumentTests
{
    [Fact]
    public void ToolpathPreviewDrawsBurnAndTravelSegmentsAndClearRemovesOnlyThem()
    {
        RhinoDoc doc = RhinoDoc.Create("");
        Guid user = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(5, 5, 0));
        // From the origin: the G0 is a travel, the two G1 moves with S500 are burns, "G1 X30 S0"
        // counts as a travel because its power is zero, and the final G0 is a travel: five
        // segments.
        var program = new[] { "G21", "M5", "G0 X10 Y0", "M4 S500", "G1 X10 Y10 F600", "G1 X20", "G1 X30 S0", "M5", "G0 X0 Y0" };

        ToolpathPreviewService.Draw(doc, program);
        // Drawing the same program twice still leaves only five preview objects, so each Draw
        // replaces the previous preview.
        int drawn = ToolpathPreviewService.Draw(doc, program);

        RhinoObject[] preview = doc.Objects.Where(o => o.Id != user).ToArray();
        Assert.Equal(5, drawn);
        Assert.Equal(new[] { "LASER_PREVIEW_TRAVEL", "LASER_PREVIEW_BURN", "LASER_PREVIEW_BURN", "LASER_PREVIEW_TRAVEL", "LASER_PREVIEW_TRAVEL" },
            preview.Select(o => o.Attributes.Name));
        Assert.All(preview, o => Assert.Equal("TOOLPATH", o.Attributes.GetUserString("RhinoLaserGRBL.Preview")));
        // The second burn is "G1 X20" with Y carried over from the previous move, so it ends at
        // 20,10.
        Assert.Equal(new Point3d(20, 10, 0), ((Curve)preview[2].Geometry).PointAtEnd);

        // Clear removes exactly the five tagged objects and keeps the user's line.
        Assert.Equal(5, ToolpathPreviewService.Clear(doc));
        Assert.Equal(user, Assert.Single(doc.Objects).Id);

        // Coordinates alone repeat the last G1; an arc (not drawn) and G10 (no move) add nothing.
        Assert.Equal(2, ToolpathPreviewService.Draw(doc, new[] { "M4 S500", "G1 X10 Y0 F600", "Y10", "G2 X20 Y10 I5 J0", "G10 L20 P1 X99 Y99" }));
        Assert.All(doc.Objects.Where(o => o.Id != user), o => Assert.Equal("LASER_PREVIEW_BURN", o.Attributes.Name));
        // The last burn ends at 10,10, which also shows the G10's X99 Y99 did not move the pen.
        Assert.Equal(new Point3d(10, 10, 0), ((Curve)doc.Objects.Last().Geometry).PointAtEnd);
    }

    [Fact]
    public void LaserBedSafeDrawsOneLockedBedRectangleOfTheSettingsSize()
    {
        var settings = PlugInFixture.PlugIn.LaserSettings;
        (double width, double height) = (settings.BedWidthMm, settings.BedHeightMm);
        try
        {
            RhinoDoc doc = RhinoDoc.Create("");
            Guid user = doc.Objects.AddLine(new Point3d(1, 1, 0), new Point3d(2, 2, 0));
            settings.BedWidthMm = 420;
            settings.BedHeightMm = 300;
            // Run twice with different sizes; only one rectangle of the second size, 200 × 150,
            // may remain.
            Assert.True(RhinoApp.RunScript("_LaserBedSafe", false));
            settings.BedWidthMm = 200;
            settings.BedHeightMm = 150;
            Assert.True(RhinoApp.RunScript("_LaserBedSafe", false));

            Assert.Equal(Result.Success, Command.LastCommandResult);
            RhinoObject area = Assert.Single(doc.Objects, o => o.Attributes.Name == "LASER_SAFE_AREA");
            var curve = Assert.IsAssignableFrom<Curve>(area.Geometry);
            Assert.True(curve.IsClosed);
            BoundingBox box = curve.GetBoundingBox(true);
            Assert.Equal(new Point3d(0, 0, 0), box.Min);
            Assert.Equal(new Point3d(200, 150, 0), box.Max);
            Layer layer = doc.Layers[area.Attributes.LayerIndex];
            Assert.Equal("LASER_WORKSPACE", layer.Name);
            Assert.True(layer.IsLocked);
            // The delete is refused because the layer is locked, while the user's line remains.
            Assert.False(doc.Objects.Delete(area, true));
            Assert.NotNull(doc.Objects.FindId(user));
        }
        finally
        {
            // The bed size is shared plug-in state, so it is restored for the other tests.
            settings.BedWidthMm = width;
            settings.BedHeightMm = height;
        }
    }
}
