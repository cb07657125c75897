/*
 * Builds the laser control panel and tracks job timing. The constructor creates every widget with
 * its range and default, then subscribes to the streamer, connection and controller detector
 * events. It assembles a header, seven tab pages and a shared action strip, queues auto-connect,
 * the first-run wizard and the license notice, and starts a status poll timer. The connection,
 * settings, licensing and detector come from the plugin instance rather than being owned here. The
 * job timing helpers record a start time and an analysis of the job, and from these progress text
 * shows elapsed and estimated remaining time.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.Geometry;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Toolpath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RhinoLaserGRBL.UI;

public sealed partial class LaserPanel : Panel
{
    /// <summary>
    /// Must run before JobTimingText can produce anything, because a null analysis or an unset
    /// start time makes that method return an empty string; passing a null job clears the analysis
    /// while still resetting the start time.
    /// </summary>
    private void BeginJobTiming(GCode.LaserJob? job)
    {
        _jobStartedAt = DateTime.Now;
        // The analysis uses the travel feed from the current settings. The shown code only checks
        // whether the result is null.
        _activeJobAnalysis = job is null ? null : GCode.JobAnalyzer.Analyze(
            job.Lines, Settings.TravelFeedMmMin);
    }

    /// <summary>
    /// Remaining time is a straight-line extrapolation from elapsed time. For example, 120 s
    /// elapsed at 25 % gives 120 × 75 / 25 = 360 s, which reads " • 2:00 elapsed • ~6:00 left".
    /// </summary>
    private string JobTimingText(int percent)
    {
        // The percent <= 0 test also keeps the division below from dividing by zero, and a start
        // time equal to default means BeginJobTiming has never run.
        if (_activeJobAnalysis is null || percent <= 0 || _jobStartedAt == default)
            return string.Empty;
        var elapsed = DateTime.Now - _jobStartedAt;
        // Math.Max clamps the result to zero when percent is above 100, where the extrapolation
        // would go negative.
        var remainingSeconds = Math.Max(0, elapsed.TotalSeconds*(100-percent)/percent);
        var remaining = TimeSpan.FromSeconds(remainingSeconds);
        // Spans of an hour or more gain an hour field, so 3725 s shows as 1:02:05.
        string Clock(TimeSpan t) => t.TotalHours >= 1 ? (int)t.TotalHours + t.ToString("\\:mm\\:ss") : t.ToString("m\\:ss");
        return $" • {Clock(elapsed)} elapsed • ~{Clock(remaining)} left";
    }

    /// <summary>
    /// Derived from the type rather than stored, so every instance and every caller get the same
    /// value.
    /// </summary>
    public static Guid PanelId => typeof(LaserPanel).GUID;

    public static void ShowPanel()
        => Rhino.UI.Panels.OpenPanel(typeof(LaserPanel), true);

    /// <summary>
    /// Each of these properties reads the plugin singleton on every access. The panel therefore
    /// shares one connection, one set of settings, one license manager and one detector with the
    /// rest of the plugin.
    /// </summary>
    private GrblConnection Connection => RhinoLaserGRBLPlugin.Instance.Connection;
    private LaserSettings Settings => RhinoLaserGRBLPlugin.Instance.LaserSettings;
    private LicenseManager Licensing => RhinoLaserGRBLPlugin.Instance.Licensing;
    private ControllerDetector ControllerDetector => RhinoLaserGRBLPlugin.Instance.ControllerDetector;

    /// <summary>
    /// Every field is created before the Build*Tab methods place it in a layout, and before any
    /// event is subscribed. This way a handler that runs finds its widgets already constructed.
    /// </summary>
    public LaserPanel()
    {
        _materialPresets = new MaterialPresetStore();
        _machineProfiles = new MachineProfileStore();
        _layerProcesses = new LayerProcessStore();
        _layerDrop = new DropDown { Width = 145 };
        _layerProcessDrop = new DropDown { Width = 145 };
        _materialPresetDrop = new DropDown{ Width = 145 };
        _machineProfileDrop = new DropDown{ Width = 145 };
        _materialPresetName = new TextBox{ Text = "New material", Width = 145 };
        _advancedJobInfo = new Label{ Text="No toolpath prepared.", Wrap=WrapMode.Word };
        _materialInfo = new Label{ Text="Material presets and layer bindings ready.", Wrap=WrapMode.Word };
        _machineInfo = new Label{ Text="Machine setup ready.", Wrap=WrapMode.Word };
        _diagnosticsInfo = new Label{ Text="Diagnostics ready.", Wrap=WrapMode.Word };
        _controllerDetails = new Label{ Text="Controller: detecting...", Wrap=WrapMode.Word };
        _licenseDetails = new Label{ Text="License: checking...", Wrap=WrapMode.Word };
        _licenseHeader = new Label{ Text="LICENSE: CHECKING...", Wrap=WrapMode.Word };
        _licenseMachineId = new TextBox{ ReadOnly=true, Width=300 };
        _optimizePath = new CheckBox{ Text="Optimize path order" };
        _homingEnabled = new CheckBox{ Text="Homing / limit switches" };
        _machine = new Label { Text = "CONNECTING..." };
        _controller = new Label { Text = "Controller: detecting...", Wrap = WrapMode.Word };
        _position = new Label { Text = "X 0.0   Y 0.0" };
        _jobInfo = new Label { Text = "Workspace 350 × 350 mm" };
        _progress = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 0,
            Height = 10,
            Width = 260
        };
        _progressState = new Label { Text = "READY • 0%" };
        _globalActions = new DynamicLayout { Spacing = new Size(4,4) };
        _headConduit = new MachineHeadConduit();
        _workspaceConduit = new WorkspaceDisplayConduit();
        _headOverlayVisible = true;
        _lastHeadStatusRequestUtc = DateTime.MinValue;
        _jobRules = new DynamicLayout { Spacing = new Size(2,2) };
        _colorEditor = new DynamicLayout { Spacing = new Size(4,4) };
        _processRule = new DropDown { Width = 130 };
        _processMode = new DropDown { Width = 130 };
        // Fill interval is limited to 0.03–5 with a default of 0.2, and fill angle to ±180° in
        // steps of 5. These ranges bound what the process editor can save.
        _fillInterval = new NumericStepper { MinValue=0.03, MaxValue=5, Value=0.2, DecimalPlaces=2, Increment=0.05, Width=72 };
        _fillAngle = new NumericStepper { MinValue=-180, MaxValue=180, Value=0, DecimalPlaces=0, Increment=5, Width=72 };
        _crossHatch = new CheckBox { Text="Cross hatch (+90°)" };
        _fillFirst = new CheckBox { Text="Fill first, then outline", Checked=true };
        // Kerf width is 0–5 mm with three decimals, and lead-in and lead-out are each 0–50 mm. All
        // start at 0, so by default no compensation or lead is applied.
        _kerfMode=new DropDown{Width=130};_kerfMm=new NumericStepper{MinValue=0,MaxValue=5,Value=0,DecimalPlaces=3,Increment=.05,Width=72};_leadInMm=new NumericStepper{MinValue=0,MaxValue=50,Value=0,DecimalPlaces=2,Increment=.5,Width=72};_leadOutMm=new NumericStepper{MinValue=0,MaxValue=50,Value=0,DecimalPlaces=2,Increment=.5,Width=72};
        _moveState = new Label { Text = "READY for manual movement." };
        _console = new TextArea { ReadOnly = true, Height = 130 };
        _streamDiagnostics = new Label { Text = "STREAM • idle", Wrap = WrapMode.Word };
        _portDrop = new DropDown { Width = 90 };
        _autoConnect = new CheckBox { Text = "Auto-connect" };
        _testInfo = new Label { Text = "Material test ready." };
        _tabs = new TabControl();
        _materialName = new TextBox{ Text="Material", Width=110 };
        _testSquare=new NumericStepper{MinValue=2,MaxValue=30,Value=5,DecimalPlaces=1,Increment=1,Width=72};
        _testGap=new NumericStepper{MinValue=0,MaxValue=20,Value=2,DecimalPlaces=1,Increment=1,Width=72};
        _powerFrom=new NumericStepper{MinValue=0,MaxValue=100,Value=20,Increment=5,Width=72};
        _powerTo=new NumericStepper{MinValue=0,MaxValue=100,Value=100,Increment=5,Width=72};
        _powerStep=new NumericStepper{MinValue=1,MaxValue=100,Value=10,Increment=5,Width=72};
        _speedFrom=new NumericStepper{MinValue=1,MaxValue=12000,Value=400,Increment=100,Width=72};
        _speedTo=new NumericStepper{MinValue=1,MaxValue=12000,Value=1000,Increment=100,Width=72};
        _speedStep=new NumericStepper{MinValue=1,MaxValue=5000,Value=100,Increment=10,Width=72};
        _testPasses=new NumericStepper{MinValue=1,MaxValue=10,Value=1,Width=72};
        _labelPower=new NumericStepper{MinValue=1,MaxValue=100,Value=10,Width=72};
        _labelSpeed=new NumericStepper{MinValue=100,MaxValue=12000,Value=2500,Increment=100,Width=72};
        _imagePath=new TextBox{ReadOnly=true,Width=180};
        // The X and Y limits come from the LaserBed default safe size, not from the bed size in
        // the current settings.
        _imageX=new NumericStepper{MinValue=0,MaxValue=LaserBed.DefaultSafeWidth,Value=10,DecimalPlaces=1,Increment=1,Width=72};
        _imageY=new NumericStepper{MinValue=0,MaxValue=LaserBed.DefaultSafeHeight,Value=10,DecimalPlaces=1,Increment=1,Width=72};
        _imageWidth=new NumericStepper{MinValue=5,MaxValue=340,Value=80,DecimalPlaces=1,Increment=5,Width=72};
        _imageLine=new NumericStepper{MinValue=.05,MaxValue=1,Value=.1,DecimalPlaces=2,Increment=.05,Width=72};
        _imageFeed=new NumericStepper{MinValue=100,MaxValue=12000,Value=2500,DecimalPlaces=0,Increment=100,Width=72};
        _imageMinPower=new NumericStepper{MinValue=0,MaxValue=100,Value=0,DecimalPlaces=0,Increment=1,Width=72};
        _imageMaxPower=new NumericStepper{MinValue=0,MaxValue=100,Value=35,DecimalPlaces=0,Increment=1,Width=72};
        _imageInvert=new CheckBox{Text="Invert grayscale"};
        // The legacy dither option is kept but hidden.
        _imageDither=new CheckBox{Text="Legacy dither",Visible=false};
        _imageMode=new DropDown{Width=150};
        _imageBrightness=new NumericStepper{MinValue=-100,MaxValue=100,Value=0,DecimalPlaces=0,Increment=5,Width=72};
        _imageContrast=new NumericStepper{MinValue=-100,MaxValue=100,Value=0,DecimalPlaces=0,Increment=5,Width=72};
        _imageGamma=new NumericStepper{MinValue=.2,MaxValue=3,Value=1,DecimalPlaces=2,Increment=.1,Width=72};
        _imageLevels=new NumericStepper{MinValue=2,MaxValue=64,Value=16,DecimalPlaces=0,Increment=2,Width=72};
        _imageScanAngle=new NumericStepper{MinValue=0,MaxValue=179.9,Value=0,DecimalPlaces=1,Increment=5,Width=72};
        _imageSkipBlankLines=new CheckBox{Text="Skip blank scan lines",Checked=true};
        _imageEstimate=new Label{Text="No raster prepared.",Wrap=WrapMode.Word};
        // An empty Guid and an empty path mean that no image preview exists yet.
        _imagePreviewId=Guid.Empty;_imagePreviewTempPath="";
        _imageInfo=new Label{Text="No image loaded."};
        _pendingDoneIds=new List<Guid>();
        Padding = 8;
        // The streamer wraps the same shared connection that the status and line events below come
        // from; its Completed event is handled by OnAccepted.
        _streamer = new GrblStreamer(Connection);
        _streamer.Telemetry += OnTelemetry;
        _streamer.Completed += OnAccepted;
        _streamer.Failed += OnFailed;
        Connection.StatusReceived += OnStatus;
        Connection.LineReceived += OnLine;
        // The subscription comes before the current identity is checked, so a change that arrives
        // right after the check still reaches the handler.
        ControllerDetector.IdentityChanged += OnControllerIdentityChanged;
        // A controller identified before the panel opened (GRBLConnect) is taken over at once.
        if (ControllerDetector.Identity is { IsRecognized: true } knownIdentity)
            OnControllerIdentityChanged(knownIdentity);

        var header = new DynamicLayout { Spacing = new Size(4,4) };
        header.AddRow(new Label {
            Text="RHINO LASER",
            Font = new Font(SystemFont.Bold, 11)
        });

        header.AddRow(_machine, null, _position);
        header.AddRow(_controller);
        header.AddRow(_licenseHeader);

        // Pages are added in a fixed order, giving indexes 0 to 6: COLORS, MOVE, TEST, IMAGE,
        // TOOLS, settings, JOB.
        _tabs.Pages.Add(new TabPage { Text = "COLORS", Content = BuildColorsTab() });
        _tabs.Pages.Add(new TabPage { Text = "MOVE", Content = BuildMoveTab() });
        _tabs.Pages.Add(new TabPage { Text = "TEST", Content = BuildTestTab() });
        _tabs.Pages.Add(new TabPage { Text = "IMAGE", Content = BuildImageTab() });
        _tabs.Pages.Add(new TabPage { Text = "TOOLS", Content = BuildAdvancedTab() });
        _tabs.Pages.Add(new TabPage { Text = UiSymbols.Settings, Content = BuildSettingsTab() });
        // The job page comes last so that TOOLS keeps index 4, which UpdateGlobalActionVisibility uses.
        _tabs.Pages.Add(new TabPage { Text = "JOB", Content = BuildJobTab() });

        _frameButton = BigIconButton(UiSymbols.Frame, "FRAME",
            "Trace the outside boundary of the current job without firing the laser.",
            SmartFrame);
        _startButton = BigIconButton(UiSymbols.Play, "SEND",
            "Run preflight and send the prepared laser job to the controller.",
            SmartStart);
        _pauseButton = BigIconButton(UiSymbols.Pause, "PAUSE",
            "Pause the active GRBL stream. The same button becomes RESUME while paused.",
            PauseResumeJob);
        _cancelButton = BigIconButton(UiSymbols.Stop, "STOP",
            "Cancel the current job, force laser output off and recover safely.",
            CancelJob);
        // All four action buttons start disabled.
        _frameButton.Enabled = false;
        _startButton.Enabled = false;
        _pauseButton.Enabled = false;
        _cancelButton.Enabled = false;
        _globalActions.AddRow(_frameButton, _startButton);
        _globalActions.AddRow(_pauseButton, _cancelButton);

        var statusPanel = new DynamicLayout { Spacing = new Size(3,3) };
        statusPanel.AddRow(_progressState);
        statusPanel.AddRow(_progress);
        _globalActions.AddRow(statusPanel);
        _globalActions.AddRow(null);

        // Each tab change re-evaluates the strip, so the strip hides whenever TOOLS is selected.
        _tabs.SelectedIndexChanged += (_,_) => UpdateGlobalActionVisibility();

        var layout = new DynamicLayout {
            Padding = 2,
            Spacing = new Size(6,6)
        };
        layout.AddRow(header);
        layout.AddRow(_tabs);
        layout.AddRow(_globalActions);
        Content = layout;
        // Called once here so the initial visibility matches the first selected tab, since
        // SelectedIndexChanged has not fired yet.
        UpdateGlobalActionVisibility();

        // The overlays are switched on after the layout exists, and before the workspace is
        // refreshed from settings.
        _headConduit.Enabled = true;
        _workspaceConduit.Enabled = true;
        // The document bed is not re-created because the panel is still being constructed.
        RefreshWorkspaceFromSettings(recreateDocumentBed: false);
        RefreshRules();
        // AsyncInvoke defers each call until after the constructor returns, so auto-connect, the
        // first-run wizard and the license notice run against a fully built panel, in the order
        // they are queued.
        Application.Instance.AsyncInvoke(AutoConnect);
        if (!Settings.FirstRunCompleted)
            Application.Instance.AsyncInvoke(() => ShowFirstRunWizard(null, EventArgs.Empty));
        Application.Instance.AsyncInvoke(ShowLicenseNoticeIfNeeded);
        // The System.Threading timer first fires after 500 ms and then every 300 ms. It calls
        // PollGrblStatus on a thread-pool thread, not on the UI thread.
        _statusPollTimer = new Timer(PollGrblStatus, null, 500, 300);
    }

    /// <summary>
    /// Index 4 is the TOOLS page. Adding or moving a page before it would change which page hides
    /// the strip.
    /// </summary>
    private void UpdateGlobalActionVisibility()
    {
        _globalActions.Visible = _tabs.SelectedIndex != 4;
    }

    /// <summary>
    /// The heading text is formatted once, when the tab is built. A later change to the bed size in
    /// the settings does not update this header.
    /// </summary>
    private Control BuildJobTab()
    {
        var layout = new DynamicLayout { Padding = 6, Spacing = new Size(5,5) };
        layout.AddRow(SectionHeader($"LASER WORKSPACE  •  {Settings.BedWidthMm:0.#} × {Settings.BedHeightMm:0.#} mm",
            "FRAME and SEND automatically read configured colored curves completely inside the configured workspace.", 9));
        layout.AddRow(_jobInfo);
        layout.AddRow(_jobRules);
        return layout;
    }

    /// <summary>
    /// The mode and kerf items are added in a fixed order, so their indexes are 0 LINE / CUT, 1
    /// FILL, 2 FILL + OUTLINE and 0 CENTER, 1 INSIDE, 2 OUTSIDE.
    /// </summary>
    private Control BuildColorsTab()
    {
        var layout = new DynamicLayout { Padding = 4, Spacing = new Size(3,3) };
        layout.AddRow(SectionHeader("PROCESS / COLOR",
            "Select Rhino curves, then click the color/process control to assign a process. Completed jobs turn gray and are skipped by SEND/FRAME.", 9));
        layout.AddRow(_colorEditor);
        layout.AddRow(SectionHeader("VECTOR PROCESS DETAILS", "FILL works on closed curves. Kerf compensation applies to closed LINE/CUT paths; Kerf mm is the full beam/tool width. Lead-in/out are optional.", 8));
        _processMode.Items.Add("LINE / CUT");
        _processMode.Items.Add("FILL");
        _processMode.Items.Add("FILL + OUTLINE");
        layout.AddRow(CompactField("Process", _processRule, 74));
        layout.AddRow(CompactField("Mode", _processMode, 74));
        layout.AddRow(CompactField("Fill interval", _fillInterval, 74));
        layout.AddRow(CompactField("Angle °", _fillAngle, 74));
        layout.AddRow(_crossHatch);
        layout.AddRow(_fillFirst);
        _kerfMode.Items.Add("CENTER"); _kerfMode.Items.Add("INSIDE"); _kerfMode.Items.Add("OUTSIDE");
        layout.AddRow(CompactField("Kerf",_kerfMode, 74));
        layout.AddRow(CompactField("Kerf mm",_kerfMm, 74));
        layout.AddRow(CompactField("Lead-in",_leadInMm, 74));
        layout.AddRow(CompactField("Lead-out",_leadOutMm, 74));
        // Choosing a rule loads its values into the fields, while a change to any other field
        // writes the current values back through SaveProcessEditor.
        _processRule.SelectedIndexChanged += (_, _) => LoadProcessEditor();
        _processMode.SelectedIndexChanged += (_, _) => SaveProcessEditor();
        _fillInterval.ValueChanged += (_, _) => SaveProcessEditor();
        _fillAngle.ValueChanged += (_, _) => SaveProcessEditor();
        _crossHatch.CheckedChanged += (_, _) => SaveProcessEditor();
        _fillFirst.CheckedChanged += (_, _) => SaveProcessEditor();
        _kerfMode.SelectedIndexChanged+=(_,_)=>SaveProcessEditor();
        _kerfMm.ValueChanged+=(_,_)=>SaveProcessEditor();_leadInMm.ValueChanged+=(_,_)=>SaveProcessEditor();_leadOutMm.ValueChanged+=(_,_)=>SaveProcessEditor();
        layout.AddRow(Button("RESET CUT STATE", ResetCutState));
        return layout;
    }
}
