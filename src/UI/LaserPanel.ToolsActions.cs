/*
 * Handlers for the laser panel's tools area. They cover a self-check that gathers settings,
 * licensing and controller-detector problems into one status line, support-report export,
 * controller probing, and job analysis, preview, viewing and export built through
 * TryBuildDocumentJob. Material presets copy feed, power, passes and fill interval between the
 * preset store and the selected process rule. Machine profiles live in a separate store mirrored
 * by a drop-down, and RefreshMachineProfileDrop sets a flag so that filling that drop-down never
 * raises the load prompt in MachineProfileSelectionChanged. Loading a profile or saving the
 * first-run wizard writes Settings, saves them, refreshes ports and workspace, and invalidates the
 * machine reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Toolpath;

namespace RhinoLaserGRBL.UI
{
    public sealed partial class LaserPanel : Panel
    {
        /// <summary>
        /// Every check adds a text to one list instead of stopping early, so a single run reports
        /// all problems at once. Each block that can throw has its own try/catch, so a licensing or
        /// settings exception still lets the detector tests run.
        /// </summary>
        private void RunSelfCheck(object sender, EventArgs e)
        {
            var issues = new System.Collections.Generic.List<string>();
            if (Settings.BedWidthMm <= 0 || Settings.BedHeightMm <= 0) issues.Add("Workspace dimensions invalid");
            if (Settings.MaxSValue <= 0) issues.Add("Max S invalid");
            if (Settings.ColorRules.Count == 0) issues.Add("No process rules");
            // Only reports writability; nothing is written to the log here.
            if (!AppLog.CanWrite()) issues.Add("Log directory is not writable");
            try { Licensing.Refresh(); if (string.IsNullOrWhiteSpace(Licensing.Status.MachineId)) issues.Add("License Machine ID unavailable"); }
            catch (Exception ex) { issues.Add("License self-check failed: " + ex.Message); }
            try
            {
                // The check has side effects: settings are validated, repaired and written to
                // disk, and the existence of the file afterwards proves the write path works.
                Settings.ValidateAndRepair();
                Settings.Save();
                if (!File.Exists(LaserSettings.SettingsFilePath)) issues.Add("Machine settings file could not be written");
            }
            catch (Exception ex) { issues.Add("Settings write test failed: " + ex.Message); }
            // A rule with no name is reported as "Process", so the message still reads sensibly.
            foreach (var r in Settings.ColorRules)
            {
                if (r.FeedMmMin <= 0) issues.Add((r.Name ?? "Process") + ": feed <= 0");
                if (r.PowerPercent < 0 || r.PowerPercent > 100) issues.Add((r.Name ?? "Process") + ": power outside 0..100");
            }
            try
            {
                // Uses a fresh detector fed with fixed sample lines, so the live
                // ControllerDetector for the connection is never touched by the test.
                var d = new ControllerDetector();
                // Status line, then an OPT line carrying 15 and 255, then a VER line. The identity
                // must come out as GRBL 1.1 with a receive buffer of 255 bytes and 15 planner
                // blocks, so capabilities learned from OPT must survive the later VER line.
                d.Observe("<Idle|MPos:0.000,0.000,0.000|FS:0,0>");
                d.Observe("[OPT:V,15,255]");
                d.Observe("[VER:1.1f.20170801:]");
                var identity = d.Identity;
                if (identity.Family != ControllerFamily.Grbl11 || identity.Capabilities.RxBufferBytes != 255 || identity.Capabilities.PlannerBufferBlocks != 15) issues.Add("GRBL 1.1 detector / capability preservation self-test failed");
                // A second plain status line after identification must not drop the family back
                // from GRBL 1.1.
                d.Observe("<Idle|MPos:0.000,0.000,0.000|FS:0,0>");
                if (d.Identity.Family != ControllerFamily.Grbl11) issues.Add("Controller identity downgrade protection self-test failed");
                // An empty VER tag must not leave the closing bracket behind as build info.
                d.Observe("[VER:]");
                if (d.Identity.BuildInfo == "]") issues.Add("Empty VER parser self-test failed");
                // Reset clears the earlier identity, so each of these banner tests starts from
                // nothing.
                d.Reset(); d.Observe("FluidNC v3.9.7");
                if (d.Identity.Family != ControllerFamily.FluidNC) issues.Add("FluidNC detector self-test failed");
                d.Reset(); d.Observe("[VER:grblHAL 1.1f]");
                if (d.Identity.Family != ControllerFamily.GrblHal) issues.Add("grblHAL detector self-test failed");
            }
            catch (Exception ex) { issues.Add("Controller detector self-test exception: " + ex.Message); }
            // An empty issue list is the only passing case; otherwise the issues are joined with
            // bullet separators into the diagnostics label.
            _diagnosticsInfo.Text = issues.Count == 0
                ? "SELF-CHECK PASSED • settings, process rules and controller detection are internally consistent."
                : "SELF-CHECK FAILED • " + string.Join(" • ", issues);
        }

        /// <summary>
        /// The timestamp in the suggested file name is to the second, so successive exports get
        /// different default names.
        /// </summary>
        private void ExportSupportReport(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog { Title = "Export RhinoLaserGRBL Support Report", FileName = "RhinoLaserGRBL-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" };
            dialog.Filters.Add(new FileFilter("Text report", ".txt"));
            if (dialog.ShowDialog(this) != DialogResult.Ok) return;
            try
            {
                var current = ControllerDetector.Identity;
                // Without a recognised controller on the current connection, the report falls back
                // to the last recognised identity. The source text records which of the two was
                // used, or "none" when neither is recognised.
                var reportIdentity = current.IsRecognized ? current : ControllerDetector.LastRecognizedIdentity;
                var source = current.IsRecognized ? "current connection" : (reportIdentity.IsRecognized ? "last verified controller" : "none");
                SupportReportService.Export(dialog.FileName, Settings, reportIdentity, Connection.PortName, source, Licensing.Status);
                _diagnosticsInfo.Text = "Support report exported: " + Path.GetFileName(dialog.FileName);
                AppLog.Info("Support report exported.");
            }
            catch (Exception ex)
            {
                AppLog.Error("Support report export failed.", ex);
                // Export errors are logged with the exception and then shown to the user with only
                // the message text.
                MessageBox.Show(ex.Message, "EXPORT SUPPORT REPORT", MessageBoxType.Information);
            }
        }


        /// <summary>
        /// Without a connection nothing is reset, so the last identity stays displayed.
        /// </summary>
        private void ProbeControllerNow(object sender, EventArgs e)
        {
            if (!Connection.IsConnected)
            {
                _machineInfo.Text = "Controller probe requires an active connection.";
                return;
            }
            try
            {
                _controllerDetails.Text = "Controller: probing...";
                // The identity is reset first, so probing the same controller again reports it afresh.
                ControllerDetector.Reset();
                // The probe is only started here and not awaited; the label says the handshake
                // began, and the answer arrives later through the detector.
                RhinoLaserGRBLPlugin.Instance.BeginControllerIdentificationProbe();
                _machineInfo.Text = "Controller identification handshake started. Waiting for banner / status / $I response.";
            }
            catch (Exception ex)
            {
                AppLog.Error("Controller probe failed.", ex);
                _machineInfo.Text = "Controller probe failed: " + ex.Message;
            }
        }

        private void UpdateControllerDetails(ControllerIdentity identity)
        {
            // Null and unrecognised identities get the same placeholder, so callers may pass
            // either.
            if (identity == null || !identity.IsRecognized)
            {
                _controllerDetails.Text = "Controller: detecting / unknown";
                return;
            }
            var c = identity.Capabilities;
            // Capability flags are shown as yes/no, except network transport, which shows "not
            // detected" rather than "no".
            _controllerDetails.Text = identity.Summary + "\nProtocol: " + (identity.IsGrblCompatible ? "GRBL-compatible" : "unsupported") +
                " • Homing cmd: " + (c.HomingCommand ? "yes" : "no") +
                " • Sleep: " + (c.SleepCommand ? "yes" : "no") +
                " • Network capable: " + (c.NetworkTransportPossible ? "yes" : "not detected");
        }

        private void AnalyzeCurrentJob(object sender, EventArgs e)
        {
            // When no job can be built, the handler returns without touching the label.
            if (!TryBuildDocumentJob(out LaserJob job, out string message)) return;
            // The travel feed from Settings goes to the analyzer together with the job lines; the
            // summary is appended under the build message.
            var analysis = JobAnalyzer.Analyze(job.Lines, Settings.TravelFeedMmMin);
            _advancedJobInfo.Text = message + "\n" + analysis.Summary;
        }

        private void PreviewCurrentJob(object sender, EventArgs e)
        {
            if (!TryBuildDocumentJob(out LaserJob job, out string message)) return;
            var analysis = JobAnalyzer.Analyze(job.Lines, Settings.TravelFeedMmMin);
            // Draws into whichever Rhino document is active and shows the segment count that the
            // preview service returns.
            int drawn = ToolpathPreviewService.Draw(RhinoDoc.ActiveDoc, job.Lines);
            _advancedJobInfo.Text = "PREVIEW • " + drawn + " segments\n" + analysis.Summary;
        }

        private void ClearToolpathPreview(object sender, EventArgs e)
        {
            // Removes preview geometry from the active document; the returned count can be zero
            // when nothing was drawn.
            int removed = ToolpathPreviewService.Clear(RhinoDoc.ActiveDoc);
            _advancedJobInfo.Text = removed + " preview segments removed.";
        }

        private void ViewCurrentGCode(object sender, EventArgs e)
        {
            if (!TryBuildDocumentJob(out LaserJob job, out string message)) return;
            var analysis = JobAnalyzer.Analyze(job.Lines, Settings.TravelFeedMmMin);
            try
            {
                // Files go into a fixed subfolder of the temp directory; CreateDirectory does
                // nothing when the folder already exists.
                string dir = Path.Combine(Path.GetTempPath(), "RhinoLaserGRBL", "GCodePreview");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "RhinoLaserGRBL-job-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".gcode");
                // The build message and the analysis summary are written as ";" comment lines,
                // then a blank line, then one command per line.
                File.WriteAllText(path, "; " + message + Environment.NewLine + "; " + analysis.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, job.Lines));
                // The path is wrapped in quotes so a temp path containing spaces reaches Notepad
                // as one argument.
                var start = new System.Diagnostics.ProcessStartInfo { FileName = "notepad.exe", Arguments = "\"" + path + "\"", UseShellExecute = true };
                System.Diagnostics.Process.Start(start);
                _advancedJobInfo.Text = "G-code opened in Notepad • " + job.Lines.Count + " commands";
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to open G-code in Notepad.", ex);
                MessageBox.Show(ex.Message, "VIEW G-CODE", MessageBoxType.Information);
            }
        }

        private void ExportCurrentGCode(object sender, EventArgs e)
        {
            // The job is built before the dialog opens, so a document that cannot be turned into a
            // job never shows the save dialog.
            if (!TryBuildDocumentJob(out LaserJob job, out string message)) return;
            var dialog = new SaveFileDialog { Title = "Export Laser G-code", FileName = "RhinoLaserGRBL-job.gcode" };
            dialog.Filters.Add(new FileFilter("G-code", ".gcode", ".nc", ".tap"));
            if (dialog.ShowDialog(this) != DialogResult.Ok) return;
            // The build message is passed to the export service along with the lines; any failure
            // is logged and shown.
            try { GCodeFileService.Export(dialog.FileName, job.Lines, message); _advancedJobInfo.Text = "G-code exported: " + Path.GetFileName(dialog.FileName); }
            catch (Exception ex) { AppLog.Error("G-code export failed.", ex); MessageBox.Show(ex.Message, "Export G-code", MessageBoxType.Information); }
        }

        /// <summary>
        /// Drop-down entries are added in the same order as the preset store, so drop-down index i
        /// always means preset i.
        /// </summary>
        private void RefreshMaterialPresetDrop()
        {
            _materialPresetDrop.Items.Clear();
            foreach (var p in _materialPresets.Items) _materialPresetDrop.Items.Add(p.Name);
            // The first preset is selected whenever one exists; an empty store leaves no
            // selection.
            if (_materialPresetDrop.Items.Count > 0) _materialPresetDrop.SelectedIndex = 0;
        }

        private void ApplyMaterialPreset(object sender, EventArgs e)
        {
            int pi = _materialPresetDrop.SelectedIndex;
            int ri = _processRule.SelectedIndex;
            // Both the preset index and the process-rule index must be valid; otherwise nothing
            // changes and nothing is reported.
            if (pi < 0 || pi >= _materialPresets.Items.Count || ri < 0 || ri >= Settings.ColorRules.Count) return;
            var p = _materialPresets.Items[pi];
            var r = Settings.ColorRules[ri];
            // Only feed, power, passes and fill interval are copied; the rule keeps its name and
            // any other fields.
            r.FeedMmMin = p.FeedMmMin;
            r.PowerPercent = p.PowerPercent;
            r.Passes = p.Passes;
            r.FillIntervalMm = p.FillIntervalMm;
            Settings.Save();
            RefreshRules();
            RefreshProcessRuleNames();
            // Restores the rule the user had selected after the lists were rebuilt, clamped to the
            // last item. For example, with 4 rules and ri = 2 it stays 2; with an empty list it
            // becomes -1.
            _processRule.SelectedIndex = Math.Min(ri, _processRule.Items.Count - 1);
            // The editor is reloaded after the selection is restored, so it shows the rule that
            // was just changed.
            LoadProcessEditor();
            _materialInfo.Text = "Applied " + p.Name + " to " + r.Name + ".";
        }

        private void SaveMaterialPreset(object sender, EventArgs e)
        {
            int ri = _processRule.SelectedIndex;
            if (ri < 0 || ri >= Settings.ColorRules.Count) { MessageBox.Show("Select a process in COLORS first.", "Material Preset", MessageBoxType.Information); return; }
            var r = Settings.ColorRules[ri];
            // A null name becomes empty and surrounding spaces are trimmed, so a blank name is
            // refused.
            string name = (_materialPresetName.Text ?? string.Empty).Trim();
            if (name.Length == 0) { MessageBox.Show("Enter a material preset name.", "Material Preset", MessageBoxType.Information); return; }
            // The preset is always appended; a name that already exists is not checked here, so
            // the store can hold two presets with the same name.
            _materialPresets.Items.Add(new MaterialPreset { Name = name, FeedMmMin = r.FeedMmMin, PowerPercent = r.PowerPercent, Passes = r.Passes, FillIntervalMm = r.FillIntervalMm });
            _materialPresets.Save();
            RefreshMaterialPresetDrop();
            // The new preset was appended last, so the last drop-down index selects it.
            _materialPresetDrop.SelectedIndex = _materialPresets.Items.Count - 1;
        }

        /// <summary>
        /// A negative preferredIndex means: select the profile whose name matches the current
        /// machine, or the first profile when none matches.
        /// </summary>
        private void RefreshMachineProfileDrop(int preferredIndex = -1)
        {
            // Setting SelectedIndex below fires the selection handler; the flag makes that handler
            // return at once. The finally block clears the flag even after the early return for an
            // empty list.
            _suppressMachineProfileSelectionPrompt = true;
            try
            {
                _machineProfileDrop.Items.Clear();
                foreach (var p in _machineProfiles.Items) _machineProfileDrop.Items.Add(p.Name);
                if (_machineProfileDrop.Items.Count == 0) { _machineProfileDrop.SelectedIndex = -1; return; }
                if (preferredIndex < 0)
                {
                    int current = _machineProfiles.FindIndexByName(Settings.MachineName);
                    preferredIndex = current >= 0 ? current : 0;
                }
                // Indexes past the end are clamped. For example, preferredIndex 5 with three
                // profiles selects index 2.
                if (preferredIndex >= _machineProfileDrop.Items.Count) preferredIndex = _machineProfileDrop.Items.Count - 1;
                _machineProfileDrop.SelectedIndex = preferredIndex;
            }
            finally { _suppressMachineProfileSelectionPrompt = false; }
        }

        private void MachineProfileSelectionChanged(object sender, EventArgs e)
        {
            if (_suppressMachineProfileSelectionPrompt) return;
            int i = _machineProfileDrop.SelectedIndex;
            if (i < 0 || i >= _machineProfiles.Items.Count) return;
            var profile = _machineProfiles.Items[i];
            // Choosing the profile that already matches the loaded settings only reports it; no
            // prompt appears.
            if (IsCurrentMachineProfile(profile))
            {
                _machineInfo.Text = "Profile already loaded: " + profile.Name + $" • workspace {profile.WidthMm:0.#} × {profile.HeightMm:0.#} mm.";
                return;
            }
            if (_streamer.IsRunning)
            {
                MessageBox.Show("Stop the current job before changing machine profile.", "Machine Profile", MessageBoxType.Information);
                // Puts the drop-down back on the loaded machine's profile without prompting. If
                // that name is not found, -1 falls back to the name lookup and then to index 0.
                RefreshMachineProfileDrop(_machineProfiles.FindIndexByName(Settings.MachineName));
                return;
            }
            var result = MessageBox.Show("Load machine profile '" + profile.Name + "'?\n\n" +
                $"Workspace: {profile.WidthMm:0.#} × {profile.HeightMm:0.#} mm\n" +
                "Port: " + profile.Port + " @ " + profile.Baud + "\n" +
                "Origin mode: " + (profile.Homing ? "Homing / limit switches" : "Manual origin") + "\n\n" +
                "Selecting NO keeps the current machine settings unchanged.",
                "Load Machine Profile", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
            // Only Yes loads the profile; No leaves Settings untouched and just reports the
            // selection.
            if (result == DialogResult.Yes) ApplyMachineProfileAt(i);
            else _machineInfo.Text = "Profile selected but not loaded: " + profile.Name + ". Current machine settings were kept.";
        }

        private bool IsCurrentMachineProfile(MachineProfile p)
        {
            if (p == null) return false;
            // Names are compared trimmed and case-insensitively, so " Laser A" matches "laser a".
            // A name mismatch ends the check before the other fields are compared.
            if (!string.Equals((Settings.MachineName ?? string.Empty).Trim(), (p.Name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals((Settings.PreferredPort ?? string.Empty).Trim(), (p.Port ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                   Settings.BaudRate == p.Baud &&
                   Math.Abs(Settings.BedWidthMm - p.WidthMm) < 0.001 &&
                   Math.Abs(Settings.BedHeightMm - p.HeightMm) < 0.001 &&
                   Settings.MaxSValue == p.MaxS &&
                   Math.Abs(Settings.TravelFeedMmMin - p.TravelFeed) < 0.001 &&
                   Settings.HomingEnabled == p.Homing;
        }

        /// <summary>
        /// Snapshot of the current Settings under the given trimmed name. Only these eight fields
        /// make up a profile, so material and process rules are not part of it.
        /// </summary>
        private MachineProfile CaptureCurrentMachineProfile(string name)
        {
            return new MachineProfile
            {
                Name = (name ?? string.Empty).Trim(),
                Port = Settings.PreferredPort,
                Baud = Settings.BaudRate,
                WidthMm = Settings.BedWidthMm,
                HeightMm = Settings.BedHeightMm,
                MaxS = Settings.MaxSValue,
                TravelFeed = Settings.TravelFeedMmMin,
                Homing = Settings.HomingEnabled
            };
        }

        private void UpdateMachineProfile(object sender, EventArgs e)
        {
            int i = _machineProfileDrop.SelectedIndex;
            if (i < 0 || i >= _machineProfiles.Items.Count)
            {
                MessageBox.Show("Select a saved machine profile first, or use FIRST-RUN WIZARD / NEW PROFILE to create one.", "Machine Profile", MessageBoxType.Information);
                return;
            }
            // The stored name is kept; only the machine values are replaced by the current
            // Settings.
            string name = _machineProfiles.Items[i].Name;
            var profile = CaptureCurrentMachineProfile(name);
            var result = MessageBox.Show("Save the CURRENT machine settings into '" + name + "'?\n\n" +
                $"Workspace: {profile.WidthMm:0.#} × {profile.HeightMm:0.#} mm\n" +
                "Port: " + profile.Port + " @ " + profile.Baud + "\n" +
                "Origin mode: " + (profile.Homing ? "Homing / limit switches" : "Manual origin"),
                "Save Machine Profile", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            if (result != DialogResult.Yes) return;
            // The store may refuse the update; its message is shown and Settings are left
            // unchanged.
            if (!_machineProfiles.Update(i, profile, out string msg)) { MessageBox.Show(msg, "Machine Profile", MessageBoxButtons.OK, MessageBoxType.Warning); return; }
            // The loaded machine now takes this profile's name, so later lookups by
            // Settings.MachineName find it.
            Settings.MachineName = profile.Name;
            Settings.Save();
            // Passing i keeps the same entry selected; the suppression flag stops the load prompt
            // from appearing.
            RefreshMachineProfileDrop(i);
            _machineInfo.Text = "Saved profile: " + profile.Name + $" • workspace {profile.WidthMm:0.#} × {profile.HeightMm:0.#} mm.";
        }

        private void DeleteMachineProfile(object sender, EventArgs e)
        {
            int i = _machineProfileDrop.SelectedIndex;
            if (i < 0 || i >= _machineProfiles.Items.Count)
            {
                MessageBox.Show("Select a machine profile to delete.", "Machine Profile", MessageBoxType.Information);
                return;
            }
            string name = _machineProfiles.Items[i].Name;
            var result = MessageBox.Show("Delete saved machine profile '" + name + "'?\n\nThis only removes the saved profile. It does not change the machine settings currently loaded in RhinoLaserGRBL.",
                "Delete Machine Profile", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            if (result != DialogResult.Yes) return;
            if (!_machineProfiles.DeleteAt(i, out string msg)) { MessageBox.Show(msg, "Machine Profile", MessageBoxButtons.OK, MessageBoxType.Warning); return; }
            // After the delete, the drop-down moves back to the loaded machine's profile if it
            // still exists. Otherwise it takes the same slot, clamped: deleting index 2 of three
            // profiles selects index 1, and an empty store leaves no selection.
            int restore = _machineProfiles.FindIndexByName(Settings.MachineName);
            int next = restore >= 0 ? restore : Math.Min(i, _machineProfiles.Items.Count - 1);
            RefreshMachineProfileDrop(next);
            _machineInfo.Text = "Deleted saved profile: " + name + ". Current machine settings were not changed.";
        }

        /// <summary>
        /// Invalid indexes are ignored. The caller must already have confirmed the load, since no
        /// prompt is shown here.
        /// </summary>
        private void ApplyMachineProfileAt(int i)
        {
            if (i < 0 || i >= _machineProfiles.Items.Count) return;
            var p = _machineProfiles.Items[i];
            Settings.MachineName = p.Name;
            Settings.PreferredPort = p.Port;
            Settings.BaudRate = p.Baud;
            Settings.BedWidthMm = p.WidthMm;
            Settings.BedHeightMm = p.HeightMm;
            Settings.MaxSValue = p.MaxS;
            Settings.TravelFeedMmMin = p.TravelFeed;
            Settings.HomingEnabled = p.Homing;
            // The panel's homing checkbox is synced before saving, so the UI and Settings agree.
            _homingEnabled.Checked = Settings.HomingEnabled;
            Settings.Save();
            RefreshPortList();
            // After the workspace refresh, the machine reference is invalidated, because origin
            // and bed size may no longer hold for the new machine.
            RefreshWorkspaceFromSettings(true);
            InvalidateReference("Machine profile changed");
            _machineInfo.Text = "Profile loaded: " + p.Name + $" • workspace {Settings.BedWidthMm:0.#} × {Settings.BedHeightMm:0.#} mm" + (p.Homing ? ". Homing mode: use HOME MACHINE." : ". Manual mode: set physical home and SET ORIGIN & READY.");
        }

        /// <summary>
        /// The dialog is shown modelessly and kept on top; its fields start from the current
        /// Settings.
        /// </summary>
        private void ShowFirstRunWizard(object sender, EventArgs e)
        {
            var dlg = new Form
            {
                Title = "Welcome to RhinoLaserGRBL",
                ClientSize = new Size(430, 430),
                Resizable = false,
                Topmost = true
            };
            var name    = new TextBox { Text = Settings.MachineName, Width = 220 };
            var port    = new TextBox { Text = Settings.PreferredPort, Width = 120 };
            // The stepper limits bound what the wizard can save: baud 1200 to 1000000 in steps of
            // 9600, bed sizes 10 to 5000 mm, max S 1 to 100000.
            var baud    = new NumericStepper { MinValue = 1200, MaxValue = 1000000, Value = Settings.BaudRate, DecimalPlaces = 0, Increment = 9600, Width = 110 };
            var width   = new NumericStepper { MinValue = 10,   MaxValue = 5000,   Value = Settings.BedWidthMm,  DecimalPlaces = 1, Width = 90 };
            var height  = new NumericStepper { MinValue = 10,   MaxValue = 5000,   Value = Settings.BedHeightMm, DecimalPlaces = 1, Width = 90 };
            var maxS    = new NumericStepper { MinValue = 1,    MaxValue = 100000, Value = Settings.MaxSValue,   DecimalPlaces = 0, Width = 90 };
            var homing  = new CheckBox { Text = "Machine has homing / limit switches", Checked = Settings.HomingEnabled };
            var note = new Label
            {
                Text = "Laser-only setup. Select homing only when the machine physically has correctly configured homing switches.",
                Wrap = WrapMode.Word
            };
            var ok = new Button { Text = "SAVE PROFILE" };
            var no = new Button { Text = "CANCEL" };
            ok.Click += delegate {
                // As with the profile drop-down, the machine does not change under a running job.
                if (_streamer.IsRunning) { MessageBox.Show("Stop the current job before changing machine profile.", "Machine Profile", MessageBoxType.Information); return; }
                Settings.MachineName = (name.Text ?? string.Empty).Trim();
                Settings.PreferredPort = port.Text;
                // Baud and max S are cast to int; with zero decimal places on their steppers, no
                // fraction is dropped.
                Settings.BaudRate = (int)baud.Value;
                Settings.BedWidthMm = width.Value;
                Settings.BedHeightMm = height.Value;
                Settings.MaxSValue = (int)maxS.Value;
                // Checked is a nullable bool, so an indeterminate state counts as no homing.
                Settings.HomingEnabled = homing.Checked == true;
                // The wizard is marked completed only when SAVE PROFILE passes the running-job
                // check; Cancel leaves the flag as it was.
                Settings.FirstRunCompleted = true;
                Settings.Save();
                // The profile is captured after the save, so it reflects the wizard values. Travel
                // feed is not in the wizard and keeps its current value. A matching name updates
                // that profile and never adds a duplicate. A refused profile shows the store's
                // message.
                var profile = CaptureCurrentMachineProfile(Settings.MachineName);
                int existing = _machineProfiles.FindIndexByName(profile.Name);
                string msg;
                if (!(existing >= 0 ? _machineProfiles.Update(existing, profile, out msg) : _machineProfiles.Add(profile, out msg)))
                    MessageBox.Show(msg, "Machine Profile", MessageBoxButtons.OK, MessageBoxType.Warning);
                // Selects the saved profile without raising the load prompt. If the store refused
                // it, the lookup gives -1 and the drop-down falls back to its default choice.
                RefreshMachineProfileDrop(_machineProfiles.FindIndexByName(profile.Name));
                RefreshWorkspaceFromSettings(true);
                // The dialog is closed before the port list refresh and the reference
                // invalidation, which act on the panel, not the dialog.
                dlg.Close();
                RefreshPortList();
                InvalidateReference("First-run profile saved");
            };
            // Cancel closes the dialog without touching Settings or the profile store.
            no.Click += delegate { dlg.Close(); };

            var layout = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(6, 6) };
            layout.AddRow(new Label { Text = "MACHINE SETUP", Font = new Font(SystemFont.Bold, 11) });
            layout.AddRow(note);
            // Each field uses the same label width of 92, so the inputs line up in one column.
            layout.AddRow(CompactField("Name", name, 92));
            layout.AddRow(CompactField("Port", port, 92));
            layout.AddRow(CompactField("Baud", baud, 92));
            layout.AddRow(CompactField("Width mm", width, 92));
            layout.AddRow(CompactField("Height mm", height, 92));
            layout.AddRow(CompactField("Max S", maxS, 92));
            layout.AddRow(homing);
            layout.AddRow(new Label { Text = "Manual mode: position head and set X0/Y0. Homing mode: HOME MACHINE establishes machine reference, then work origin may be changed separately.", Wrap = WrapMode.Word });
            layout.AddRow(ok, no);
            dlg.Content = layout;
            dlg.Show();
        }
    }
}
