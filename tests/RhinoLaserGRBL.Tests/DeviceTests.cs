/*
 * Runs the plug-in against a simulated GRBL controller through the panel harness and checks each
 * action by the exact lines that cross the serial link. LaserDevice subscribes to the connection's
 * sent, received and status events, keeps every line in one ordered list, and remembers the latest
 * status report. A test takes Mark() before an action; Expect() then waits until the given entries
 * appear in order after that mark. All GrblDeviceTests share one LaserDevice as a class fixture,
 * so each test starts from Connect() or Ready(), and any panel setting a test changes is put back
 * in a finally block.
 */
using System.Drawing;
using System.Drawing.Imaging;
using HeadlessEto;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.GRBL;
using Xunit;
using static RhinoLaserGRBL.Tests.JobPanelTests;
using Ui = RhinoLaserGRBL.Tests.PanelHarness;

namespace RhinoLaserGRBL.Tests;

/// <summary>
/// The laser controller at /dev/ttyUSB0 (the GrblDevice simulator that with-grbl-device.sh starts)
/// as the plug-in's connection sees it: every line sent ("> …") and received ("&lt; …") in order,
/// and the last status report. Connects through the panel when asked; on disposal disconnects
/// through the panel and puts the machine settings back.
/// </summary>
public sealed class LaserDevice : IDisposable
{
    /// <summary>
    /// The constructor fails at once when this device file does not exist.
    /// </summary>
    public const string Port = "/dev/ttyUSB0";
    /// <summary>
    /// Holds sent lines with a "&gt; " prefix and received lines with a "&lt; " prefix, in arrival
    /// order. Every access takes a lock on the list itself, because the connection events add to it
    /// while the test reads it.
    /// </summary>
    private readonly List<string> _wire = new();
    /// <summary>
    /// Returned by KeepMachineSettings before any test runs; disposing it puts the machine settings
    /// back.
    /// </summary>
    private readonly IDisposable _settings;
    /// <summary>
    /// Written by the status event handler and polled by WaitFor, hence volatile; it stays null
    /// until the first report arrives.
    /// </summary>
    private volatile GrblStatus _last;

    /// <summary>
    /// Both shortcuts read through the shared plug-in instance, so every test sees the same
    /// connection and detected identity.
    /// </summary>
    internal static GrblConnection Connection => PlugInFixture.PlugIn.Connection;
    internal static ControllerIdentity Identity => PlugInFixture.PlugIn.ControllerDetector.Identity;

    public LaserDevice()
    {
        Assert.True(File.Exists(Port), $"{Port} is missing: run the tests under stubs/GrblDevice/with-grbl-device.sh");
        Ui.Run(() => { }); // the panel is open, on the harness's UI thread
        _settings = Ui.KeepMachineSettings();
        // The handlers are attached only after the settings have been captured, and Dispose
        // detaches the same three.
        Connection.CommandSent += OnSent;
        Connection.LineReceived += OnLine;
        Connection.StatusReceived += OnStatus;
    }

    private void OnSent(string command) { lock (_wire) _wire.Add("> " + command); }
    private void OnLine(string line) { lock (_wire) _wire.Add("< " + line); }
    private void OnStatus(GrblStatus status) => _last = status;

    internal GrblStatus Last => _last;

    /// <summary>
    /// The returned count is an index into the list: Since and Expect only look at entries added
    /// after it.
    /// </summary>
    public int Mark() { lock (_wire) return _wire.Count; }

    /// <summary>
    /// Copies under the lock, so callers can enumerate the result while the events keep adding
    /// lines.
    /// </summary>
    public List<string> Since(int mark) { lock (_wire) return _wire.Skip(mark).ToList(); }

    /// <summary>Waits until each entry (exactly, or a prefix ending in "…") appeared after the mark, in this order.</summary>
    public void Expect(int mark, params string[] entries) => Eventually.True(() =>
    {
        // Matches the entries as an ordered subsequence, so unrelated lines in between (status
        // polls, greetings) are skipped. For entries ["> $G", "< ok"] and a wire of ["> ?
        // [status]", "> $G", "< <Idle|…>", "< ok"], at goes 0→1 on "> $G" and 1→2 on "< ok". An
        // entry ending in "…" is compared by prefix after dropping that character. The failure
        // message leaves out status reports and status queries to keep it readable.
        int at = 0;
        foreach (string e in Since(mark))
            if (at < entries.Length && (entries[at].EndsWith('…') ? e.StartsWith(entries[at][..^1], StringComparison.Ordinal) : e == entries[at]))
                at++;
        // This passes only when every entry has been matched; surplus wire lines never make it
        // fail.
        return at == entries.Length;
    }, () => $"expected on the wire: {string.Join(" | ", entries)}\nseen: {string.Join(" | ", Since(mark).Where(e => !e.StartsWith("< <") && e != "> ?  [status]"))}");

    /// <summary>
    /// Polls until a status report exists and satisfies the predicate. The failure message quotes
    /// the raw text of the last report, or nothing if none arrived.
    /// </summary>
    internal void WaitFor(Func<GrblStatus, bool> state, string what) =>
        Eventually.True(() => _last is { } s && state(s), () => $"controller never {what}; last report {_last?.Raw}");

    /// <summary>Waits until the panel (and any window) shows every text.</summary>
    public static string WaitPage(params string[] texts)
    {
        // Assigned inside the predicate, so a timeout message shows the page as it was last
        // rendered.
        string page = "";
        // Ui.Show() runs once per poll: the method-group receiver is evaluated before All checks
        // each text against that single snapshot.
        Eventually.True(() => texts.All((page = Ui.Show()).Contains), () => $"the panel never showed {string.Join(" + ", texts)}:\n{page}");
        return page;
    }

    /// <summary>
    /// Does nothing when the link is already open and identified as GRBL 1.1. Otherwise it
    /// refreshes the port list on the settings tab, picks the port, connects, and waits for both
    /// the identification label and the POSITION UNKNOWN status.
    /// </summary>
    public void Connect()
    {
        if (Connection.IsConnected && Identity.Family == ControllerFamily.Grbl11) return;
        Ui.Click("⚙", "REFRESH");
        Ui.Set("Port " + Port);
        Ui.Click("CONNECT");
        WaitPage("Controller: GRBL 1.1 1.1h.20190825 • RX 128 • planner 15", "● POSITION UNKNOWN  " + Port);
    }

    /// <summary>
    /// Clicks only when connected, so calling it on a closed link does nothing. Tests call it first
    /// when they need a disconnected start.
    /// </summary>
    public void Disconnect()
    {
        if (Connection.IsConnected) Ui.Click("⚙", "DISCONNECT");
    }

    /// <summary>Connected, identified and referenced by the manual-origin SET ORIGIN: READY for motion.</summary>
    public void Ready()
    {
        Connect();
        int mark = Mark();
        Ui.ClickTranscript(new[] { "MOVE", "SET ORIGIN" }, "y");
        Expect(mark, "> Ctrl-X  [soft reset / abort]", "> G10 L20 P1 X0 Y0");
        WaitFor(s => s.IsIdle, "idle after SET ORIGIN");
        // The trailing newline after the FRAME button text makes the match fail when a
        // "(disabled)" suffix follows, so this also proves FRAME is enabled.
        WaitPage("● READY  LASER: " + Port, "button [⌗  FRAME]\n");
    }

    /// <summary>
    /// The finally block detaches the handlers and restores the settings even when the panel
    /// disconnect throws.
    /// </summary>
    public void Dispose()
    {
        try { Disconnect(); }
        finally
        {
            Connection.CommandSent -= OnSent;
            Connection.LineReceived -= OnLine;
            Connection.StatusReceived -= OnStatus;
            _settings.Dispose();
        }
    }
}

/// <summary>The GRBL commands and the panel's machine jobs against the simulated controller, each
/// checked on the wire and ending where the panel says it should.</summary>
public class GrblDeviceTests : IClassFixture<LaserDevice>
{
    /// <summary>
    /// One instance is shared by every test in the class, so wire marks must always be taken inside
    /// the test.
    /// </summary>
    private readonly LaserDevice _device;

    public GrblDeviceTests(LaserDevice device) => _device = device;

    /// <summary>
    /// Runs a Rhino command script without echo, feeds the answers to its prompts, and returns the
    /// captured transcript. It asserts that RunScript itself returned true; the command's own
    /// result is checked separately through Command.LastCommandResult.
    /// </summary>
    private static string Run(string command, params string[] answers) =>
        Ui.Transcript(() => Assert.True(RhinoApp.RunScript(command, false)), answers);

    /// <summary>
    /// Waits for both the position label and an idle report, so the next jog or mark never overlaps
    /// a move still in progress.
    /// </summary>
    private void Jog(string caption, string position)
    {
        Ui.Click("MOVE", caption);
        LaserDevice.WaitPage($"label \"{position}\"");
        _device.WaitFor(s => s.IsIdle, "idle after the jog");
    }

    /// <summary>
    /// Reads the object's user string on the harness UI thread, where document access happens.
    /// </summary>
    private static string Status(RhinoDoc doc, Guid id) => Ui.Run(() => doc.Objects.FindId(id).Attributes.GetUserString("RhinoLaserGRBL.Status"));

    /// <summary>The job label on the JOB tab once it reads <paramref name="text"/>.</summary>
    private static void WaitJobInfo(string text)
    {
        // The job label lives on the JOB tab, so that tab is selected before waiting for its text.
        Ui.Click("JOB");
        LaserDevice.WaitPage($"label \"{text}\"");
    }

    [Fact]
    public void PortsConnectAndStatusCommandsFindIdentifyAndQueryTheController()
    {
        _device.Disconnect();
        // With the link closed, GRBLStatus prints a message and reports failure rather than
        // throwing.
        Assert.Contains("GRBL is not connected.", Run("GRBLStatus"));
        Assert.Equal(Result.Failure, Command.LastCommandResult);

        Assert.Contains("COM ports: " + LaserDevice.Port, Run("GRBLPorts"));
        // The port name is the answer to GRBLConnect's port prompt.
        string connected = Run("GRBLConnect", LaserDevice.Port);

        Assert.Contains($"Opened {LaserDevice.Port} at 115200 baud.", connected);
        Assert.Equal(Result.Success, Command.LastCommandResult);
        // Identification finishes after the port opens, so both the planner size and the chosen
        // driver type are polled.
        Eventually.True(() => LaserDevice.Identity.Capabilities.PlannerBufferBlocks == 15 && PlugInFixture.PlugIn.ControllerDriver is Grbl11Controller,
            () => "not identified: " + LaserDevice.Identity.Summary);
        Assert.Equal((ControllerFamily.Grbl11, "1.1h.20190825", 128), (LaserDevice.Identity.Family, LaserDevice.Identity.FirmwareVersion, LaserDevice.Identity.Capabilities.RxBufferBytes));

        int mark = _device.Mark();
        Run("GRBLStatus");
        Assert.Equal(Result.Success, Command.LastCommandResult);
        // The status query goes out and an Idle report comes back; the report is matched by prefix
        // because it carries coordinates.
        _device.Expect(mark, "> ?  [status]", "< <Idle|…");
    }

    [Fact]
    public void APanelOpenedAfterGrblConnectShowsTheControllerAlreadyIdentified()
    {
        _device.Disconnect(); // the host program opens the port itself
        // A private config home keeps the host process's settings and log apart from the test
        // run's, and lets the test find the log.
        string home = Directory.CreateTempSubdirectory("RhinoLaserGRBL.Host.").FullName;
        // Derives the host path from the test output folder by swapping the test-project segment
        // for the stub host's folder, so it relies on both being built into parallel layouts.
        string host = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "RhinoLaserGRBL.Tests"), Path.Combine("stubs", "RhinoHost")), "RhinoHost.dll");
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{host}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["XDG_CONFIG_HOME"] = home;
        using var process = System.Diagnostics.Process.Start(start);
        // Reading starts before any input is written, so the host's output pipe is drained while
        // it runs and the full text is ready once it exits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();

        process.StandardInput.WriteLine("GRBLConnect\n" + LaserDevice.Port);
        // The log file is named after the local date inside the private config home.
        string log = Path.Combine(home, "RhinoLaserGRBL", "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        Eventually.True(() => File.Exists(log) && File.ReadAllText(log).Contains("Controller identification complete"), () => "the host did not identify the controller");
        process.StandardInput.WriteLine("_Wait 1000\nRhinoLaserPanel\n_Show\n_Exit"); // opened once the identity has settled

        // Gives the host 30 seconds. After it exits, output.Result holds everything it printed,
        // including the panel dump from _Show.
        Assert.True(process.WaitForExit(30000), "the host did not exit");
        Assert.Contains("label \"Controller: GRBL 1.1 1.1h.20190825 • RX 128 • planner 15\"", output.Result);
    }

    [Fact]
    public void ConnectOpensThePreferredPortAndIdentifiesTheControllerAndDisconnectGoesOffline()
    {
        _device.Disconnect();

        // Starts from a closed link, so Connect() goes through the full REFRESH / port / CONNECT
        // sequence.
        _device.Connect();

        // Connecting through the panel saves the chosen port as the preferred one.
        Assert.Equal(LaserDevice.Port, Ui.Settings.PreferredPort);
        // The panel is still on the settings tab that Connect() opened, so DISCONNECT can be
        // clicked directly.
        Ui.Click("DISCONNECT");
        Assert.False(LaserDevice.Connection.IsConnected);
        LaserDevice.WaitPage("● OFFLINE  " + LaserDevice.Port);
    }

    [Fact]
    public void StatusAndRawSendReachTheControllerAndItsAnswersShowInTheConsole()
    {
        _device.Connect();
        // Opens the settings tab, where STATUS, the command box and SEND are.
        Ui.Click("⚙");
        int mark = _device.Mark();

        Ui.Click("STATUS");
        Assert.Contains("> ?  [status]", _device.Since(mark)); // sent at once (the panel's own poll asks every 300 ms)
        Ui.Set("GRBL command $G");
        Ui.Click("SEND");

        // $G answers with the parser state line and then ok; the state line is prefix-matched.
        _device.Expect(mark, "> $G", "< [GC:G0 G54 G17 G21 G90 G94 M5 …", "< ok");
        string console = "";
        // The console is taken to be the first TextArea in the UI tree, and it is polled until the
        // reply appears.
        Eventually.True(() => (console = Ui.Run(() => UiTree.Walk().Select(n => n.Control).OfType<Eto.Forms.TextArea>().First().Text)).Contains("< [GC:G0 G54"),
            () => "console: " + console);
        // After SEND the command box is empty and shows its placeholder again.
        Assert.Contains("textbox \"\" (placeholder \"GRBL command\")", Ui.Show());
    }

    [Fact]
    public void ProbeControllerAsksForTheBuildInfoAgain()
    {
        _device.Connect();
        int mark = _device.Mark();

        // PROBE CONTROLLER restarts identification on a link that is already open.
        Ui.Click("TOOLS", "MACHINE", "PROBE CONTROLLER");

        LaserDevice.WaitPage("Controller identification handshake started.");
        _device.Expect(mark, "> $I", "< [VER:1.1h.20190825:]", "< [OPT:V,15,128]", "< ok");
        LaserDevice.WaitPage("label \"GRBL 1.1 1.1h.20190825 • RX 128 • planner 15 ⏎ Protocol: GRBL-compatible");
        Assert.Equal(15, LaserDevice.Identity.Capabilities.PlannerBufferBlocks);
    }

    [Fact]
    public void SetOriginReArmsTheControllerAndMakesTheHeadPositionX0Y0()
    {
        _device.Ready();
        // The head is first moved off the old origin, so that re-zeroing visibly changes the work
        // position.
        Jog("X+", "X 10.0  Y 0.0");
        double machineX = _device.Last.MachineX;
        int mark = _device.Mark();

        string asked = Ui.ClickTranscript(new[] { "SET ORIGIN" }, "y");

        Assert.Contains("This point will become X0 Y0.", asked);
        // Setting the origin goes through a soft reset, which makes the controller print its
        // greeting, before the G10 work-offset command.
        _device.Expect(mark, "> Ctrl-X  [soft reset / abort]", "< Grbl 1.1h ['$' for help]", "> G10 L20 P1 X0 Y0");
        LaserDevice.WaitPage("● READY  LASER: " + LaserDevice.Port, "label \"X 0.0  Y 0.0\"", "READY for manual movement.", "label \"READY\"\n  progress");
        // The machine position is unchanged to three decimals. Only the work offset moved; the
        // head did not.
        Assert.Equal(machineX, _device.Last.MachineX, 3);
    }

    [Fact]
    public void HomeMachineRunsTheHomingCycleAndIsReadyAtTheHomedOrigin()
    {
        _device.Ready();
        Jog("X+", "X 10.0  Y 0.0");
        // This menu item toggles homing. The finally block clicks it again and the last assert
        // expects homing off, so the test assumes homing starts disabled.
        Ui.Click("TOOLS", "MACHINE", "Homing / limit switches");
        try
        {
            Assert.True(Ui.Settings.HomingEnabled);
            int mark = _device.Mark();

            string asked = Ui.ClickTranscript(new[] { "MOVE", "HOME MACHINE" }, "y");

            Assert.Contains("Run the GRBL homing cycle ($H)?", asked);
            // Homing resets, runs $H, waits for its ok, and then zeroes the work offset at the
            // homed spot.
            _device.Expect(mark, "> Ctrl-X  [soft reset / abort]", "> $H", "< ok", "> G10 L20 P1 X0 Y0");
            LaserDevice.WaitPage("● READY  LASER: " + LaserDevice.Port, "label \"READY\"", "label \"X 0.0  Y 0.0\"");
            // The simulated homing cycle ends at machine 0,0.
            Assert.Equal((0.0, 0.0), (_device.Last.MachineX, _device.Last.MachineY));
        }
        finally { Ui.Click("TOOLS", "MACHINE", "Homing / limit switches"); }
        Assert.False(Ui.Settings.HomingEnabled);
    }

    [Fact]
    public void JogMovesByTheStepInsideTheBedAndHome00ReturnsToTheOrigin()
    {
        _device.Ready();
        Jog("X+", "X 10.0  Y 0.0");
        Jog("Y+", "X 10.0  Y 10.0");
        int mark = _device.Mark();

        Ui.Click("HOME 0,0");

        // HOME 0,0 switches the laser off (M5, S0), selects absolute millimetres, and feeds back
        // to the origin.
        _device.Expect(mark, "> M5", "> S0", "> G90", "> G21", "> G1 X0 Y0 F3000");
        LaserDevice.WaitPage("label \"X 0.0  Y 0.0\"");
        _device.WaitFor(s => s.IsIdle, "idle at the origin");
        // At the origin a further X- jog is refused before anything is sent, because it would
        // leave the 350 × 350 mm bed.
        Assert.Contains("Movement would leave the 350 × 350 mm workspace.", Ui.ClickTranscript(new[] { "X-" }));

        // A decimal-comma locale still sends a point: GRBL refuses "X0,5".
        var culture = Ui.Run(() => System.Globalization.CultureInfo.CurrentCulture);
        // The culture is switched on the UI thread, because that is where the panel formats and
        // parses numbers.
        Ui.Run(() => System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"));
        try
        {
            Ui.Set("Step mm 0.5");
            mark = _device.Mark();
            // The label is formatted in the current culture (0,5), while the jog command on the
            // wire must still use a decimal point.
            Jog("X+", "X 0,5  Y 0,0");
            _device.Expect(mark, "> $J=G91G21X0.5Y0F1000");
        }
        finally
        {
            // Puts back the 10 mm step and the original culture, because later tests jog with the
            // 10 mm step.
            Ui.Set("Step mm 10");
            Ui.Run(() => System.Globalization.CultureInfo.CurrentCulture = culture);
        }
    }

    [Fact]
    public void ReleaseMotorsPutsTheControllerToSleepUntilSetOriginReArmsIt()
    {
        _device.Ready();
        int mark = _device.Mark();

        // The confirmation text warns that the head may be moved by hand, which is why the
        // position is dropped afterwards.
        Assert.Contains("You may then move the head by hand.", Ui.ClickTranscript(new[] { "RELEASE MOTORS" }, "y"));

        _device.Expect(mark, "> M5", "> S0", "> $SLP", "< [MSG:Sleeping]");
        _device.WaitFor(s => s.State == "Sleep", "asleep");
        // Once the motors are released the panel treats the position as unknown and disables
        // FRAME.
        LaserDevice.WaitPage("● MOTORS RELEASED  " + LaserDevice.Port, "label \"POSITION UNKNOWN\"", "button [⌗  FRAME] (disabled)");
        _device.Ready();
        // Checked from the same earlier mark: after sleeping, Ready() also sends $X to unlock
        // between the reset and the origin command.
        _device.Expect(mark, "> $SLP", "> Ctrl-X  [soft reset / abort]", "> $X", "> G10 L20 P1 X0 Y0");
    }

    [Fact]
    public void LaserOffSwitchesTheLaserOff()
    {
        _device.Ready();
        Ui.Click("⚙");
        // A raw M3 S300 turns the laser on, so the following status check sees a non-zero spindle
        // value.
        Ui.Set("GRBL command M3 S300");
        Ui.Click("SEND");
        _device.WaitFor(s => s.Spindle == 300, "reported the laser on");

        Ui.Click("MOVE", "LASER OFF");

        // LASER OFF is judged by the controller's own status report, not by the commands sent.
        _device.WaitFor(s => s.Spindle == 0, "reported the laser off");
    }

    [Fact]
    public void EmergencyStopResetsAMovingControllerAndDropsTheOrigin()
    {
        _device.Ready();
        Ui.Click("MOVE");
        // A 100 mm step at feed 100 keeps the head jogging long enough for E-STOP to land
        // mid-move. The finally block restores the 10 mm step and feed 1000.
        Ui.Set("Step mm 100", "Feed 100");
        try
        {
            Ui.Click("X+");
            _device.WaitFor(s => s.IsJog, "jogging");
            int mark = _device.Mark();

            Ui.Click("E-STOP");

            // The soft reset during motion makes the controller answer ALARM:3, and the panel then
            // requires a new reference.
            _device.Expect(mark, "> Ctrl-X  [soft reset / abort]", "< ALARM:3");
            LaserDevice.WaitPage("● ALARM  " + LaserDevice.Port, "label \"E-STOP • REFERENCE REQUIRED\"", "button [⌗  FRAME] (disabled)");
        }
        finally { Ui.Set("Step mm 10", "Feed 1000"); }
        // Clears the alarm and re-references, so the second half starts from READY.
        _device.Ready();

        // The link drops as the reset goes out: the origin is dropped all the same and the user is told.
        Action<string> drop = command => { if (command.StartsWith("Ctrl-X")) LaserDevice.Connection.Disconnect(); };
        // This handler closes the link as soon as the reset command is reported sent. It is
        // removed in the finally block, so the Ready() that follows can reset normally.
        LaserDevice.Connection.CommandSent += drop;
        try { Assert.Contains("Emergency stop failed: GRBL is not connected.", Ui.ClickTranscript(new[] { "E-STOP" })); }
        finally { LaserDevice.Connection.CommandSent -= drop; }
        // Even though the reset could not be delivered, the origin is dropped and FRAME is
        // disabled.
        LaserDevice.WaitPage("label \"E-STOP FAILED • REFERENCE REQUIRED\"", "button [⌗  FRAME] (disabled)");
        // The link is closed at this point, so Ready() reconnects through the panel before setting
        // the origin.
        _device.Ready();
    }

    [Fact]
    public void FrameTracesTheJobBoundsWithTheLaserOffAndADeclinedSendLeavesNothingToMarkDone()
    {
        RhinoDoc doc = Ui.NewDocument();
        // The rectangle is 10,10 to 30,25: the corners the FRAME trace below visits.
        Guid curve = AddRectangle(doc, 10, 10, 20, 15, Rule("CUT"));
        _device.Ready();
        int mark = _device.Mark();

        // The send prompt is answered "n", so no job runs. FRAME then uses the job bounds prepared
        // for that declined send.
        Assert.Contains("Execute laser job?", Ui.ClickTranscript(new[] { "COLORS", "SEND" }, "n"));
        Ui.Click("FRAME");

        WaitJobInfo("COMPLETE • HOME");
        // FRAME sets units and absolute mode, makes sure the laser is off, visits the corners with
        // rapid moves, closes the loop, and returns to the origin.
        _device.Expect(mark, "> G21", "> G90", "> M5", "> S0", "> G0 X10 Y10", "> G0 X30 Y10", "> G0 X30 Y25", "> G0 X10 Y25", "> G0 X10 Y10", "> G0 X0 Y0");
        // No laser-on or feed move appears anywhere after the mark, so framing never burns.
        Assert.DoesNotContain(_device.Since(mark), e => e.StartsWith("> M4") || e.StartsWith("> M3") || e.StartsWith("> G1"));
        // Neither the declined send nor the frame marks the curve as cut.
        Assert.NotEqual("DONE", Status(doc, curve));
    }

    [Fact]
    public void SendRunsThePreflightedJobMarksItsCurvesDoneAndResetCutStateRestoresThem()
    {
        RhinoDoc doc = Ui.NewDocument();
        Guid curve = AddRectangle(doc, 10, 10, 20, 15, Rule("CUT"));
        _device.Ready();
        int mark = _device.Mark();

        string asked = Ui.ClickTranscript(new[] { "COLORS", "SEND" }, "y");

        Assert.Contains("PREFLIGHT CHECK", asked);
        // The preflight text contains no ✗, meaning no check failed for this rectangle.
        Assert.DoesNotContain("✗", asked);
        Eventually.True(() => Status(doc, curve) == "DONE", () => "the curve was not marked DONE");
        _device.Expect(mark, "> M4 S1000", "> G1 X30 Y10 F300", "> G0 X0 Y0");
        ObjectAttributes done = doc.Objects.FindId(curve).Attributes;
        // A cut curve turns grey, and its original colour is kept in ProcessRGB so that resetting
        // can restore it.
        Assert.Equal((Color.FromArgb(185, 185, 185).ToArgb(), "255,0,0"), (done.ObjectColor.ToArgb(), done.GetUserString("RhinoLaserGRBL.ProcessRGB")));
        WaitJobInfo("COMPLETE • HOME");
        // The progress bar reads 100/100 directly under the COMPLETE label.
        Assert.Contains("label \"COMPLETE • HOME\"\n  progress 100/100", Ui.Show()); // the progress line too

        Assert.Contains("Restore 1 completed curves to PENDING?", Ui.ClickTranscript(new[] { "COLORS", "RESET CUT STATE" }, "y"));

        ObjectAttributes reset = doc.Objects.FindId(curve).Attributes;
        // Resetting returns the status to PENDING and restores the red colour kept in ProcessRGB.
        Assert.Equal(("PENDING", Color.Red.ToArgb()), (reset.GetUserString("RhinoLaserGRBL.Status"), reset.ObjectColor.ToArgb()));
    }

    [Fact]
    public void PauseHoldsARunningJobResumeGoesOnAndStopReturnsHomeWithoutMarkingItDone()
    {
        RhinoDoc doc = Ui.NewDocument();
        // The 300 × 300 mm rectangle keeps the job running long enough to pause, resume and stop
        // it.
        Guid curve = AddRectangle(doc, 10, 10, 300, 300, Rule("CUT"));
        _device.Ready();
        Ui.ClickTranscript(new[] { "COLORS", "SEND" }, "y");
        // Waits until the head is past X 15 in Run state, so the pause lands during actual
        // cutting.
        _device.WaitFor(s => s.State == "Run" && s.WorkX > 15, "cutting");

        Ui.Click("PAUSE");
        _device.WaitFor(s => s.IsHold, "holding");
        LaserDevice.WaitPage("● PAUSED  " + LaserDevice.Port, "button [▶  RESUME]");
        Ui.Click("RESUME");
        _device.WaitFor(s => s.State == "Run", "running again");
        LaserDevice.WaitPage("button [Ⅱ  PAUSE]");
        int mark = _device.Mark();

        Assert.Contains("Cancel job, switch laser OFF and return to X0 Y0?", Ui.ClickTranscript(new[] { "STOP" }, "y"));

        // STOP aborts with a soft reset, accepts the resulting ALARM:3, unlocks with $X, turns the
        // laser off, and feeds home.
        _device.Expect(mark, "> Ctrl-X  [soft reset / abort]", "< ALARM:3", "> $X", "> M5", "> G1 X0 Y0 F3000");
        WaitJobInfo("CANCELLED • HOME");
        LaserDevice.WaitPage("● READY  LASER: " + LaserDevice.Port, "label \"X 0.0  Y 0.0\"", "button [■  STOP] (disabled)");
        // A cancelled job leaves the curve not DONE.
        Assert.NotEqual("DONE", Status(doc, curve));
    }

    [Fact]
    public void RunTestBurnsTheMaterialMatrixAndComesBackReady()
    {
        Ui.NewDocument();
        _device.Ready();
        Ui.Click("TEST");
        // With power from 20 to 20 % and speed from 1000 to 1000, the test matrix has exactly one
        // cell.
        Ui.Set("To 20", "SPEED mm/min 1000"); // power 20..20 %, speed 1000..1000: one cell
        try
        {
            LaserDevice.WaitPage("1 power × 1 speed = 1 tests");
            int mark = _device.Mark();

            Assert.Contains("Run laser calibration test?", Ui.ClickTranscript(new[] { "RUN TEST" }, "y"));

            WaitJobInfo("COMPLETE • HOME");
            // S200 is 20 % of the 1000 power scale the jobs use; an S100 line is also expected on
            // the wire.
            _device.Expect(mark, "> M4 S100", "> M4 S200", "> G1 X15 Y10 F1000", "> G0 X0 Y0");
            LaserDevice.WaitPage("● READY  LASER: " + LaserDevice.Port);
        }
        finally
        {
            Ui.Click("TEST");
            // Puts back the matrix range that later runs expect.
            Ui.Set("To 100", "SPEED mm/min 400");
        }
    }

    [Fact]
    public void ImageJobEngravesThePreviewedImageAndComesBackReady()
    {
        Ui.NewDocument();
        string png = Path.Combine(Path.GetTempPath(), $"device-image-{Guid.NewGuid():N}.png");
        using (var bitmap = new Bitmap(20, 10))
        {
            // Each column's grey rises with x, from 0 to 228, so the raster rows carry varying
            // power.
            for (int x = 0; x < 20; x++)
                for (int y = 0; y < 10; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(x * 12, x * 12, x * 12));
            bitmap.Save(png, ImageFormat.Png);
        }
        _device.Ready();
        try
        {
            Ui.ClickTranscript(new[] { "IMAGE", "IMPORT IMAGE" }, png);
            // A 10 mm width with 0.5 mm lines keeps the engraving short. UPDATE / SYNC PREVIEW
            // prepares the job before it is sent.
            Ui.Set("Width 10", "Line mm 0.5");
            Ui.Click("UPDATE / SYNC PREVIEW");
            int mark = _device.Mark();

            Assert.Contains("Execute raster engraving?", Ui.ClickTranscript(new[] { "SEND" }, "y"));

            WaitJobInfo("COMPLETE • HOME");
            // Only prefixes are checked, because the exact raster power values and coordinates
            // depend on the image processing.
            _device.Expect(mark, "> M4…", "> G1 X…", "> G0 X0 Y0");
            LaserDevice.WaitPage("● READY  LASER: " + LaserDevice.Port);
        }
        finally
        {
            Ui.Click("IMAGE");
            // Puts back the width and line spacing and removes the temporary PNG, even when the
            // job fails.
            Ui.Set("Width 80", "Line mm 0.1");
            File.Delete(png);
        }
    }
}
