/*
 * Lets the user lay out a material test grid in the Rhino document, frame or run test and document
 * jobs through the streamer, and stop, pause or cancel them. It also handles marking streamed
 * curves done or resetting them, and setting up the machine position reference. Every motion path
 * first passes ReadyForMotion, which reads the same fields the reference handlers write:
 * _originSet, _referenceState, _cancelPending and _lastStatus. A document job must pass
 * BuildPreflight and a Yes confirmation before its source object ids go into _pendingDoneIds and
 * streaming starts; MarkPendingObjectsDone later turns those ids grey and DONE, while cancel and
 * emergency stop clear them. The origin handlers change the reference state, and emergency stop
 * and motor release reset it, so motion is blocked until the origin is set again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Toolpath;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Controllers;

namespace RhinoLaserGRBL.UI
{
    public sealed partial class LaserPanel
    {
        /// <summary>
        /// Only draws geometry and sends nothing to the controller; it first removes any earlier
        /// test objects, so repeated clicks replace the grid rather than stacking a second one on
        /// top.
        /// </summary>
        private void CreateMaterialTest(object sender, EventArgs e)
        {
            // When no cells can be built, info holds the reason, and it is shown to the user in
            // place of a grid.
            var cells = BuildMaterialTestCells(out string info);
            if (cells.Count == 0)
            {
                MessageBox.Show(info, "Material Test");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Ids are collected in one pass and deleted in a second, so the object table is not
            // changed while it is being enumerated.
            var old = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                // A null name counts as empty; cells, power labels and speed labels all share the
                // MATERIAL_TEST_ prefix, so one ordinal prefix test removes all three kinds.
                string name = obj.Attributes.Name ?? string.Empty;
                if (name.StartsWith("MATERIAL_TEST_", StringComparison.Ordinal))
                    old.Add(obj.Id);
            }

            foreach (var id in old)
                doc.Objects.Delete(id, true);

            foreach (var cell in cells)
            {
                // The fifth point repeats the first to close the square; cell.X/Y is the
                // lower-left corner at z 0, so X 10, Y 10, Size 5 gives corners (10,10), (15,10),
                // (15,15) and (10,15).
                var poly = new Polyline(new[]
                {
                    new Point3d(cell.X, cell.Y, 0.0),
                    new Point3d(cell.X + cell.Size, cell.Y, 0.0),
                    new Point3d(cell.X + cell.Size, cell.Y + cell.Size, 0.0),
                    new Point3d(cell.X, cell.Y + cell.Size, 0.0),
                    new Point3d(cell.X, cell.Y, 0.0)
                });

                Guid id = doc.Objects.AddPolyline(poly);
                var rhObj = doc.Objects.FindId(id);
                if (rhObj != null)
                {
                    // The name records power and feed rounded to whole numbers, e.g. 45.6 % at
                    // 1200 mm/min becomes MATERIAL_TEST_CELL_46P_1200F; it is set through FindId
                    // and CommitChanges after the object has been added.
                    rhObj.Attributes.Name = "MATERIAL_TEST_CELL_" +
                        cell.PowerPercent.ToString("0") + "P_" +
                        cell.FeedMmMin.ToString("0") + "F";
                    rhObj.CommitChanges();
                }
            }

            // Collects distinct powers and feeds in first-seen order; List.Contains compares
            // doubles exactly, so values that differ only slightly each get their own label.
            var powers = new List<double>();
            var feeds = new List<double>();
            foreach (var cell in cells)
            {
                if (!powers.Contains(cell.PowerPercent)) powers.Add(cell.PowerPercent);
                if (!feeds.Contains(cell.FeedMmMin)) feeds.Add(cell.FeedMmMin);
            }

            // Label positions come from the panel's square and gap values plus a fixed 10 offset,
            // not from the cells' own coordinates.
            double square = _testSquare.Value;
            double gap = _testGap.Value;

            for (int i = 0; i < powers.Count; i++)
            {
                // Power label i is centred on column i at y 6: with square 10 and gap 2, i = 1
                // gives x = 10 + 12 + 5 = 27.
                Guid labelId = doc.Objects.AddTextDot(new TextDot(powers[i].ToString("0") + "%",
                    new Point3d(10.0 + i * (square + gap) + square / 2.0, 6.0, 0.0)));
                var obj = doc.Objects.FindId(labelId);
                if (obj != null)
                {
                    obj.Attributes.Name = "MATERIAL_TEST_LABEL_POWER";
                    obj.CommitChanges();
                }
            }

            for (int i = 0; i < feeds.Count; i++)
            {
                // Feed labels run up the Y axis at x 6 with the same spacing, so with square 10
                // and gap 2, row 1 sits at y 27.
                Guid labelId = doc.Objects.AddTextDot(new TextDot(feeds[i].ToString("0"),
                    new Point3d(6.0, 10.0 + i * (square + gap) + square / 2.0, 0.0)));
                var obj = doc.Objects.FindId(labelId);
                if (obj != null)
                {
                    obj.Attributes.Name = "MATERIAL_TEST_LABEL_SPEED";
                    obj.CommitChanges();
                }
            }

            doc.Views.Redraw();
            // A null material name is shown as "Material".
            _testInfo.Text = (_materialName.Text ?? "Material") + " • " + info;
            _jobInfo.Text = "TEST CREATED • Use RUN TEST (or START while TEST tab is active).";
        }

        /// <summary>
        /// Streams only the job's FrameLines; unlike RunMaterialTest there is no confirmation and
        /// no job timing.
        /// </summary>
        private void FrameMaterialTest(object sender, EventArgs e)
        {
            if (!ReadyForMotion("Frame Test")) return;
            var cells = BuildMaterialTestCells(out string info);
            if (cells.Count == 0)
            {
                MessageBox.Show(info, "Material Test");
                return;
            }

            // The job is rebuilt from the current cells on every call, so the frame follows the
            // panel's current values, with label power and speed taken from their own inputs.
            var job = GCodeGenerator.FromMaterialTest(cells, Settings.MaxSValue, Settings.TravelFeedMmMin,
                _labelPower.Value, _labelSpeed.Value);
            _jobInfo.Text = "FRAME TEST • " + info;
            _progress.Value = 0;
            _streamer.Start(job.FrameLines);
        }

        private void RunMaterialTest(object sender, EventArgs e)
        {
            if (!ReadyForMotion("Run Test")) return;
            var cells = BuildMaterialTestCells(out string info);
            if (cells.Count == 0)
            {
                MessageBox.Show(info, "Material Test");
                return;
            }

            // Any answer other than Yes returns before any G-code is generated.
            if (MessageBox.Show((_materialName.Text ?? "Material") + "\n" + info + "\n\nRun laser calibration test?",
                "MATERIAL TEST",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            _jobInfo.Text = "PREPARING TEST • build / buffer";
            var job = GCodeGenerator.FromMaterialTest(cells, Settings.MaxSValue, Settings.TravelFeedMmMin,
                _labelPower.Value, _labelSpeed.Value);
            // Timing is started only for real runs; frames do not call BeginJobTiming.
            BeginJobTiming(job);
            _jobInfo.Text = "TEST RUNNING • " + info + " • PRECOMPILED " + job.Lines.Count + " cmd";
            _progress.Value = 0;
            _streamer.Start(job.Lines);
        }

        /// <summary>
        /// Runs its checks in a fixed order and stops at the first one that fails, showing a
        /// message titled with action: license, connection, GRBL identity, position reference,
        /// known status, Idle state and no running stream. The license is refreshed on every call.
        /// </summary>
        private bool ReadyForMotion(string action)
        {
            Licensing.Refresh();
            LicenseStatus license = Licensing.Status;
            if (!license.CanOperateMachine)
            {
                MessageBox.Show("RhinoLaserGRBL license is not active.\n\n" + license.Summary + "\n\nOpen TOOLS → LICENSE to import a signed license.", action,
                    MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                return false;
            }

            if (!Connection.IsConnected)
            {
                MessageBox.Show("Controller is not connected.", action);
                return false;
            }

            if (!ControllerDetector.Identity.IsGrblCompatible)
            {
                MessageBox.Show("The connected endpoint has not been verified as a GRBL-compatible laser controller. Use TOOLS → PROBE CONTROLLER or check the selected port.", action);
                return false;
            }

            // A cancel still in progress also blocks motion and shows the same "not referenced"
            // message. The text of that message depends on whether homing is enabled.
            if (!_originSet || _referenceState != MachineReferenceState.Ready || _cancelPending)
            {
                MessageBox.Show(Settings.HomingEnabled
                    ? "Machine position is not referenced. Use HOME MACHINE first."
                    : "Machine position is not referenced. Put the head at the physical work origin and use SET ORIGIN & READY.", action);
                return false;
            }

            // With no status parsed yet, a status request is sent and any exception from it is
            // ignored. The user is asked to retry; this method does not wait for the reply.
            if (_lastStatus == null)
            {
                try { Connection.RequestStatus(); } catch { }
                MessageBox.Show("Waiting for GRBL state. Try the command again in a moment.", action);
                return false;
            }

            if (!_lastStatus.IsIdle)
            {
                MessageBox.Show("Machine is " + _lastStatus.State + ". Wait until READY; status updates automatically.", action);
                return false;
            }

            if (_streamer.IsRunning)
            {
                MessageBox.Show("A job is already running.", action);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tab index 2 selects the material test, 3 the image and any other index the document job;
        /// these numbers must stay in step with the tab order.
        /// </summary>
        private void SmartFrame(object sender, EventArgs e)
        {
            if (_tabs.SelectedIndex == 2) FrameMaterialTest(sender, e);
            else if (_tabs.SelectedIndex == 3) FrameImage(sender, e);
            else FrameJob(sender, e);
        }

        private void SmartStart(object sender, EventArgs e)
        {
            if (_tabs.SelectedIndex == 2) RunMaterialTest(sender, e);
            else if (_tabs.SelectedIndex == 3) RunImage(sender, e);
            else StartJob(sender, e);
        }

        private void FrameJob(object sender, EventArgs e)
        {
            if (!ReadyForMotion("Frame")) return;

            // If the build fails, this method returns without a message of its own.
            if (!TryBuildDocumentJob(out LaserJob job, out string info))
                return;

            _jobInfo.Text = "FRAME • " + info;
            _progress.Value = 0;
            _streamer.Start(job.FrameLines);
        }

        /// <summary>
        /// Order matters: motion checks, build, preflight, confirmation, then recording ids and
        /// streaming. Nothing is sent if any step fails or the user declines.
        /// </summary>
        private void StartJob(object sender, EventArgs e)
        {
            if (!ReadyForMotion("Start")) return;

            _jobInfo.Text = "PREPARING JOB • scan / build / optimize";
            _progressState.Text = "PREPARING • geometry";

            if (!TryBuildDocumentJob(out LaserJob job, out string info))
                return;

            _jobInfo.Text = "BUFFER READY • " + info;
            _progressState.Text = "READY TO RUN • precompiled";

            // A failed preflight shows the full item list, passed items included, and stops the
            // start.
            var preflight = BuildPreflight(job);
            if (!preflight.Passed)
            {
                MessageBox.Show("PREFLIGHT FAILED\n\n" + preflight.ToDisplayText(), "START",
                    MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);
                return;
            }

            if (MessageBox.Show("PREFLIGHT CHECK\n\n" + preflight.ToDisplayText() + "\n\n" + info + "\n\nExecute laser job?", "START",
                MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            // The ids are replaced, not added to, so only this job's curves are marked DONE when
            // it finishes. They are taken only now that the job starts, so a failed preflight or a
            // NO answer leaves nothing for the next stream to mark.
            _pendingDoneIds.Clear();
            foreach (var id in job.SourceObjectIds)
                _pendingDoneIds.Add(id);

            BeginJobTiming(job);
            _jobInfo.Text = "RUNNING • " + info;
            _progress.Value = 0;
            _streamer.Start(job.Lines);
        }

        /// <summary>
        /// Does nothing when no stream is running; otherwise it toggles between pause and resume
        /// and updates the labels and the button text to match.
        /// </summary>
        private void PauseResumeJob(object sender, EventArgs e)
        {
            if (!_streamer.IsRunning) return;

            if (_streamer.IsPaused)
            {
                _streamer.Resume();
                _jobInfo.Text = "RUNNING";
                _progressState.Text = "RUNNING";
                if (_pauseButton != null) _pauseButton.Text = UiSymbols.Pause + "  PAUSE";
            }
            else
            {
                _streamer.Pause();
                _jobInfo.Text = "PAUSED";
                _progressState.Text = "PAUSED";
                if (_pauseButton != null) _pauseButton.Text = UiSymbols.Play + "  RESUME";
            }
        }

        /// <summary>
        /// Asks for confirmation, then aborts the stream and empties _pendingDoneIds, so none of
        /// the cancelled job's curves are marked DONE.
        /// </summary>
        private void CancelJob(object sender, EventArgs e)
        {
            if (!_streamer.IsRunning) return;

            if (MessageBox.Show("Cancel job, switch laser OFF and return to X0 Y0?", "CANCEL",
                MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            _streamer.Abort();
            _pendingDoneIds.Clear();

            // The flags record a cancel that still has its unlock and return-home steps
            // outstanding. This method sends nothing beyond the abort and a status request.
            _cancelPending = true;
            _cancelUnlockSent = false;
            _cancelHomeSent = false;
            _jobInfo.Text = "CANCEL • LASER OFF • RETURN HOME";

            try { Connection.RequestStatus(); } catch { }
        }

        /// <summary>
        /// For each pending id it keeps the object's original colour once, greys the object and
        /// sets its status to DONE. The list is cleared even when there is no active document, so
        /// stale ids never carry over to another job.
        /// </summary>
        private void MarkPendingObjectsDone()
        {
            if (_pendingDoneIds.Count == 0) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                _pendingDoneIds.Clear();
                return;
            }

            foreach (var id in _pendingDoneIds)
            {
                var obj = doc.Objects.FindId(id);
                // Objects deleted or no longer found since the job started are skipped quietly.
                if (obj == null || obj.IsDeleted) continue;

                var attr = obj.Attributes.Duplicate();
                Color originalRgb = EffectiveColor(doc, obj);

                // The original colour is stored only if none is stored yet, so marking an already
                // grey object again keeps its first real colour, e.g. "200,30,30", rather than the
                // grey.
                if (string.IsNullOrWhiteSpace(attr.GetUserString("RhinoLaserGRBL.ProcessRGB")))
                {
                    attr.SetUserString(
                        "RhinoLaserGRBL.ProcessRGB",
                        originalRgb.R + "," + originalRgb.G + "," + originalRgb.B);
                }

                attr.SetUserString("RhinoLaserGRBL.Status", "DONE");
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = Color.FromArgb(185, 185, 185);

                // Works on a copy of the attributes; the change is applied in a single
                // ModifyAttributes call.
                doc.Objects.ModifyAttributes(id, attr, true);
            }

            _pendingDoneIds.Clear();
            doc.Views.Redraw();
        }

        /// <summary>
        /// Only curve objects whose status is DONE, compared without regard to case, are restored.
        /// Nothing changes unless the user confirms.
        /// </summary>
        private void ResetCutState(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var completed = new List<RhinoObject>();
            foreach (var obj in doc.Objects.FindByObjectType(ObjectType.Curve))
            {
                if (obj == null) continue;
                if (string.Equals(obj.Attributes.GetUserString("RhinoLaserGRBL.Status"), "DONE", StringComparison.OrdinalIgnoreCase))
                    completed.Add(obj);
            }

            if (completed.Count == 0)
            {
                MessageBox.Show("There are no completed vector cuts to reset.", "RESET CUT STATE");
                return;
            }

            if (MessageBox.Show("Restore " + completed.Count + " completed curves to PENDING?", "RESET CUT STATE",
                MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            foreach (var obj in completed)
            {
                var attr = obj.Attributes.Duplicate();
                string stored = attr.GetUserString("RhinoLaserGRBL.ProcessRGB");
                // The stored string must split into exactly three integers, e.g. "200,30,30" gives
                // R 200, G 30, B 30; "200,30" fails the length test, and the curve then keeps its
                // grey colour but still becomes PENDING.
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    string[] p = stored.Split(',');
                    int r, g, b;
                    if (p.Length == 3 && int.TryParse(p[0], out r) && int.TryParse(p[1], out g) && int.TryParse(p[2], out b))
                    {
                        attr.ColorSource = ObjectColorSource.ColorFromObject;
                        attr.ObjectColor = Color.FromArgb(r, g, b);
                    }
                }

                attr.SetUserString("RhinoLaserGRBL.Status", "PENDING");
                doc.Objects.ModifyAttributes(obj.Id, attr, true);
            }

            doc.Views.Redraw();
            _jobInfo.Text = completed.Count + " completed curves restored to PENDING.";
        }

        /// <summary>
        /// Evaluates every check, whatever the result of earlier ones, so the dialog can list them
        /// all, each with a short detail string.
        /// </summary>
        private PreflightResult BuildPreflight(LaserJob job)
        {
            var result = new PreflightResult();
            result.Items.Add(new PreflightItem
            {
                Name = "Controller connected",
                Passed = Connection.IsConnected,
                Detail = Connection.IsConnected ? Connection.PortName : "offline"
            });

            // Passes either when the controller identity has been seen or when any status has been
            // parsed; the detail says which of the two applied.
            result.Items.Add(new PreflightItem
            {
                Name = "Controller identified",
                Passed = _grblSeen || _lastStatus != null,
                Detail = _grblSeen ? (_controllerIdentity ?? ControllerDetector.Identity).Summary : (_lastStatus != null ? "GRBL-compatible status response" : "no response")
            });

            result.Items.Add(new PreflightItem
            {
                Name = "Machine Idle",
                Passed = _lastStatus != null && _lastStatus.IsIdle,
                Detail = _lastStatus == null ? "unknown" : _lastStatus.State
            });

            result.Items.Add(new PreflightItem
            {
                Name = "Work origin valid",
                Passed = _originSet && _referenceState == MachineReferenceState.Ready,
                Detail = _originSet ? "X0 Y0 referenced" : Settings.HomingEnabled ? "HOME MACHINE required" : "manual origin required"
            });

            result.Items.Add(new PreflightItem
            {
                Name = "Toolpath generated",
                Passed = job != null && job.Lines != null && job.Lines.Count > 0,
                Detail = job == null ? "none" : job.Lines.Count + " commands"
            });

            // Allows 0.001 mm on each edge: on a 400 mm bed, Max.X 400.0005 passes but 400.002
            // fails, and Min.X -0.0005 passes.
            bool inside = job != null &&
                job.Bounds.IsValid &&
                job.Bounds.Min.X >= -0.001 &&
                job.Bounds.Min.Y >= -0.001 &&
                job.Bounds.Max.X <= Settings.BedWidthMm + 0.001 &&
                job.Bounds.Max.Y <= Settings.BedHeightMm + 0.001;

            result.Items.Add(new PreflightItem
            {
                Name = "Job inside workspace",
                Passed = inside,
                Detail = job == null || !job.Bounds.IsValid ? "invalid bounds" :
                    job.Bounds.Diagonal.X.ToString("0.#") + "×" + job.Bounds.Diagonal.Y.ToString("0.#") + " mm"
            });

            // The analysis reads the generated lines; the highest S must not exceed MaxSValue +
            // 0.001 and the highest feed must be above zero, so with MaxSValue 1000, S1000 passes
            // and S1001 fails.
            JobAnalysis analysis = job == null ? null : JobAnalyzer.Analyze(job.Lines, Settings.TravelFeedMmMin);
            result.Items.Add(new PreflightItem
            {
                Name = "Power / feed valid",
                Passed = analysis != null && analysis.MaxPowerS <= Settings.MaxSValue + 0.001 && analysis.MaxFeedMmMin > 0.0,
                Detail = analysis == null ? "unknown" : "S" + analysis.MaxPowerS.ToString("0") + " • F" + analysis.MaxFeedMmMin.ToString("0")
            });

            // An unknown status counts as a pass; only a reported spindle value other than 0
            // fails.
            result.Items.Add(new PreflightItem
            {
                Name = "Laser OFF before start",
                Passed = _lastStatus == null || (_lastStatus.Spindle == 0),
                Detail = _lastStatus == null ? "status pending" : "S" + _lastStatus.Spindle
            });

            result.Items.Add(new PreflightItem
            {
                Name = "No other job running",
                Passed = !_streamer.IsRunning,
                Detail = _streamer.IsRunning ? "stream active" : "ready"
            });

            return result;
        }

        /// <summary>
        /// Clears the origin, re-arm and homing flags and hides the head display, so ReadyForMotion
        /// rejects motion until a new reference is made. _cancelPending is left as it is.
        /// </summary>
        private void InvalidateReference(string reason)
        {
            _originSet = false;
            _referenceState = MachineReferenceState.Unknown;
            _rearmPending = false;
            _rearmUnlockSent = false;
            _homingPending = false;
            _homingCommandSent = false;
            _headConduit.Hide();
            // FRAME and SEND follow at once; after a disconnect no status report would update them.
            UpdatePrimaryButtonState();
            // A redraw failure is ignored so that the warning below is still logged.
            try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
            AppLog.Warn("Position reference invalidated: " + reason);
        }

        /// <summary>
        /// Sends M5 then S0 and is not gated on the stream or the machine status. A send failure is
        /// only logged; no dialog is shown.
        /// </summary>
        private void LaserOffNow(object sender, EventArgs e)
        {
            if (!Connection.IsConnected) return;

            if (!ControllerDetector.Identity.IsGrblCompatible)
            {
                MessageBox.Show("Controller has not been verified as GRBL-compatible. No laser command was sent.",
                    "LASER OFF");
                return;
            }

            try
            {
                Connection.SendLine("M5");
                Connection.SendLine("S0");
                _jobInfo.Text = "LASER OFF";
                AppLog.Info("Manual LASER OFF command sent.");
            }
            catch (Exception ex)
            {
                AppLog.Error("LASER OFF failed.", ex);
            }
        }

        /// <summary>
        /// Aborts the stream when one is running, otherwise sends a soft reset, then drops every
        /// pending operation and the position reference.
        /// </summary>
        private void EmergencyStopNow(object sender, EventArgs e)
        {
            if (!Connection.IsConnected) return;

            try
            {
                if (_streamer.IsRunning)
                    _streamer.Abort();
                else
                    Connection.SoftReset();

                // Unlike InvalidateReference, this also clears _cancelPending, so an unfinished
                // cancel sequence is dropped as well.
                _pendingDoneIds.Clear();
                _cancelPending = false;
                _rearmPending = false;
                _homingPending = false;
                InvalidateReference("Emergency stop");
                _jobInfo.Text = "EMERGENCY STOP • LASER OFF • POSITION UNKNOWN";
                _progressState.Text = "E-STOP • REFERENCE REQUIRED";
                AppLog.Warn("Emergency stop activated. Controller reset and position reference invalidated.");
            }
            catch (Exception ex)
            {
                AppLog.Error("Emergency stop failed.", ex);
                // The controller may not have been reset, so its position is not trusted either and
                // the user is told to stop the machine by hand.
                InvalidateReference("Emergency stop failed");
                _progressState.Text = "E-STOP FAILED • REFERENCE REQUIRED";
                MessageBox.Show("Emergency stop failed: " + ex.Message + "\n\nSwitch the laser off at the machine.", "E-STOP",
                    MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);
            }
        }

        /// <summary>
        /// All gates must pass before the user is asked to confirm. The sleep check blocks only
        /// when capabilities are known and SleepCommand is false; null capabilities are allowed.
        /// </summary>
        private void ReleaseMotors(object sender, EventArgs e)
        {
            if (!Connection.IsConnected)
            {
                MessageBox.Show("Controller is not connected.", "RELEASE MOTORS");
                return;
            }

            ControllerIdentity identity = ControllerDetector.Identity;
            if (!identity.IsGrblCompatible)
            {
                MessageBox.Show("Controller has not been verified as GRBL-compatible.", "RELEASE MOTORS");
                return;
            }

            if (identity.Capabilities != null && !identity.Capabilities.SleepCommand)
            {
                MessageBox.Show("This controller did not advertise/identify a safe $SLP workflow. RELEASE MOTORS is disabled for this conservative controller profile.", "RELEASE MOTORS");
                return;
            }

            if (_streamer.IsRunning || _cancelPending)
            {
                MessageBox.Show("Stop the current job before releasing the motors.", "RELEASE MOTORS");
                return;
            }

            // ALARM is accepted as well as IDLE, so the motors can be released on a machine that
            // is in alarm.
            if (_lastStatus == null || (!_lastStatus.IsIdle && !_lastStatus.IsAlarm))
            {
                MessageBox.Show("Machine must be IDLE or ALARM before releasing the motors.", "RELEASE MOTORS");
                return;
            }

            if (MessageBox.Show("The laser will be forced OFF and the current X/Y reference will be invalidated.\n\nYou may then move the head by hand. Continue?",
                "RELEASE MOTORS", MessageBoxButtons.YesNo, MessageBoxType.Warning,
                MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            try
            {
                // Laser off comes before $SLP, GRBL's sleep command, which lets the motors go. The
                // origin is then marked invalid and the state becomes MotorsReleased.
                Connection.SendLine("M5");
                Connection.SendLine("S0");
                Connection.SendLine("$SLP");

                _originSet = false;
                _referenceState = MachineReferenceState.MotorsReleased;
                _rearmPending = false;
                _jobInfo.Text = "MOTORS RELEASED • MOVE HEAD TO PHYSICAL HOME";
                _progressState.Text = "POSITION UNKNOWN";
                AppLog.Warn("Motors released with $SLP; previous work origin invalidated.");
            }
            catch (Exception ex)
            {
                AppLog.Error("Release motors failed.", ex);
                MessageBox.Show(ex.Message, "RELEASE MOTORS");
            }
        }

        /// <summary>
        /// Has two paths. With homing enabled, the current position becomes the work origin
        /// straight away. Without homing, a soft reset starts re-arming and the machine is not
        /// marked Ready here.
        /// </summary>
        private void SetHomeAndReady(object sender, EventArgs e)
        {
            if (!Connection.IsConnected)
            {
                MessageBox.Show("Controller is not connected.", "SET ORIGIN & READY");
                return;
            }

            if (!ControllerDetector.Identity.IsGrblCompatible)
            {
                MessageBox.Show("Controller has not been verified as GRBL-compatible.", "SET ORIGIN & READY");
                return;
            }

            if (_streamer.IsRunning || _cancelPending || _homingPending)
            {
                MessageBox.Show("Stop the current machine operation first.", "SET ORIGIN & READY");
                return;
            }

            if (Settings.HomingEnabled)
            {
                // In homing mode the machine must already be Ready, i.e. homed, before the origin
                // can be moved.
                if (_referenceState != MachineReferenceState.Ready)
                {
                    MessageBox.Show("This machine profile uses homing switches. Run HOME MACHINE first. After homing, jog to the desired work origin and use SET ORIGIN & READY.", "SET ORIGIN & READY");
                    return;
                }

                if (MessageBox.Show("Set the current head position as the work origin X0 Y0?", "SET ORIGIN & READY",
                    MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                    return;

                try
                {
                    // Laser off, millimetres and absolute mode come first; G10 L20 P1 X0 Y0 then
                    // sets the first work coordinate system so that the current position reads X0
                    // Y0. The flags change once SendLine has returned without throwing.
                    Connection.SendLine("M5");
                    Connection.SendLine("S0");
                    Connection.SendLine("G21");
                    Connection.SendLine("G90");
                    Connection.SendLine("G10 L20 P1 X0 Y0");

                    _originSet = true;
                    _referenceState = MachineReferenceState.Ready;
                    _jobInfo.Text = "WORK ORIGIN SET • X0 Y0";
                    AppLog.Info("Work origin changed after homing; current position is X0 Y0.");
                }
                catch (Exception ex)
                {
                    AppLog.Error("SET ORIGIN failed.", ex);
                    MessageBox.Show(ex.Message, "SET ORIGIN & READY");
                }
                return;
            }

            if (MessageBox.Show("Confirm that the laser head is physically at the chosen lower-left work origin.\n\nThis point will become X0 Y0.",
                "SET ORIGIN & READY", MessageBoxButtons.YesNo, MessageBoxType.Warning,
                MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            try
            {
                // The state becomes ReArming, with _rearmPending set and _rearmUnlockSent false;
                // _originSet stays false, so ReadyForMotion keeps blocking motion on this path.
                Connection.SoftReset();
                _originSet = false;
                _referenceState = MachineReferenceState.ReArming;
                _rearmPending = true;
                _rearmUnlockSent = false;
                _jobInfo.Text = "RE-ARMING • WAITING FOR GRBL";
                _progressState.Text = "RE-ARMING";
                AppLog.Info("SET ORIGIN & READY requested; soft reset sent.");
            }
            catch (Exception ex)
            {
                AppLog.Error("SET ORIGIN & READY failed.", ex);
                MessageBox.Show(ex.Message, "SET ORIGIN & READY");
            }
        }
    }
}
