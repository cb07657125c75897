/*
 * Unit tests for the GRBL side of the plug-in. They cover reading positions and state from status
 * reports, identifying the controller and its buffer sizes from the lines it sends, translating
 * error and alarm codes, and exporting a support report. Each test feeds literal controller lines
 * straight to one class and checks what it derives.
 */
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Settings;
using Xunit;

namespace RhinoLaserGRBL.Tests;

public class ControllerTests
{
    [Fact]
    public void StatusWorkPositionComesFromMachinePositionMinusTheLastWorkOffset()
    {
        // The coordinate cache is static, so it is cleared first and last to keep other tests'
        // offsets out of this one and this one's out of them.
        GrblStatus.ResetCoordinateCache();
        Assert.True(GrblStatus.TryParse("<Idle|MPos:100.000,50.000,0.000|FS:0,0>", out GrblStatus noOffset));
        Assert.Equal((100, 50), (noOffset.WorkX, noOffset.WorkY));

        // WCO:10,20 gives work = machine − offset: 100−10, 50−20 = (90, 30), and the offset is
        // remembered.
        Assert.True(GrblStatus.TryParse("<Idle|MPos:100.000,50.000,0.000|FS:0,0|WCO:10.000,20.000,0.000>", out GrblStatus withOffset));
        Assert.Equal((90, 30), (withOffset.WorkX, withOffset.WorkY));

        // No WCO here, so the cached offset applies: 110.5−10 = 100.5 and 60−20 = 40.
        Assert.True(GrblStatus.TryParse("<Run|MPos:110.5,60,0|FS:1500,300>", out GrblStatus cached));
        Assert.Equal((100.5, 40), (cached.WorkX, cached.WorkY));
        Assert.Equal((1500, 300), (cached.Feed, cached.Spindle));

        // A WPos-only report runs the other way, machine = work + cached offset: 5+10 = 15, 6+20 =
        // 26.
        Assert.True(GrblStatus.TryParse("<Jog|WPos:5,6,0|FS:0,0>", out GrblStatus workOnly));
        Assert.Equal((15, 26), (workOnly.MachineX, workOnly.MachineY));
        GrblStatus.ResetCoordinateCache();
    }

    /// <summary>
    /// Only lines in angle brackets count as reports, and a sub-state such as the 0 of Hold:0 is
    /// dropped from BaseState.
    /// </summary>
    [Theory]
    [InlineData("<Idle|MPos:0,0,0>", "Idle", true, false, false)]
    [InlineData("<Hold:0|MPos:0,0,0>", "Hold", false, false, true)]
    [InlineData("<Alarm|MPos:0,0,0>", "Alarm", false, true, false)]
    [InlineData("ok", null, false, false, false)]
    [InlineData("error:20", null, false, false, false)]
    [InlineData("Grbl 1.1h ['$' for help]", null, false, false, false)]
    public void StatusStateIsReadFromAReportAndOtherLinesAreNotReports(string line, string baseState, bool idle, bool alarm, bool hold)
    {
        bool parsed = GrblStatus.TryParse(line, out GrblStatus status);

        Assert.Equal(baseState != null, parsed);
        if (!parsed) return;
        Assert.Equal(baseState, status.BaseState);
        Assert.Equal((idle, alarm, hold), (status.IsIdle, status.IsAlarm, status.IsHold));
    }

    /// <summary>
    /// Without an [OPT:] line the capabilities stay at 128 receive bytes and 0 planner blocks.
    /// [OPT:V,15,256] gives 15 blocks and 256 bytes, and a [VER:] line supplies the full build
    /// string as the version.
    /// </summary>
    [Theory]
    [InlineData("Grbl 1.1h ['$' for help]", "Grbl11", "1.1h", 128, 0)]
    [InlineData("[VER:1.1h.20190825:]\n[OPT:V,15,128]", "Grbl11", "1.1h.20190825", 128, 15)]
    [InlineData("[OPT:V,15,256]\nGrbl 1.1f ['$' for help]", "Grbl11", "1.1f", 256, 15)]
    [InlineData("Grbl 1.1h ['$' for help]\n<Idle|MPos:0,0,0|FS:0,0>", "Grbl11", "1.1h", 128, 0)]
    [InlineData("Grbl 3.7 [FluidNC v3.7.8 (wifi) '$' for help]", "FluidNC", null, 128, 0)]
    [InlineData("GrblHAL 1.1f ['$' or '$HELP' for help]\n[OPT:VNMSL,35,1024,3,0]", "GrblHal", null, 1024, 35)]
    [InlineData("<Idle|MPos:0,0,0|FS:0,0>", "GrblCompatible", null, 128, 0)]
    [InlineData("ok\nhello", "Unknown", "", 0, 0)]
    public void DetectorIdentifiesTheControllerFromBannerBuildInfoAndStatus(string lines, string familyName, string version, int rx, int planner)
    {
        ControllerFamily family = Enum.Parse<ControllerFamily>(familyName);
        var detector = new ControllerDetector();
        foreach (string line in lines.Split('\n')) detector.Observe(line);

        ControllerIdentity id = detector.Identity;
        Assert.Equal(family, id.Family);
        if (version != null) Assert.Equal(version, id.FirmwareVersion);
        Assert.Equal((rx, planner), (id.Capabilities.RxBufferBytes, id.Capabilities.PlannerBufferBlocks));
        Assert.Equal(family != ControllerFamily.Unknown, id.IsGrblCompatible);
        Assert.Equal(family is ControllerFamily.Grbl11 or ControllerFamily.GrblHal or ControllerFamily.FluidNC, id.Capabilities.SleepCommand);
    }

    [Fact]
    public void DetectorReportsOnlyChangesAndRemembersTheLastControllerAfterReset()
    {
        var detector = new ControllerDetector();
        var seen = new List<ControllerFamily>();
        detector.IdentityChanged += id => seen.Add(id.Family);

        // Observe returns true only when the identity changes, so the repeated banner gives false
        // and raises no second event.
        Assert.True(detector.Observe("Grbl 1.1h ['$' for help]"));
        Assert.False(detector.Observe("Grbl 1.1h ['$' for help]"));
        // Reset raises a change back to Unknown, yet BestAvailableIdentity keeps the last
        // controller identified.
        detector.Reset();

        Assert.Equal(new[] { ControllerFamily.Grbl11, ControllerFamily.Unknown }, seen);
        Assert.Equal(ControllerFamily.Unknown, detector.Identity.Family);
        Assert.Equal(ControllerFamily.Grbl11, detector.BestAvailableIdentity.Family);
    }

    [Theory]
    [InlineData("error:20", "GRBL error 20: Unsupported or invalid G-code command.")]
    [InlineData(" ALARM:1 ", "GRBL alarm 1: Hard limit triggered. Machine position may be lost.")]
    [InlineData("alarm:9", "GRBL alarm 9: Homing failed because a limit switch could not be found.")]
    [InlineData("error:99", "error:99")]
    [InlineData("  ok ", "ok")]
    public void ErrorAndAlarmCodesAreTranslatedAndOtherLinesPassThrough(string line, string expected)
    {
        // Codes are matched after trimming and whatever the case of the prefix; an unknown code
        // like error:99 and other lines come back only trimmed.
        Assert.Equal(expected, GrblErrorTranslator.Translate(line));
    }

    [Fact]
    public void SupportReportHasEverySectionAndLeavesOutPrivateLogLines()
    {
        // A fresh token makes the log checks match only lines this test wrote.
        string token = Guid.NewGuid().ToString("N");
        AppLog.StartSession("test");
        AppLog.Info("Serial port opened " + token + "-safe");
        AppLog.Info("Streaming C:\\Users\\bob\\" + token + "-path");
        AppLog.Info("Laser job from " + token + "-file.3dm");
        AppLog.Info("Unrelated note " + token + "-nokeyword");
        var detector = new ControllerDetector();
        detector.Observe("Grbl 1.1h ['$' for help]");
        var license = new LicenseStatus { State = LicenseState.Trial, MachineId = "ABCD-EF01-2345-6789-ABCD", TrialDaysRemaining = 12 };
        // The folder does not exist yet, so Export must create it; the finally block deletes it
        // with the report.
        string path = Path.Combine(Path.GetTempPath(), "rlg-report-" + token, "report.txt");
        try
        {
            SupportReportService.Export(path, new LaserSettings(), detector.Identity, "/dev/ttyUSB0", "current connection", license);

            string report = File.ReadAllText(path);
            foreach (string expected in new[] { "CONTROLLER", "Family: GRBL 1.1", "Firmware: 1.1h", "LICENSE", "State: Trial",
                "Machine ID: ABCD-EF01-2345-6789-ABCD", "Trial days remaining: 12", "MACHINE SETTINGS", "Active port: /dev/ttyUSB0",
                "Workspace: 350 × 350 mm", "PROCESS RULES", "0: CUT | Line | F 300 | P 100% | passes 1", "CURRENT SESSION LOG",
                token + "-safe", "Privacy note" })
                Assert.Contains(expected, report);
            // Of the four log lines only the serial-port one may appear: the user path, the .3dm
            // file name and the line without a keyword must be left out.
            Assert.DoesNotContain(token + "-path", report);
            Assert.DoesNotContain(token + "-file", report);
            Assert.DoesNotContain(token + "-nokeyword", report);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path), true); }
    }
}
