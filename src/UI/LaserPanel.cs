/*
 * Builds the panel's advanced tools area as five tabbed pages (job, material, machine, license,
 * about) and wires the handlers behind their buttons. BuildAdvancedTab first fills the material,
 * machine-profile and layer drop-downs and the license labels, then attaches change handlers, so
 * later edits are written straight to Settings. License actions go through the Licensing object
 * and finish by calling RefreshLicenseUi, which rebuilds the header, detail text and machine ID
 * from Licensing.Status. A layer binding maps a layer name to an index into Settings.ColorRules,
 * so the process drop-down must list those rules in the same order. The fields at the end hold the
 * controls and session state that the panel's methods share.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Toolpath;

namespace RhinoLaserGRBL.UI
{
    [System.Runtime.InteropServices.Guid("7D1A9428-DB16-4A9B-A72B-5EAC3A42A901")]
    public sealed partial class LaserPanel : Panel
    {
        /// <summary>
        /// Fills every drop-down and label the pages show, hooks up the setting handlers, and
        /// returns the tab control. Data is loaded before the page builders run, so each page adds
        /// controls that already hold current values.
        /// </summary>
        private Control BuildAdvancedTab()
        {
            RefreshMaterialPresetDrop();
            // The profile selection handler is attached only after this refresh, so filling the
            // list does not fire the prompt that asks whether to load a profile.
            RefreshMachineProfileDrop(-1);
            _machineProfileDrop.SelectedIndexChanged += MachineProfileSelectionChanged;
            RefreshLayerBindings();
            RefreshLicenseUi();
            _optimizePath.Checked = Settings.OptimizePath;
            // Checked is a nullable bool, so comparing it with true treats an indeterminate (null)
            // state as false. Each toggle writes to disk at once through Settings.Save.
            _optimizePath.CheckedChanged += (s, e) => { Settings.OptimizePath = _optimizePath.Checked == true; Settings.Save(); };
            _homingEnabled.Checked = Settings.HomingEnabled;
            // The handler does nothing when the box already matches the stored setting, so setting
            // Checked from code to the current value does not invalidate the reference or rewrite
            // settings.
            _homingEnabled.CheckedChanged += delegate
            {
                bool value = _homingEnabled.Checked == true;
                if (value != Settings.HomingEnabled)
                {
                    Settings.HomingEnabled = value;
                    Settings.Save();
                    // Changing between homing and manual-origin modes means the current machine
                    // reference no longer applies, so it is invalidated before any further motion.
                    InvalidateReference("Origin mode changed");
                    _machineInfo.Text = value
                        ? "Homing profile enabled. Reconnect or use HOME MACHINE before motion."
                        : "Manual-origin profile enabled. Position the head and SET ORIGIN & READY.";
                }
            };

            // Tab order fixes what the user sees. The ABOUT tab holds the diagnostics page.
            return new TabControl
            {
                Pages =
                {
                    new TabPage { Text = "JOB", Content = BuildToolsJobPage() },
                    new TabPage { Text = "MATERIAL", Content = BuildToolsMaterialPage() },
                    new TabPage { Text = "MACHINE", Content = BuildToolsMachinePage() },
                    new TabPage { Text = "LICENSE", Content = BuildToolsLicensePage() },
                    new TabPage { Text = "ABOUT", Content = BuildToolsDiagnosticsPage() }
                }
            };
        }



        /// <summary>
        /// Lays out the job actions. Each button hands its click straight to a job handler such as
        /// AnalyzeCurrentJob or ExportCurrentGCode.
        /// </summary>
        private Control BuildToolsJobPage()
        {
            var layout = NewToolsLayout();
            layout.AddRow(SectionHeader("TOOLPATH / JOB", "Analyze, preview, inspect or export the current job toolpath.", 9));
            layout.AddRow(_advancedJobInfo);
            layout.AddRow(_optimizePath);
            layout.AddRow(IconButton(UiSymbols.Analyze, "ANALYZE JOB", "Analyze the current document job and show toolpath statistics.", AnalyzeCurrentJob));
            layout.AddRow(CompactButtonPair("PREVIEW TOOLPATH", PreviewCurrentJob, "CLEAR PREVIEW", ClearToolpathPreview));
            layout.AddRow(IconButton(UiSymbols.Code, "VIEW G-CODE", "Open the generated G-code in the system text editor.", ViewCurrentGCode));
            layout.AddRow(IconButton(UiSymbols.Export, "EXPORT .GCODE", "Export the current generated G-code to a file.", ExportCurrentGCode));
            // In an Eto DynamicLayout a null row is an expanding spacer. It takes the leftover
            // height so the rows above stay packed at the top. Every tools page ends this way.
            layout.AddRow(null);
            return WrapToolsPage(layout);
        }

        /// <summary>
        /// Holds both material presets and layer bindings. The actions on this page report their
        /// results through the shared _materialInfo label.
        /// </summary>
        private Control BuildToolsMaterialPage()
        {
            var layout = NewToolsLayout();
            layout.AddRow(SectionHeader("MATERIAL PRESETS", "Presets store speed, power, passes and fill interval. They are references and remain editable.", 9));
            layout.AddRow(_materialInfo);
            layout.AddRow(_materialPresetDrop);
            layout.AddRow(_materialPresetName);
            layout.AddRow(CompactButtonPair("APPLY TO PROCESS", ApplyMaterialPreset, "SAVE CURRENT", SaveMaterialPreset));
            layout.AddRow(SectionHeader("LAYER JOB SETTINGS", "A layer binding overrides layer/object color for laser processing. Useful for CUT, ENGRAVE, TEXT and FILL layers.", 9));
            layout.AddRow(_layerDrop);
            layout.AddRow(_layerProcessDrop);
            layout.AddRow(CompactButtonPair("BIND LAYER", BindLayerProcess, "CLEAR BINDING", ClearLayerProcess));
            layout.AddRow(null);
            return WrapToolsPage(layout);
        }

        /// <summary>
        /// The homing checkbox sits above the profile selector because both set how the machine's
        /// origin is established.
        /// </summary>
        private Control BuildToolsMachinePage()
        {
            var layout = NewToolsLayout();
            layout.AddRow(SectionHeader("CONTROLLER / COMPATIBILITY", "Auto-detect uses the startup banner, realtime status and read-only $I build info. It never rewrites $20/$21/$22/$30/$32.", 9));
            layout.AddRow(_machineInfo);
            layout.AddRow(_controllerDetails);
            layout.AddRow(IconButton(UiSymbols.Connection, "PROBE CONTROLLER", "Request read-only controller identification and capability information.", ProbeControllerNow));

            layout.AddRow(SectionHeader("MACHINE PROFILES", "Choose a saved profile from the selector. When you select a different profile, RhinoLaserGRBL asks whether you want to load it. SAVE CURRENT updates the selected profile with the current machine settings. Use FIRST-RUN WIZARD to create a new profile.", 9));
            layout.AddRow(_homingEnabled);
            layout.AddRow(new Label { Text = "Saved profile", Wrap = WrapMode.Word });
            layout.AddRow(_machineProfileDrop);
            layout.AddRow(CompactButtonPair("SAVE CURRENT", UpdateMachineProfile, "DELETE", DeleteMachineProfile));
            layout.AddRow(IconButton(UiSymbols.Settings, "FIRST-RUN WIZARD / NEW PROFILE", "Create a new machine profile or run initial machine setup without changing GRBL settings automatically.", ShowFirstRunWizard));
            layout.AddRow(null);
            return WrapToolsPage(layout);
        }

        /// <summary>
        /// The machine ID box is a TextBox rather than a Label so the user can select and copy the
        /// ID.
        /// </summary>
        private Control BuildToolsLicensePage()
        {
            var layout = NewToolsLayout();
            layout.AddRow(SectionHeader("LICENSE", "FREE TRIAL: 15 days, full features. INDIVIDUAL: up to 2 computers. STUDIO: up to 5 computers. BUSINESS: 10+ computers by agreement. Commercial licenses are perpetual by default; update entitlement is tracked separately.", 9));
            layout.AddRow(_licenseDetails);
            layout.AddRow(new Label { Text = "Machine ID", Wrap = WrapMode.Word });
            layout.AddRow(_licenseMachineId);
            layout.AddRow(CompactButtonPair("IMPORT LICENSE", ImportSignedLicense, "OPEN LICENSE FOLDER", OpenLicenseFolder));
            layout.AddRow(IconButton(UiSymbols.Cart, "BUY / REQUEST LICENSE", "Open the RhinoLaserGRBL licensing page at laser-licensing.example/rhinolasergrbl.", OpenLicenseWebsite));
            layout.AddRow(IconButton(UiSymbols.Mail, "SUPPORT: support@laser-licensing.example", "Open your default email application to contact RhinoLaserGRBL support.", OpenLicenseSupportEmail));
            layout.AddRow(IconButton(UiSymbols.Trash, "REMOVE LOCAL LICENSE", "Remove the signed local license file from this computer.", RemoveLocalLicense));
            layout.AddRow(null);
            return WrapToolsPage(layout);
        }

        private Control BuildToolsDiagnosticsPage()
        {
            var layout = NewToolsLayout();
            layout.AddRow(SectionHeader("DIAGNOSTICS / ABOUT", "Run local checks, export a privacy-conscious support report, and view compatibility information.", 9));
            layout.AddRow(_diagnosticsInfo);
            layout.AddRow(IconButton(UiSymbols.Check, "RUN SELF-CHECK", "Run local configuration, licensing and diagnostics checks.", RunSelfCheck));
            layout.AddRow(IconButton(UiSymbols.Export, "EXPORT SUPPORT REPORT", "Create a support report without exporting your Rhino geometry or job G-code.", ExportSupportReport));
            layout.AddRow(new Label { Text = ProductInfo.Name + " " + ProductInfo.DisplayVersion });
            layout.AddRow(SectionHeader("COMPATIBILITY", "Rhino 8 Windows. Laser-only workflow. Controller auto-detect supports GRBL 1.1 and conservative GRBL-compatible operation, with architecture prepared for grblHAL and FluidNC.", 8));
            layout.AddRow(new Label { Text = ProductInfo.Workflow });
            layout.AddRow(null);
            return WrapToolsPage(layout);
        }

        /// <summary>
        /// A shared starting layout for all tools pages. The fixed 360 width limits the layout to
        /// the panel's narrow column, so word-wrapped labels break lines instead of widening the
        /// page.
        /// </summary>
        private DynamicLayout NewToolsLayout()
        {
            var layout = new DynamicLayout { Padding = new Padding(5), Spacing = new Size(4, 4) };
            layout.Width = 360;
            return layout;
        }

        /// <summary>
        /// Content width follows the scroll area while its height is left to grow with the rows, so
        /// long pages scroll vertically and never horizontally.
        /// </summary>
        private Control WrapToolsPage(Control content)
            => new Scrollable { Content = content, ExpandContentWidth = true, ExpandContentHeight = false, Border = BorderType.None };

        /// <summary>
        /// Reloads the license state and builds the text the license page shows. Each fact becomes
        /// one line, and the lines are joined with newlines into _licenseDetails. Any exception is
        /// turned into a "check failed" header. The machine ID box then keeps its previous text.
        /// </summary>
        private void RefreshLicenseUi()
        {
            try
            {
                Licensing.Refresh();
                LicenseStatus s = Licensing.Status;
                var lines = new List<string> { s.Summary };
                // The trial end date is shown only in the Trial state, and only when the status
                // actually carries one. Dates are converted to local time and printed as
                // year-month-day.
                if (s.State == LicenseState.Trial && s.TrialEndsUtc.HasValue) lines.Add("Trial ends: " + s.TrialEndsUtc.Value.ToLocalTime().ToString("yyyy-MM-dd"));
                if (s.State == LicenseState.Active)
                {
                    if (s.ExpiresUtc.HasValue) lines.Add("License expires: " + s.ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") + " (" + s.LicenseDaysRemaining + " day(s))");
                    else lines.Add("Software use: PERPETUAL");
                    if (s.MaintenanceUntilUtc.HasValue)
                    {
                        // Compares in UTC before converting to local time, so the ended or
                        // included result does not depend on the time zone. The days-remaining
                        // count is added only while updates are still included.
                        bool ended = DateTime.UtcNow > s.MaintenanceUntilUtc.Value;
                        lines.Add("Updates " + (ended ? "ended" : "included through") + ": " + s.MaintenanceUntilUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") + (ended ? string.Empty : " (" + s.MaintenanceDaysRemaining + " day(s))"));
                    }
                    // A zero or negative activation count is treated as unknown and left out.
                    if (s.MaxActivations > 0) lines.Add("Plan seats / activations: " + s.MaxActivations);
                    if (!string.IsNullOrWhiteSpace(s.LicenseId)) lines.Add("License ID: " + s.LicenseId);
                }
                _licenseDetails.Text = string.Join("\n", lines);
                // Chooses the header by state. For example, a trial with TrialDaysRemaining 7
                // gives "TRIAL: 7 DAYS LEFT", and an active license with a blank Edition gives
                // "LICENSE: ACTIVE". Any state not tested here falls through to "CHECK REQUIRED".
                _licenseHeader.Text = s.State == LicenseState.Trial ? "TRIAL: " + s.TrialDaysRemaining + " DAYS LEFT" :
                    s.State == LicenseState.Active ? "LICENSE: " + (string.IsNullOrWhiteSpace(s.Edition) ? "ACTIVE" : s.Edition + " ACTIVE") :
                    s.State == LicenseState.Expired ? "LICENSE: EXPIRED" : s.State == LicenseState.UpdateRequired ? "LICENSE: UPDATE REQUIRED" : "LICENSE: CHECK REQUIRED";
                // A null machine ID becomes empty text, so the box never keeps a stale ID after a
                // successful refresh.
                _licenseMachineId.Text = s.MachineId ?? string.Empty;
            }
            catch (Exception ex)
            {
                _licenseDetails.Text = "License check failed: " + ex.Message;
                _licenseHeader.Text = "LICENSE: CHECK FAILED";
            }
        }

        /// <summary>
        /// Static, so the flag is shared by every panel instance for the life of the process. The
        /// notice is shown at most once per session, even if the panel is rebuilt.
        /// </summary>
        private static bool _licenseNoticeShownThisSession;

        /// <summary>
        /// Shows a message box only when LicenseNoticeBuilder says the current status warrants one.
        /// Failures are logged rather than shown, so a license problem never blocks the panel from
        /// opening.
        /// </summary>
        private void ShowLicenseNoticeIfNeeded()
        {
            if (_licenseNoticeShownThisSession) return;
            // The flag is set before the check runs, so even a failed or silent attempt uses up
            // this session's one notice.
            _licenseNoticeShownThisSession = true;
            try
            {
                Licensing.Refresh();
                RefreshLicenseUi();
                LicenseNotice notice = LicenseNoticeBuilder.Build(Licensing.Status);
                if (!notice.ShouldShow) return;

                // Maps Critical to an error box and Warning to a warning box. Any other severity
                // gets an information box.
                MessageBoxType type = notice.Severity == LicenseNoticeSeverity.Critical
                    ? MessageBoxType.Error
                    : notice.Severity == LicenseNoticeSeverity.Warning
                        ? MessageBoxType.Warning
                        : MessageBoxType.Information;

                MessageBox.Show(notice.Message + "\n\nOpen TOOLS → LICENSE for license details.", notice.Title, MessageBoxButtons.OK, type);
            }
            catch (Exception ex)
            {
                AppLog.Warn("License notice failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Imports a license file chosen by the user, then refreshes the license page and shows the
        /// new status summary. A cancelled dialog or blank path returns without changes. Import
        /// errors are shown with the exception message.
        /// </summary>
        private void ImportSignedLicense(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Import RhinoLaserGRBL License" };
            dlg.Filters.Add(new FileFilter("RhinoLaserGRBL license", ".rlglicense"));
            dlg.Filters.Add(new FileFilter("All files", ".*"));
            if (dlg.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(dlg.FileName)) return;
            try
            {
                LicenseStatus status = Licensing.ImportLicense(dlg.FileName);
                RefreshLicenseUi();
                MessageBox.Show("License activated on this computer.\n\n" + status.Summary, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Information);
            }
            catch (Exception ex) { MessageBox.Show("License import failed.\n\n" + ex.Message, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Error); }
        }

        private void RemoveLocalLicense(object sender, EventArgs e)
        {
            // Asks for confirmation first. Anything other than Yes leaves the license file in
            // place.
            if (MessageBox.Show("Remove the local signed license from this computer?\n\nThis does not release a future server activation slot; online deactivation will be added with the licensing service.", "LICENSE", MessageBoxButtons.YesNo, MessageBoxType.Warning) != DialogResult.Yes) return;
            // The license page is refreshed only when removal succeeds. On failure the old details
            // stay visible alongside the error box.
            try { Licensing.RemoveLocalLicense(); RefreshLicenseUi(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Error); }
        }

        /// <summary>
        /// Opens the folder that holds the license file in Windows Explorer.
        /// </summary>
        private void OpenLicenseFolder(object sender, EventArgs e)
        {
            try
            {
                string folder = System.IO.Path.GetDirectoryName(Licensing.LicenseFilePath);
                // Creates the folder first so Explorer opens a real directory even before any
                // license has been imported. CreateDirectory does nothing if the folder exists.
                System.IO.Directory.CreateDirectory(folder);
                // The path is wrapped in quotes so Explorer receives a folder with spaces as a
                // single argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Information); }
        }

        /// <summary>
        /// Opens the licensing web page. Any launch error is reported in an information box rather
        /// than thrown.
        /// </summary>
        private void OpenLicenseWebsite(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute lets the Windows shell hand the URL to the default browser.
                // Without it, Process.Start would try to run the URL as an executable file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://laser-licensing.example/rhinolasergrbl",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Information);
            }
        }

        /// <summary>
        /// Launches the default mail application through a mailto URI with a pre-filled subject. As
        /// with the website, the shell resolves the handler.
        /// </summary>
        private void OpenLicenseSupportEmail(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "mailto:support@laser-licensing.example?subject=RhinoLaserGRBL%20Support",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LICENSE", MessageBoxButtons.OK, MessageBoxType.Information);
            }
        }

        /// <summary>
        /// Rebuilds both binding drop-downs from scratch so they reflect the current document and
        /// rule list.
        /// </summary>
        private void RefreshLayerBindings()
        {
            _layerDrop.Items.Clear();
            _layerProcessDrop.Items.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With no active document the layer list stays empty, and BindLayerProcess then
            // returns early.
            if (doc != null)
                for (int i = 0; i < doc.Layers.Count; i++)
                    if (!string.IsNullOrWhiteSpace(doc.Layers[i].Name))
                        _layerDrop.Items.Add(doc.Layers[i].Name);
            // One entry per rule, in rule order, with a placeholder for null names. No rule is
            // skipped, so the drop-down index stays equal to the index in Settings.ColorRules.
            foreach (ColorProcessRule rule in Settings.ColorRules)
                _layerProcessDrop.Items.Add(rule.Name ?? "Process");
            // The first entry of each list is preselected, so the bind buttons work without an
            // explicit choice.
            if (_layerDrop.Items.Count > 0)
                _layerDrop.SelectedIndex = 0;
            if (_layerProcessDrop.Items.Count > 0)
                _layerProcessDrop.SelectedIndex = 0;
        }

        /// <summary>
        /// Stores the selected rule's index under the layer name. If either list has no selection,
        /// nothing is stored.
        /// </summary>
        private void BindLayerProcess(object sender, EventArgs e)
        {
            if (_layerDrop.SelectedIndex < 0 || _layerProcessDrop.SelectedIndex < 0) return;
            string layerName = _layerDrop.Items[_layerDrop.SelectedIndex].Text;
            _layerProcesses.Set(layerName, _layerProcessDrop.SelectedIndex);
            // Reads the rule name with the same index that was stored. This relies on the index
            // alignment kept by RefreshLayerBindings, and the rule list must not change between
            // refresh and bind.
            _materialInfo.Text = "Layer '" + layerName + "' bound to " + Settings.ColorRules[_layerProcessDrop.SelectedIndex].Name + ".";
        }

        /// <summary>
        /// Removes any binding for the selected layer. Only a layer selection is required, and the
        /// message is shown whether or not a binding existed.
        /// </summary>
        private void ClearLayerProcess(object sender, EventArgs e)
        {
            if (_layerDrop.SelectedIndex < 0) return;
            string layerName = _layerDrop.Items[_layerDrop.SelectedIndex].Text;
            _layerProcesses.Remove(layerName);
            _materialInfo.Text = "Layer binding cleared: " + layerName;
        }

        /// <summary>
        /// Stores behind the material preset, machine profile and layer binding features. The layer
        /// store is keyed by layer name.
        /// </summary>
        private readonly MaterialPresetStore _materialPresets;
        private readonly MachineProfileStore _machineProfiles;
        private readonly LayerProcessStore _layerProcesses;
        private readonly DropDown _layerDrop;
        private readonly DropDown _layerProcessDrop;
        private readonly DropDown _materialPresetDrop;
        private readonly DropDown _machineProfileDrop;
        private readonly TextBox _materialPresetName;
        /// <summary>
        /// A flag that can skip the profile-load prompt. It is not read by any of the handlers
        /// shown.
        /// </summary>
        private bool _suppressMachineProfileSelectionPrompt;
        private readonly Label _advancedJobInfo;
        /// <summary>
        /// Shared status line for the material page. Both preset actions and layer binding actions
        /// write their results here.
        /// </summary>
        private readonly Label _materialInfo;
        /// <summary>
        /// Machine page status line. The homing handler writes the mode-change instruction here.
        /// </summary>
        private readonly Label _machineInfo;
        private readonly Label _diagnosticsInfo;
        private readonly Label _controllerDetails;
        /// <summary>
        /// The license detail text, page header and machine ID box are all rewritten together by
        /// RefreshLicenseUi.
        /// </summary>
        private readonly Label _licenseDetails;
        private readonly Label _licenseHeader;
        private readonly TextBox _licenseMachineId;
        private readonly CheckBox _optimizePath;
        private readonly CheckBox _homingEnabled;
        private DateTime _jobStartedAt;
        /// <summary>
        /// Analysis of the job currently running, paired with the job start time above.
        /// </summary>
        private JobAnalysis _activeJobAnalysis;

        private readonly Label _machine;
        private readonly Label _controller;
        private readonly Label _position;
        private readonly Label _jobInfo;
        private readonly ProgressBar _progress;
        private readonly Label _progressState;
        private readonly DynamicLayout _globalActions;
        private readonly MachineHeadConduit _headConduit;
        private readonly WorkspaceDisplayConduit _workspaceConduit;
        private Button _frameButton;
        private Button _startButton;
        private Button _pauseButton;
        private Button _cancelButton;
        private Button _showBedButton;
        private Button _showHeadButton;
        private bool _headOverlayVisible;
        private DateTime _lastHeadStatusRequestUtc;
        private readonly DynamicLayout _jobRules;
        private readonly DynamicLayout _colorEditor;
        private readonly DropDown _processRule;
        private readonly DropDown _processMode;
        private readonly NumericStepper _fillInterval;
        private readonly NumericStepper _fillAngle;
        private readonly CheckBox _crossHatch;
        private readonly CheckBox _fillFirst;
        private readonly DropDown _kerfMode;
        private readonly NumericStepper _kerfMm;
        private readonly NumericStepper _leadInMm;
        private readonly NumericStepper _leadOutMm;
        /// <summary>
        /// A flag that can mark when the process editor is being filled from code.
        /// </summary>
        private bool _loadingProcessEditor;
        private readonly Label _moveState;
        private readonly TextArea _console;
        private readonly Label _streamDiagnostics;
        private readonly DropDown _portDrop;
        private readonly CheckBox _autoConnect;
        private readonly Label _testInfo;
        private readonly TabControl _tabs;
        private readonly TextBox _materialName;
        private readonly NumericStepper _testSquare;
        private readonly NumericStepper _testGap;
        private readonly NumericStepper _powerFrom;
        private readonly NumericStepper _powerTo;
        private readonly NumericStepper _powerStep;
        private readonly NumericStepper _speedFrom;
        private readonly NumericStepper _speedTo;
        private readonly NumericStepper _speedStep;
        private readonly NumericStepper _testPasses;
        private readonly NumericStepper _labelPower;
        private readonly NumericStepper _labelSpeed;
        private readonly TextBox _imagePath;
        private readonly NumericStepper _imageX;
        private readonly NumericStepper _imageY;
        private readonly NumericStepper _imageWidth;
        private readonly NumericStepper _imageLine;
        private readonly NumericStepper _imageFeed;
        private readonly NumericStepper _imageMinPower;
        private readonly NumericStepper _imageMaxPower;
        private readonly CheckBox _imageInvert;
        private readonly CheckBox _imageDither;
        private readonly DropDown _imageMode;
        private readonly NumericStepper _imageBrightness;
        private readonly NumericStepper _imageContrast;
        private readonly NumericStepper _imageGamma;
        private readonly NumericStepper _imageLevels;
        private readonly NumericStepper _imageScanAngle;
        private readonly CheckBox _imageSkipBlankLines;
        private readonly Label _imageEstimate;
        /// <summary>
        /// Guid of a preview object; Guid.Empty is the default until one is assigned.
        /// </summary>
        private Guid _imagePreviewId;
        private string _imagePreviewTempPath;
        private bool _imagePlacementUiDirty;
        private bool _suppressImagePreviewEvents;
        private readonly Label _imageInfo;
        private readonly List<Guid> _pendingDoneIds;
        /// <summary>
        /// GRBL streaming and status state. The poll timer is a System.Threading.Timer, so its
        /// callbacks run on thread-pool threads, and Eto controls touched from them have to be
        /// reached through the UI thread.
        /// </summary>
        private readonly GrblStreamer _streamer;
        private readonly System.Threading.Timer _statusPollTimer;
        private GrblStatus _lastStatus;
        private bool _originSet;
        private bool _unlockSent;
        private bool _waitingIdleCompletion;
        private bool _cancelPending;
        private bool _cancelUnlockSent;
        private bool _cancelHomeSent;
        /// <summary>
        /// Starts as Unknown until a reference is established. The origin-mode handler invalidates
        /// it whenever homing is switched.
        /// </summary>
        private MachineReferenceState _referenceState = MachineReferenceState.Unknown;
        private bool _rearmPending;
        private bool _rearmUnlockSent;
        private bool _grblSeen;
        private ControllerIdentity _controllerIdentity;
        /// <summary>
        /// A pending flag and a sent flag for homing, one for each stage of the request.
        /// </summary>
        private bool _homingPending;
        private bool _homingCommandSent;
    }
}
