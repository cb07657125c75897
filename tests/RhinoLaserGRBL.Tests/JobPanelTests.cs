/*
 * Drives the laser panel through the PanelHarness alias Ui. Each test opens a new Rhino document,
 * adds geometry with the helpers at the top, and clicks panel buttons by their captions. It then
 * checks document objects, their user strings, printed transcripts or the page text that Ui.Show
 * returns. Ui.Settings is shared between tests and later tests expect its defaults, so tests that
 * edit fields with Ui.Set or toggle overlays put them back in a finally block. Files exchanged
 * through dialogs go to the temp folder under a fresh Guid name and are deleted afterwards.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.UI;
using Xunit;
using Ui = RhinoLaserGRBL.Tests.PanelHarness;

namespace RhinoLaserGRBL.Tests;

/// <summary>The panel's document jobs (COLORS, TOOLS→JOB, TEST, IMAGE, MOVE) and the RhinoLaserGRBL
/// command, each through the panel's own buttons, on a new document.</summary>
public class JobPanelTests
{
    /// <summary>
    /// Single throws if the name is missing or repeated, so a renamed rule fails the test at setup
    /// instead of giving a wrong colour later.
    /// </summary>
    internal static ColorProcessRule Rule(string name) => Ui.Settings.ColorRules.Single(r => r.Name == name);

    /// <summary>A closed rectangle on layer Default (black: the FILL rule) or in an object colour.</summary>
    internal static Guid AddRectangle(RhinoDoc doc, double x, double y, double w, double h, ColorProcessRule colour = null)
    {
        // With no colour the attributes keep their default layer colour source, which the
        // untouched rectangle in the swatch test is checked against.
        var attributes = new ObjectAttributes();
        if (colour != null)
        {
            attributes.ColorSource = ObjectColorSource.ColorFromObject;
            attributes.ObjectColor = colour.Color;
        }
        // The fifth point repeats the first so the polyline is closed. For example x 10, y 10, w
        // 50, h 30 gives corners 10,10 / 60,10 / 60,40 / 10,40, the coordinates the export test
        // looks for in the G-code.
        return doc.Objects.AddPolyline(new[] { new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x, y, 0) }, attributes);
    }

    /// <summary>
    /// Passing true asks for the accurate box, so Min and Max can be compared exactly with corner
    /// points.
    /// </summary>
    internal static BoundingBox Box(RhinoObject o) => o.Geometry.GetBoundingBox(true);

    [Fact]
    public void RhinoLaserGrblCommandPrintsTheWorkspaceDrawsTheBedAndShowsThePanel()
    {
        RhinoDoc doc = Ui.NewDocument();

        // Transcript collects everything printed while the delegate runs, and the script runs with
        // echo off.
        string printed = Ui.Transcript(() => Assert.True(RhinoApp.RunScript("RhinoLaserGRBL", false)));

        (double w, double h) = (Ui.Settings.BedWidthMm, Ui.Settings.BedHeightMm);
        // Invariant formatting keeps a point as decimal separator, and 0.# prints 350 as "350" and
        // 400.5 as "400.5".
        Assert.Contains(FormattableString.Invariant($"Workspace: {w:0.#} x {h:0.#} mm"), printed);
        Assert.Equal(Result.Success, Command.LastCommandResult);
        // Single also fails if the command drew the bed outline more than once.
        RhinoObject bed = Assert.Single(doc.Objects, o => o.Attributes.Name == "LASER_SAFE_AREA");
        // The bed object's upper corner must sit at the configured width and height.
        Assert.Equal(new Point3d(w, h, 0), Box(bed).Max);
        Assert.True(Ui.Run(() => Panels.IsPanelVisible(typeof(LaserPanel))));
    }

    [Fact]
    public void ProcessSwatchGivesOnlySelectedCurvesTheRuleColourAndMarksThemPending()
    {
        RhinoDoc doc = Ui.NewDocument();
        Guid picked = AddRectangle(doc, 10, 10, 50, 30);
        Guid other = AddRectangle(doc, 100, 10, 50, 30);
        // Only the first rectangle is selected, so the swatch must ignore unselected curves.
        doc.Objects.Select(picked);
        ColorProcessRule engrave = Rule("ENGRAVE");

        Ui.Click("COLORS", "ENGRAVE");

        ObjectAttributes a = doc.Objects.FindId(picked).Attributes;
        Assert.Equal(ObjectColorSource.ColorFromObject, a.ColorSource);
        Assert.Equal(engrave.Color.ToArgb(), a.ObjectColor.ToArgb());
        // Besides the colour, the swatch records the job state and the rule key as user strings on
        // the object.
        Assert.Equal("PENDING", a.GetUserString("RhinoLaserGRBL.Status"));
        Assert.Equal(engrave.Key, a.GetUserString("RhinoLaserGRBL.ProcessRGB"));
        // The unselected rectangle must still take its colour from its layer.
        Assert.Equal(ObjectColorSource.ColorFromLayer, doc.Objects.FindId(other).Attributes.ColorSource);
    }

    [Fact]
    public void ProcessEditorSavesTheSelectedRuleIntoTheSettingsFile()
    {
        ColorProcessRule engrave = Rule("ENGRAVE");
        (LaserProcessMode mode, double fill, double angle) = (engrave.Mode, engrave.FillIntervalMm, engrave.FillAngleDeg);
        // Indexed by the enum's integer value, so this caption order must match the declaration
        // order of LaserProcessMode.
        string[] modes = { "LINE / CUT", "FILL", "FILL + OUTLINE" };
        Ui.Click("COLORS");
        try
        {
            Ui.Set("Process ENGRAVE", "Mode FILL + OUTLINE", "Fill interval 0.5", "Angle ° 45");

            // A fresh instance loaded from disk proves the editor saved the file, not just the
            // in-memory rule.
            var stored = new LaserSettings();
            stored.Load();
            // Checks both the shared in-memory rule and the copy read back from the file.
            foreach (ColorProcessRule r in new[] { engrave, stored.ColorRules.Single(r => r.Name == "ENGRAVE") })
                Assert.Equal((LaserProcessMode.FillOutline, 0.5, 45.0), (r.Mode, r.FillIntervalMm, r.FillAngleDeg));
            // Editing ENGRAVE must leave the other rules alone.
            Assert.Equal(LaserProcessMode.Line, Rule("CUT").Mode);
        }
        finally
        {
            // Restores through the same editors so the settings file is rewritten too.
            // InvariantCulture keeps "0.1" from becoming "0,1".
            Ui.Set("Process ENGRAVE", "Mode " + modes[(int)mode], "Fill interval " + fill.ToString(CultureInfo.InvariantCulture),
                "Angle ° " + angle.ToString(CultureInfo.InvariantCulture));
        }
    }

    [Fact]
    public void AnalyzeAndPreviewShowTheJobInsideTheBedAndClearPreviewRemovesOnlyThePreview()
    {
        RhinoDoc doc = Ui.NewDocument();
        Guid inside = AddRectangle(doc, 10, 10, 50, 30, Rule("CUT"));
        // Starts 10 mm past the bed width, so this rectangle lies wholly outside the bed.
        Guid outside = AddRectangle(doc, Ui.Settings.BedWidthMm + 10, 10, 50, 30, Rule("CUT"));

        Ui.Click("TOOLS", "JOB", "ANALYZE JOB");
        string analysis = Ui.Show();
        // Two CUT rectangles exist but the analysis reports one object. 160.0 mm is the inside
        // rectangle's perimeter, 2 × (50 + 30).
        Assert.Contains("1 objects → 1 paths • CUT/LINE 1", analysis);
        Assert.Contains("160.0 mm laser", analysis);

        Ui.Click("PREVIEW TOOLPATH");
        // Preview geometry is recognised by its user string, not by its name.
        RhinoObject[] preview = doc.Objects.Where(o => o.Attributes.GetUserString("RhinoLaserGRBL.Preview") == "TOOLPATH").ToArray();
        Assert.Contains(preview, o => o.Attributes.Name == "LASER_PREVIEW_BURN");
        Assert.Contains(preview, o => o.Attributes.Name == "LASER_PREVIEW_TRAVEL");
        // The page must report as many segments as there are marked preview objects.
        Assert.Contains($"PREVIEW • {preview.Length} segments", Ui.Show());

        Ui.Click("CLEAR PREVIEW");
        // Assert.Equal compares sequences in order, so only the two rectangles may remain, in the
        // order they were added.
        Assert.Equal(new[] { inside, outside }, doc.Objects.Select(o => o.Id));
        Assert.Contains($"{preview.Length} preview segments removed.", Ui.Show());
    }

    [Fact]
    public void ExportGCodeWritesTheJobToTheFileNamedInTheSaveDialog()
    {
        RhinoDoc doc = Ui.NewDocument();
        ColorProcessRule cut = Rule("CUT");
        AddRectangle(doc, 10, 10, 50, 30, cut);
        string path = Path.Combine(Path.GetTempPath(), $"panel-export-{Guid.NewGuid():N}.gcode");
        try
        {
            // The path is passed to the harness as the save dialog's answer.
            string printed = Ui.ClickTranscript(new[] { "TOOLS", "JOB", "EXPORT .GCODE" }, path);

            Assert.Contains("[SaveFileDialog] Export Laser G-code", printed);
            string[] lines = File.ReadAllLines(path);
            Assert.Equal("; RhinoLaserGRBL", lines[0]);
            Assert.Contains("CUT/LINE 1", lines[1]);
            // The first cut move goes from 10,10 to the corner 60,10, at the CUT rule's feed
            // printed with up to three decimals.
            Assert.Contains(FormattableString.Invariant($"G1 X60 Y10 F{cut.FeedMmMin:0.###}"), lines);
            Assert.Contains("G1 X10 Y40", lines);
            Assert.Contains("G-code exported: " + Path.GetFileName(path), Ui.Show());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CreateMatrixLaysOutOneCellPerPowerAndSpeedAndUpdateReplacesIt()
    {
        RhinoDoc doc = Ui.NewDocument();
        // Objects without a name give an empty string, so StartsWith is never called on null.
        string[] Cells() => doc.Objects.Select(o => o.Attributes.Name ?? "").Where(n => n.StartsWith("MATERIAL_TEST_CELL_", StringComparison.Ordinal)).ToArray();

        Ui.Click("TEST", "CREATE / UPDATE MATRIX");
        Assert.Equal(63, Cells().Length); // power 20..100 step 10 × speed 400..1000 step 100
        Ui.Set("Step 40"); // the POWER step: 20, 60, 100
        try
        {
            Ui.Click("CREATE / UPDATE MATRIX");

            // Power step 40 gives 20, 60, 100; the speed range still gives seven values, 3 × 7 =
            // 21.
            Assert.Equal(21, Cells().Length);
            // Cell names carry power and feed, here 60 % power at 700 mm/min.
            Assert.Contains("MATERIAL_TEST_CELL_60P_700F", Cells());
            Assert.Equal(3, doc.Objects.Count(o => o.Attributes.Name == "MATERIAL_TEST_LABEL_POWER"));
            Assert.Equal(7, doc.Objects.Count(o => o.Attributes.Name == "MATERIAL_TEST_LABEL_SPEED"));
            BoundingBox first = Box(doc.Objects.Single(o => o.Attributes.Name == "MATERIAL_TEST_CELL_20P_400F"));
            // The first cell, lowest power and lowest feed, is a 5 mm square starting at 10,10.
            Assert.Equal((new Point3d(10, 10, 0), new Point3d(15, 15, 0)), (first.Min, first.Max));
            Assert.Contains("Material • 3 power × 7 speed = 21 tests", Ui.Show());
        }
        finally { Ui.Set("Step 10"); }
    }

    [Fact]
    public void ImportImageAddsATexturedPreviewMeshAtTheImageFields()
    {
        RhinoDoc doc = Ui.NewDocument();
        string png = Path.Combine(Path.GetTempPath(), $"panel-image-{Guid.NewGuid():N}.png");
        using (var bitmap = new Bitmap(40, 20))
        {
            // Grey level x * 6 runs from 0 to 234 across the 40 columns, inside the 0..255 byte
            // range.
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 20; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(x * 6, x * 6, x * 6));
            bitmap.Save(png, ImageFormat.Png);
        }
        try
        {
            // The PNG path answers the open-file dialog.
            string printed = Ui.ClickTranscript(new[] { "IMAGE", "IMPORT IMAGE" }, png);

            Assert.Contains("[OpenFileDialog] Import image for laser engraving", printed);
            RhinoObject preview = Assert.Single(doc.Objects, o => o.Attributes.Name == "RHINO_LASER_IMAGE_PREVIEW");
            Assert.Equal(("IMAGE", png), (preview.Attributes.GetUserString("RhinoLaserGRBL.Preview"), preview.Attributes.GetUserString("RhinoLaserGRBL.ImagePath")));
            Assert.IsType<Mesh>(preview.Geometry);
            // X 10, Y 10, width 80 (the fields' defaults); the height keeps the 2:1 aspect
            Assert.Equal((new Point3d(10, 10, 0), new Point3d(90, 50, 0)), (Box(preview).Min, Box(preview).Max));
            // The mesh's material index must point to the preview material created for it.
            Assert.Equal("RhinoLaserGRBL Image Preview", doc.Materials[preview.Attributes.MaterialIndex].Name);
            string page = Ui.Show();
            Assert.Contains(Path.GetFileName(png) + " • Rhino placement", page);
            Assert.Contains("scan lines", page);
        }
        finally { File.Delete(png); }
    }

    [Fact]
    public void HideBedAndHideHeadToggleTheViewportOverlays()
    {
        RhinoDoc doc = Ui.NewDocument();
        // Reads the lines the display pipeline recorded in its last drawing pass.
        Line[] Drawn() => doc.Views.LastPipeline.Lines.Select(l => l.Line).ToArray();
        // A redraw must run first, or the pipeline has no lines to read.
        Ui.Run(doc.Views.Redraw);
        // The bed outline: the rectangle from 0,0 that the workspace overlay draws.
        Point3d x = Drawn().Single(l => l.From == Point3d.Origin).To, y = Drawn().Single(l => l.To == Point3d.Origin).From;
        // x is the end of the one line leaving the origin and y the start of the one line ending
        // there. Together they give the four edges of the bed rectangle.
        Line[] outline = { new(Point3d.Origin, x), new(x, new Point3d(x.X, y.Y, 0)), new(new Point3d(x.X, y.Y, 0), y), new(y, Point3d.Origin) };
        Assert.All(outline, line => Assert.Contains(line, Drawn()));
        try
        {
            Ui.Click("MOVE", "HIDE BED");
            // Hiding the bed must remove every edge of the outline from the drawn lines.
            Assert.DoesNotContain(Drawn(), outline.Contains);
            Assert.Contains("button [▦  SHOW BED]", Ui.Show());
            Ui.Click("SHOW BED");
            Assert.All(outline, line => Assert.Contains(line, Drawn()));
            Assert.Contains("button [▦  HIDE BED]", Ui.Show());
            Ui.Click("HIDE HEAD");
            Assert.Contains("button [◎  SHOW HEAD]", Ui.Show());
            Ui.Click("SHOW HEAD");
            Assert.Contains("button [◎  HIDE HEAD]", Ui.Show());
        }
        finally
        {
            // A "SHOW" caption means the overlay is still hidden, for example after a failed
            // assertion. Clicking it gives the next test the visible default.
            foreach (string shown in new[] { "SHOW BED", "SHOW HEAD" })
                if (Ui.Show().Contains(shown)) Ui.Click(shown);
        }
    }

    [Fact]
    public void MotionIsRefusedWhileNoControllerIsConnected()
    {
        // This test opens no new document and never connects a controller.
        Ui.Click("MOVE");
        string page = Ui.Show();
        // Without a controller the buttons that send motion are drawn disabled.
        Assert.Contains("button [⌗  FRAME] (disabled)", page);
        Assert.Contains("button [▶  SEND] (disabled)", page);

        string printed = Ui.ClickTranscript(new[] { "Y+", "HOME 0,0" });

        // Line endings are normalised so the check holds with both \r\n and \n transcripts.
        Assert.Contains("] Move\n  Controller is not connected.", printed.Replace("\r\n", "\n"));
        Assert.Contains("] Home\n  Controller is not connected.", printed.Replace("\r\n", "\n"));
    }
}
