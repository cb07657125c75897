/*
 * Tests G-code generation without a device. The tests build rules and polyline curves, run the
 * line, fill, material-test and raster generators, and parse the resulting program lines. Feeds()
 * replays the G1 moves the way a modal interpreter does, so shape assertions work on actual end
 * points instead of on text. JobAnalyzer and GCodeFileService are checked on hand-written
 * programs. Temporary files created through TempFile are deleted when xUnit disposes each test
 * instance.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Rhino.Geometry;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.Settings;
using Xunit;

namespace RhinoLaserGRBL.Tests;

public sealed class GCodeTests : IDisposable
{
    /// <summary>
    /// Collects every temp path handed out, so Dispose deletes the files whether or not the test
    /// passed.
    /// </summary>
    private readonly List<string> _files = new();

    public void Dispose() => _files.ForEach(File.Delete);

    private string TempFile(string extension)
    {
        string path = Path.Combine(Path.GetTempPath(), "rlg-test-" + Guid.NewGuid().ToString("N") + extension);
        _files.Add(path);
        return path;
    }

    /// <summary>
    /// Captures an X or Y letter and a signed decimal number; other words such as F or S are
    /// ignored.
    /// </summary>
    private static readonly Regex Axis = new(@"([XY])(-?\d+(?:\.\d+)?)");

    /// <summary>
    /// Defaults to a red (R 255) line rule with feed 1000, power 50 %, one pass and a 1 mm fill
    /// interval; tests change single fields on the returned object.
    /// </summary>
    private static ColorProcessRule Rule(LaserProcessMode mode = LaserProcessMode.Line, double power = 50) => new()
    {
        Name = "TEST", R = 255, Mode = mode, FeedMmMin = 1000, PowerPercent = power, Passes = 1, FillIntervalMm = 1
    };

    /// <summary>
    /// Reads the numbers in pairs as X,Y points of a flat polyline and gives the curve a fresh
    /// object id.
    /// </summary>
    private static ColorCurve Item(ColorProcessRule rule, params double[] xy)
    {
        var points = new List<Point3d>();
        for (int i = 0; i < xy.Length; i += 2) points.Add(new Point3d(xy[i], xy[i + 1], 0));
        return new ColorCurve { ObjectId = Guid.NewGuid(), Curve = new PolylineCurve(points), Rule = rule };
    }

    /// <summary>
    /// Lists five points ending where it starts, so the polyline is closed.
    /// </summary>
    private static double[] Rect(double x0, double y0, double x1, double y1) => new[] { x0, y0, x1, y0, x1, y1, x0, y1, x0, y0 };

    /// <summary>
    /// Uses a power scale of 1000 (50 % becomes S500) and fixed remaining arguments for every test
    /// that does not vary them.
    /// </summary>
    private static LaserJob Run(params ColorCurve[] items) => GCodeGenerator.FromColorCurves(items, 1000, 0.05, 0.01, 3000);

    /// <summary>The X/Y end points of the G1 (feed) moves, in program order.</summary>
    private static List<(double X, double Y)> Feeds(IEnumerable<string> lines)
    {
        // Starts at 0,0 and carries X and Y over between lines, so "G1 X10 Y10 F600" followed by
        // "G1 X20" yields (10,10) and then (20,10).
        var result = new List<(double X, double Y)>();
        double x = 0, y = 0;
        foreach (string line in lines.Where(l => l.StartsWith("G1 ")))
        {
            foreach (Match m in Axis.Matches(line))
            {
                double v = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (m.Groups[1].Value == "X") x = v; else y = v;
            }
            result.Add((x, y));
        }
        return result;
    }

    private string WritePng(int width, int height, Func<int, Color> columnColor)
    {
        string path = TempFile(".png");
        using var bmp = new Bitmap(width, height);
        // Every pixel in a column gets the same colour, so only the column index matters.
        for (int x = 0; x < width; x++) for (int y = 0; y < height; y++) bmp.SetPixel(x, y, columnColor(x));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    [Fact]
    public void LineJobCutsTheRectangleWithTheLaserOffOnEveryTravelAndAFrameThatNeverFires()
    {
        ColorCurve item = Item(Rule(), Rect(10, 10, 30, 20));
        LaserJob job = Run(item);

        // The program opens in millimetres and absolute mode with the laser off (M5, S0).
        Assert.Equal(new[] { "G21", "G90", "M5", "S0" }, job.Lines.Take(4));
        // M4 S500 is 50 % of the 1000 power scale.
        Assert.Contains("M4 S500", job.Lines);
        Assert.Equal(new[] { "G0 X0 Y0", "M5", "S0" }, job.Lines.TakeLast(3));
        Assert.Equal(new[] { (10.0, 10.0), (30.0, 10.0), (30.0, 20.0), (10.0, 20.0) }.OrderBy(p => p), Feeds(job.Lines).Distinct().OrderBy(p => p));
        // Tracks the laser state through the program: M3/M4 turn it on and M5 turns it off. Any G0
        // while on fails the test.
        bool on = false;
        foreach (string line in job.Lines)
        {
            if (line.StartsWith("M4") || line.StartsWith("M3")) on = true;
            if (line.StartsWith("M5")) on = false;
            if (line.StartsWith("G0")) Assert.False(on, "rapid move with the laser on");
        }
        Assert.Equal(1, job.LinePathCount);
        Assert.Equal(new[] { item.ObjectId }, job.SourceObjectIds);
        // The frame program only moves with rapids, never turning the laser on, and it reaches the
        // rectangle's far corner.
        Assert.DoesNotContain(job.FrameLines, l => l.StartsWith("M3") || l.StartsWith("M4") || l.StartsWith("G1"));
        Assert.Contains("G0 X30 Y20", job.FrameLines);
    }

    [Theory]
    [InlineData("Center", 0.0)]
    [InlineData("Inside", 0.5)]
    [InlineData("Outside", -0.5)]
    public void KerfMovesAClosedLinePathByHalfTheKerfToTheChosenSide(string kerf, double inset)
    {
        ColorProcessRule rule = Rule();
        rule.Kerf = Enum.Parse<KerfCompensation>(kerf);
        rule.KerfMm = 1.0;
        var feeds = Feeds(Run(Item(rule, Rect(10, 10, 30, 20))).Lines);

        // Half of the 1 mm kerf is 0.5 mm: Inside moves the edges in to 10.5..29.5 and 10.5..19.5,
        // Outside out to 9.5..30.5, and Center leaves them at 10..30 and 10..20.
        Assert.Equal(10 + inset, feeds.Min(p => p.X), 6);
        Assert.Equal(30 - inset, feeds.Max(p => p.X), 6);
        Assert.Equal(10 + inset, feeds.Min(p => p.Y), 6);
        Assert.Equal(20 - inset, feeds.Max(p => p.Y), 6);
    }

    [Fact]
    public void LeadInStartsBehindThePathAndLeadOutRunsPastItsEnd()
    {
        ColorProcessRule rule = Rule();
        rule.LeadInMm = 2;
        rule.LeadOutMm = 3;
        LaserJob job = Run(Item(rule, 10, 10, 20, 10));
        List<string> lines = job.Lines;

        // The 2 mm lead-in starts behind the 10,10 start along the path direction, at X8.
        int start = lines.IndexOf("G0 X8 Y10");
        Assert.True(start > 0, string.Join("\n", lines));
        // The laser turns on before the lead-in, so the lead is burned. The path then runs to
        // 20,10, the lead-out continues 3 mm to X23, and the laser turns off.
        Assert.Equal(new[] { "G0 X8 Y10", "M4 S500", "G1 X10 Y10 F1000", "G1 X20 Y10 F1000", "G1 X23 Y10", "M5" }, lines.Skip(start).Take(6));
        // The burned lead moves lie inside the bounds and the frame.
        Assert.Equal((8.0, 23.0), (job.Bounds.Min.X, job.Bounds.Max.X));
        // After its first four lines the frame visits the lead-in start and the lead-out end.
        Assert.Equal(new[] { "G0 X8 Y10", "G0 X23 Y10" }, job.FrameLines.Skip(4).Take(2));
    }

    [Fact]
    public void FillHatchesTheClosedShapeAtTheIntervalAndSkipsOpenCurves()
    {
        ColorProcessRule rule = Rule(LaserProcessMode.Fill);
        LaserJob job = Run(Item(rule, Rect(10, 10, 20, 20)), Item(rule, 0, 50, 40, 50));

        // A 10 mm square at a 1 mm interval gives 10 hatch lines. The open line under the same
        // fill rule is skipped and counted, not cut.
        Assert.Equal(10, job.FillSegmentCount);
        Assert.Equal(1, job.OpenCurveSkippedCount);
        Assert.Equal(0, job.LinePathCount);
        var feeds = Feeds(job.Lines);
        // The hatch lines sit half an interval inside the edges, at Y 10.5 to 19.5.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => 10.5 + i), feeds.Select(p => p.Y).Distinct().OrderBy(y => y));
        Assert.All(feeds, p => Assert.True(p.X == 10 || p.X == 20, "hatch end outside the shape: " + p));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FillOutlineBurnsHatchAndContourInTheChosenOrder(bool fillFirst)
    {
        ColorProcessRule rule = Rule(LaserProcessMode.FillOutline);
        rule.FillFirst = fillFirst;
        LaserJob job = Run(Item(rule, Rect(10, 10, 20, 20)));

        Assert.Equal(10, job.FillSegmentCount);
        Assert.Equal(1, job.LinePathCount);
        // Feeds at a .5 Y are hatch lines and whole-number Ys are contour corners. The Aggregate
        // collapses consecutive equal kinds, so exactly two runs mean all hatching happens on one
        // side of the contour.
        var order = Feeds(job.Lines).Select(p => p.Y % 1 == 0.5 ? "hatch" : "contour").Aggregate(new List<string>(), (runs, kind) =>
        {
            if (runs.Count == 0 || runs[^1] != kind) runs.Add(kind);
            return runs;
        });
        Assert.Equal(fillFirst ? new[] { "hatch", "contour" } : new[] { "contour", "hatch" }, order);
    }

    [Theory]
    [InlineData("open curve under FILL", "No executable laser paths")]
    [InlineData("fill too dense", "more than 100,000 laser segments")]
    public void UnusableFillIsRefusedWithAReadableReason(string situation, string message)
    {
        ColorProcessRule rule = Rule(LaserProcessMode.Fill);
        // The dense case hatches a 3100 mm tall shape at 0.03 mm, about 103,000 lines, above the
        // 100,000 limit. The other case has only an open curve, which fill cannot use.
        ColorCurve item = situation == "fill too dense" ? Item(rule, Rect(0, 0, 10, 3100)) : Item(rule, 0, 0, 40, 10);
        if (situation == "fill too dense") rule.FillIntervalMm = 0.03;

        var ex = Assert.Throws<InvalidOperationException>(() => Run(item));
        Assert.Contains(message, ex.Message);
    }

    [Theory]
    [InlineData(50, 1000, 500)]
    [InlineData(37.5, 1000, 375)]
    [InlineData(100, 255, 255)]
    [InlineData(150, 1000, 1000)]
    [InlineData(-5, 1000, 0)]
    public void PowerPercentIsClampedAndScaledToMaxS(double percent, int maxS, int expectedS)
    {
        // S is the percent clamped to 0..100 times maxS: 37.5 % of 1000 gives 375, 100 % of 255
        // gives 255, 150 % is held at 1000, and -5 % at 0.
        LaserJob job = GCodeGenerator.FromColorCurves(new[] { Item(Rule(power: percent), 0, 0, 10, 0) }, maxS, 0.05, 0.01, 3000);

        Assert.Contains("M4 S" + expectedS, job.Lines);
    }

    [Theory]
    [InlineData(true, "G0 X5 Y0")]
    [InlineData(false, "G0 X100 Y0")]
    public void PathOptimizationStartsNearestTheOriginAndReversesOpenPaths(bool optimize, string firstTravel)
    {
        ColorProcessRule rule = Rule();
        // The second path ends at X5, the point nearest the origin. With optimisation it is
        // reversed and started there; without it the first travel goes to X100 in program order.
        var items = new[] { Item(rule, 100, 0, 110, 0), Item(rule, 20, 0, 5, 0) };

        LaserJob job = GCodeGenerator.FromColorCurves(items, 1000, 0.05, 0.01, 3000, optimize);

        Assert.Equal(firstTravel, job.Lines.First(l => l.StartsWith("G0 ")));
    }

    [Fact]
    public void NumbersAreWrittenWithADecimalPointUnderACommaLocale()
    {
        CultureInfo before = CultureInfo.CurrentCulture;
        // The culture is changed before the generator runs and restored in finally, so the comma
        // locale cannot leak into other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        ColorProcessRule rule = Rule();
        rule.FeedMmMin = 1234.5;
        try
        {
            LaserJob job = Run(Item(rule, 10.25, 10.5, 20.75, 10.5));

            Assert.Contains("G1 X20.75 Y10.5 F1234.5", job.Lines);
            // No comma appears anywhere, in either the job lines or the frame lines.
            Assert.DoesNotContain(job.Lines.Concat(job.FrameLines), l => l.Contains(','));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void MaterialTestBurnsEachCellAtItsPowerAndPassesWithLabels()
    {
        var cells = new[]
        {
            new MaterialTestCell { X = 10, Y = 10, Size = 5, FeedMmMin = 500, PowerPercent = 20, Passes = 1 },
            new MaterialTestCell { X = 17, Y = 10, Size = 5, FeedMmMin = 500, PowerPercent = 40, Passes = 2 }
        };

        // Cell powers of 20 % and 40 % on the 1000 scale give S200 once and S400 twice, once per
        // pass of the second cell. An S100 line is expected besides.
        LaserJob job = GCodeGenerator.FromMaterialTest(cells, 1000, 3000, 10, 2500);

        Assert.Single(job.Lines, "M4 S200");
        Assert.Equal(2, job.Lines.Count(l => l == "M4 S400"));
        Assert.Contains("M4 S100", job.Lines);
        // The second cell spans 17..22 by 10..15, so its corner 22,15 is fed once per pass and
        // sets the bounds' maximum X.
        Assert.Equal(2, job.Lines.Count(l => l == "G1 X22 Y15 F500"));
        Assert.Equal(new[] { "M5", "S0", "G0 X0 Y0" }, job.Lines.TakeLast(3));
        Assert.Equal(22, job.Bounds.Max.X, 6);
        Assert.DoesNotContain(job.FrameLines, l => l.StartsWith("M4") || l.StartsWith("G1"));
        // A zero-size cell produces only four lines, so nothing is burned for it.
        Assert.Equal(4, GCodeGenerator.FromMaterialTest(new[] { new MaterialTestCell { Size = 0, FeedMmMin = 500 } }, 1000, 3000, 10, 2500).Lines.Count);
    }

    [Fact]
    public void RasterBurnsTheDarkHalfOfTheImageAcrossThePlacement()
    {
        string png = WritePng(4, 2, x => x < 2 ? Color.Black : Color.White);
        // The placement runs from 10,10 along X to 30,10 and along Y to 10,20, giving 20 × 10 mm.
        // At 1 mm per line that is 11 rows, counting both edges.
        LaserJob job = RasterImageGenerator.Build(png, new Point3d(10, 10, 0), new Point3d(30, 10, 0), new Point3d(10, 20, 0),
            1, 0, 1000, 0, 50, 1000, false, false, false, 0, 0, 1, 16, true);

        Assert.Equal((11, 0), (job.RasterEngravedRows, job.RasterSkippedRows));
        // Each row burns the black half up to X20 at S500 and then crosses the white half to X30
        // with S0.
        Assert.Contains("G1 X20 Y10 S500 F1000", job.Lines);
        Assert.Contains("G1 X30 Y10 S0", job.Lines);
        Assert.All(Feeds(job.Lines), p => Assert.True(p.X is >= 10 and <= 30 && p.Y is >= 10 and <= 20, "outside the placement: " + p));
        // After its first four lines the frame traces the placement corners.
        Assert.Equal(new[] { "G0 X10 Y10", "G0 X30 Y10", "G0 X30 Y20", "G0 X10 Y20" }, job.FrameLines.Skip(4).Take(4));
    }

    [Theory]
    [InlineData(64, false, "S367")]
    [InlineData(64, true, "S500")]
    [InlineData(192, true, null)]
    [InlineData(255, false, null)]
    public void RasterMapsGreyToPowerLevelsOrThresholdAndSkipsBlankRows(int grey, bool threshold, string expected)
    {
        string png = WritePng(2, 2, _ => Color.FromArgb(grey, grey, grey));
        LaserJob job = RasterImageGenerator.Build(png, new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(0, 4, 0),
            1, 0, 1000, 0, 50, 1000, false, false, threshold, 0, 0, 1, 16, true);

        // Mid grey maps to a scaled level without thresholding, but to full power with it. Light
        // or white rows burn nothing, and the 4 mm height at 1 mm per line skips all five rows.
        if (expected != null) Assert.Contains(job.Lines, l => l.StartsWith("G1 X10 Y0 " + expected));
        else
        {
            Assert.DoesNotContain(job.Lines, l => l.StartsWith("M4"));
            Assert.Equal(5, job.RasterSkippedRows);
        }
    }

    [Theory]
    [InlineData(0, 10, "greater than zero")]
    [InlineData(1, 0, "zero width or height")]
    [InlineData(0.001, 10, "2,000,000 samples")]
    public void RasterRefusesUnusablePlacementWithAReadableReason(double lineMm, double width, string message)
    {
        string png = WritePng(2, 2, _ => Color.Black);
        // A zero line spacing, a zero-width placement, and a 0.001 mm spacing that needs more than
        // the 2,000,000-sample limit each throw ArgumentException with the quoted reason.
        var ex = Assert.Throws<ArgumentException>(() => RasterImageGenerator.Build(png, new Point3d(0, 0, 0), new Point3d(width, 0, 0),
            new Point3d(0, 10, 0), lineMm, 0, 1000, 0, 50, 1000, false, false, false, 0, 0, 1, 16, true));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void ImagePreviewShowsWhatWillBeEngravedAndEstimatesTheScan()
    {
        string png = WritePng(4, 2, x => x < 2 ? Color.Black : Color.White);
        string preview = TempFile(".png");
        RasterImageGenerator.SaveProcessedPreview(png, preview, 0, 0, 1, true, false, false, out double heightMm, 20);

        // A 20 mm wide 4 × 2 image keeps its aspect ratio, so the height is 10 mm.
        Assert.Equal(10, heightMm, 6);
        using (var bmp = new Bitmap(preview))
        {
            // In the saved preview the left pixel reads 255 and the right one 0, the reverse of
            // the black-left source.
            Assert.Equal(255, bmp.GetPixel(0, 0).R);
            Assert.Equal(0, bmp.GetPixel(3, 1).R);
        }
        // A 10 mm height at 1 mm per line gives the same 11 rows as the raster build.
        Assert.Contains("11 scan lines", RasterImageGenerator.Estimate(png, 20, 10, 1, 0, 0, 0, 1, false, false, false, 16));
    }

    [Fact]
    public void AnalyzerSplitsLaserAndTravelDistanceAndEstimatesTime()
    {
        var lines = new[] { "G21", "; comment", "G0 X10 Y0", "M4 S500", "G1 X10 Y20 F600", "G1 X0 Y20 S0", "M5", "G10 L20 P1 X99 Y99", "G0 X0 Y0" };

        JobAnalysis a = JobAnalyzer.Analyze(lines, 6000);

        // The comment line is not a command. The motions are the two G0 and two G1 lines; G10 sets
        // an offset and does not move.
        Assert.Equal(8, a.CommandCount);
        Assert.Equal(4, a.MotionCount);
        Assert.Equal(20, a.LaserDistanceMm, 6);
        // Only the powered G1 burns (10,0 to 10,20: 20 mm). The S0 G1 adds 10 mm of travel to the
        // rapids' 10 and 20, giving 40 mm.
        Assert.Equal(40, a.RapidDistanceMm, 6);
        // 20 mm at feed 600 takes 2 s; 40 mm of travel at 6000 mm/min takes 0.4 s; each of the
        // four motions adds 0.003 s.
        Assert.Equal(2 + 60.0 * 40 / 6000 + 4 * 0.003, a.EstimatedSeconds, 6);
        Assert.Equal(500, a.MaxPowerS);
        Assert.Contains("20.0 mm laser • 40.0 mm travel • ~0:02", a.Summary);

        // A line with only coordinates moves in the mode of the last G0 or G1.
        JobAnalysis modal = JobAnalyzer.Analyze(new[] { "G0 X10 Y0", "X20", "M4 S500", "G1 X20 Y10 F600", "Y20" }, 6000);
        // X20 is a 10 mm rapid and Y20 a 10 mm burn, so four motions split 20 mm each way.
        Assert.Equal((4, 20.0, 20.0), (modal.MotionCount, modal.LaserDistanceMm, modal.RapidDistanceMm));
    }

    [Fact]
    public void ExportWritesHeaderThenProgramAsUtf8WithoutBom()
    {
        string path = TempFile(".gcode");
        GCodeFileService.Export(path, new[] { "G21", "M5" }, "2 objects\n→ 1 path");

        byte[] bytes = File.ReadAllBytes(path);
        Assert.NotEqual(0xEF, bytes[0]);
        // The missing 0xEF first byte shows there is no UTF-8 byte order mark. Splitting on the
        // platform newline also drops empty lines.
        string[] lines = Encoding.UTF8.GetString(bytes).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("; RhinoLaserGRBL", lines[0]);
        // The summary's line break becomes a space, so it fits on one comment line.
        Assert.Equal("; 2 objects → 1 path", lines[1]);
        Assert.StartsWith("; Generated ", lines[2]);
        Assert.Equal(new[] { "G21", "M5" }, lines.Skip(3));
    }
}
