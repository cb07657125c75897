/*
 * Connects the laser panel to the GRBL serial link and the active Rhino document. Editor changes
 * are written back into the color rules and saved, and selected curves can be tagged with a rule's
 * color and a PENDING status. Connecting opens only the preferred port and resets the
 * controller-detection state. Each status report then advances one of several flag-driven
 * sequences (cancel, homing, re-arm, auto-unlock), and all label updates are pushed to the UI
 * thread. Job building collects the eligible document geometry, matches each object to a rule by
 * layer mapping or color, drops anything outside the bed, and compiles G-code; a separate builder
 * lays out a power-by-speed test grid.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Toolpath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoLaserGRBL.UI
{
    public sealed partial class LaserPanel : Panel
    {
        /// <summary>
        /// Copies the editor controls into the selected color rule, saves Settings, then rebuilds
        /// the rule list. Nothing is written while _loadingProcessEditor is set, or when the
        /// selected index does not point at an existing rule.
        /// </summary>
        private void SaveProcessEditor()
        {
            if (_loadingProcessEditor)
                return;
            int i = _processRule.SelectedIndex;
            if (i < 0 || i >= Settings.ColorRules.Count)
                return;

            var r = Settings.ColorRules[i];
            // Only indices 0–2 are cast to the enum, so a dropdown with no selection (-1) leaves
            // the stored mode unchanged.
            if (_processMode.SelectedIndex >= 0 && _processMode.SelectedIndex <= 2)
                r.Mode = (LaserProcessMode)_processMode.SelectedIndex;
            // The fill interval has a floor of 0.03 mm, so an entry of 0.01 is stored as 0.03.
            // Kerf, lead-in and lead-out below are clamped at zero, so negative entries become 0.
            r.FillIntervalMm = Math.Max(0.03, _fillInterval.Value);
            r.FillAngleDeg = _fillAngle.Value;
            // Checked is a nullable bool; comparing it with true turns an indeterminate (null) box
            // into false.
            r.CrossHatch = _crossHatch.Checked == true;
            r.FillFirst = _fillFirst.Checked == true;
            if (_kerfMode.SelectedIndex >= 0 && _kerfMode.SelectedIndex <= 2)
                r.Kerf = (KerfCompensation)_kerfMode.SelectedIndex;
            r.KerfMm = Math.Max(0.0, _kerfMm.Value);
            r.LeadInMm = Math.Max(0.0, _leadInMm.Value);
            r.LeadOutMm = Math.Max(0.0, _leadOutMm.Value);
            Settings.Save();
            RefreshJobRuleTextOnly();
        }

        /// <summary>
        /// Recolors the selected curve objects to the rule's RGB and marks them PENDING, which also
        /// makes a curve that was DONE eligible again for TryBuildDocumentJob. Selected objects
        /// that are not curves are skipped without a message.
        /// </summary>
        private void ApplyRuleToSelectedCurves(ColorProcessRule rule)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null || rule == null)
                return;

            // The two false arguments leave lights and grips out of the selection.
            var selection = doc.Objects.GetSelectedObjects(false, false);
            int changed = 0;
            foreach (var obj in selection)
            {
                if (obj == null || obj.ObjectType != Rhino.DocObjects.ObjectType.Curve)
                    continue;

                var attrs = obj.Attributes.Duplicate();
                // Forcing ColorFromObject makes EffectiveColor return this object color instead of
                // the layer color. A layer mapping in FindRuleForObject still takes priority over
                // it.
                attrs.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = System.Drawing.Color.FromArgb(rule.R, rule.G, rule.B);
                attrs.SetUserString("RhinoLaserGRBL.Status", "PENDING");
                attrs.SetUserString("RhinoLaserGRBL.ProcessRGB",
                    rule.R + "," + rule.G + "," + rule.B);
                // Only successful ModifyAttributes calls are counted. That count drives the
                // message below, e.g. "3 curves assigned to Cut." or "1 curve assigned to Cut.".
                if (doc.Objects.ModifyAttributes(obj.Id, attrs, true))
                    changed++;
            }

            doc.Views.Redraw();
            // A count of zero covers an empty selection, a selection with no curves, and every
            // modification failing.
            if (changed == 0)
                _jobInfo.Text = "Select one or more Rhino curves, then click a process color.";
            else
                _jobInfo.Text = changed + " curve" + (changed == 1 ? "" : "s") + " assigned to " + rule.Name + ".";
        }



        /// <summary>
        /// Rebuilds the rule table from scratch: one row per rule with a colored square swatch,
        /// name, mode, feed, power and passes. Create is called after all rows are added. It only
        /// changes the display; no settings are changed.
        /// </summary>
        private void RefreshJobRuleTextOnly()
        {
            _jobRules.Clear();
            foreach (var rule in Settings.ColorRules)
            {
                var swatch = new Label { Text = "■", TextColor = Color.FromArgb(rule.R, rule.G, rule.B, 255), Font = new Font(SystemFont.Default, 15f) };
                _jobRules.AddRow(swatch, new Label { Text = rule.Name }, new Label { Text = ModeLabel(rule.Mode) }, new Label { Text = rule.FeedMmMin.ToString("0") + " mm/min" }, new Label { Text = rule.PowerPercent.ToString("0") + "%" }, new Label { Text = rule.Passes + "×" });
            }
            _jobRules.Create();
        }

        /// <summary>
        /// Requests a GRBL status report; the state argument is unused. While a job is streaming,
        /// requests are throttled to one per 500 ms: calls at 0, 200 and 600 ms send at 0 and 600
        /// only. When no job is running, every call sends.
        /// </summary>
        private void PollGrblStatus(object state)
        {
            if (!Connection.IsConnected)
                return;

            if (_streamer.IsRunning)
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _lastHeadStatusRequestUtc).TotalMilliseconds < 500.0)
                    return;
                _lastHeadStatusRequestUtc = now;
            }

            // A failed request is ignored; the next poll simply tries again.
            try { Connection.RequestStatus(); } catch { }
        }

        /// <summary>
        /// The built cells are discarded here; only the summary text is shown.
        /// </summary>
        private void UpdateTestPreview()
        {
            try
            {
                BuildMaterialTestCells(out string materialSummary);
                _testInfo.Text = materialSummary;
            }
            catch { /* Ignore invalid intermediate values while the user is typing. */ }
        }

        /// <summary>
        /// The port list is refreshed even when auto-connect is off, so the dropdown always shows
        /// the current ports; in that case nothing is opened.
        /// </summary>
        private void AutoConnect()
        {
            RefreshPortList();
            if (!Settings.AutoConnect)
            {
                _machine.Text = "● OFFLINE  " + Settings.PreferredPort;
                return;
            }
            ConnectPreferredPort();
        }

        /// <summary>
        /// Refills the dropdown and preselects the entry that matches PreferredPort, ignoring case.
        /// With no match the index stays -1 and nothing is selected; if several entries match, the
        /// last one wins.
        /// </summary>
        private void RefreshPortList()
        {
            var ports = GrblConnection.GetPortNames();
            _portDrop.Items.Clear();
            int selected = -1;
            for (int i = 0; i < ports.Length; i++)
            {
                _portDrop.Items.Add(ports[i]);
                if (string.Equals(ports[i], Settings.PreferredPort, StringComparison.OrdinalIgnoreCase))
                    selected = i;
            }
            _portDrop.SelectedIndex = selected;
        }

        /// <summary>
        /// Opens only the preferred port and never falls back to another port. If that port is
        /// already open, the identification probe is restarted instead of reconnecting. If a
        /// different port is open, it is closed first.
        /// </summary>
        private void ConnectPreferredPort()
        {
            if (Connection.IsConnected)
            {
                if (string.Equals(Connection.PortName, Settings.PreferredPort, StringComparison.OrdinalIgnoreCase))
                {
                    // Preferred port is already connected; force a clean identity request.
                    RhinoLaserGRBLPlugin.Instance.BeginControllerIdentificationProbe();
                    return;
                }
                Connection.Disconnect();
            }

            var ports = GrblConnection.GetPortNames();
            bool preferredAvailable = false;
            foreach (var port in ports)
            {
                if (string.Equals(port, Settings.PreferredPort, StringComparison.OrdinalIgnoreCase))
                {
                    preferredAvailable = true;
                    break;
                }
            }

            // At this point any earlier connection has already been closed, so the panel is left
            // offline.
            if (!preferredAvailable)
            {
                _machine.Text = "● OFFLINE  " + Settings.PreferredPort;
                _jobInfo.Text = Settings.PreferredPort + " not available. Auto-connect will not fall back to another COM port.";
                Diagnostics.AppLog.Warn("Preferred laser port unavailable: " + Settings.PreferredPort + ". No fallback port was opened.");
                return;
            }

            try
            {
                Diagnostics.AppLog.Info("Opening preferred laser port only: " + Settings.PreferredPort);
                _machine.Text = "● CONNECTING  " + Settings.PreferredPort;
                // Clears the unlock flag, the GRBL-seen flag and the detector before connecting,
                // so nothing from an earlier session carries over. The first compatible line in
                // OnLine then logs again and sends the laser-off commands again.
                _unlockSent = false;
                    _grblSeen = false;
                ControllerDetector.Reset();
                    _controllerIdentity = ControllerDetector.Identity;
                Connection.Connect(Settings.PreferredPort, Settings.BaudRate);
                // A new connection never keeps an earlier machine reference; the user must then
                // home or set an origin as the message says.
                InvalidateReference("New connection");
                _jobInfo.Text = Settings.HomingEnabled
                    ? "CONNECTED • HOMING PROFILE • use HOME MACHINE"
                    : "CONNECTED • MANUAL ORIGIN • position head and SET ORIGIN & READY";
                    RhinoLaserGRBLPlugin.Instance.BeginControllerIdentificationProbe();
            }
            catch (Exception ex)
            {
                _machine.Text = "● CONNECTION ERROR";
                _jobInfo.Text = ex.Message;
            }
        }

        /// <summary>
        /// Runs once per GRBL status report. Only one of the cancel, homing, re-arm or auto-unlock
        /// branches runs per report, in that priority order. Each branch takes at most one step per
        /// report and advances through its flags, so each sequence spans several reports.
        /// </summary>
        private void OnStatus(GrblStatus s)
        {
            _lastStatus = s;
            // Labels belong to the UI thread; the steps below only choose the texts, which the
            // UI block at the end applies.
            string jobText = null, progressText = null;

            // Cancel sequence: an alarm gets a single $X. A later idle report turns the laser off,
            // sets absolute millimetre mode and moves to X0 Y0 at travel feed. The sequence ends
            // on an idle report within 0.05 mm of origin on both axes; for example, X0.03 Y-0.04
            // completes, X0.06 keeps waiting.
            if (_cancelPending)
            {
                if (s.IsAlarm && !_cancelUnlockSent)
                {
                    _cancelUnlockSent = true;
                    try { Connection.SendLine("$X"); } catch { }
                }
                else if (s.IsIdle && !_cancelHomeSent)
                {
                    _cancelHomeSent = true;
                    try
                    {
                        Connection.SendLine("M5");
                        Connection.SendLine("S0");
                        Connection.SendLine("G90");
                        Connection.SendLine("G21");
                        // InvariantCulture keeps a period as the decimal separator in the feed
                        // whatever the locale, e.g. 3000.5 becomes "F3000.5".
                        Connection.SendLine("G1 X0 Y0 F" + Settings.TravelFeedMmMin.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch { }
                }
                else if (s.IsIdle && _cancelHomeSent && Math.Abs(s.WorkX) < 0.05 && Math.Abs(s.WorkY) < 0.05)
                {
                    _cancelPending = false;
                    _cancelUnlockSent = false;
                    _cancelHomeSent = false;
                    jobText = "CANCELLED • HOME";
                }
            }
            else if (_homingPending)
            {
                // The first alarm or idle report sends $H once. After that, an idle report counts
                // as homing finished, and an alarm report counts as homing failed.
                if (!_homingCommandSent)
                {
                    if (s.IsAlarm || s.IsIdle)
                    {
                        try
                        {
                            Connection.SendLine("$H");
                            _homingCommandSent = true;
                            jobText = "HOMING CYCLE • WAITING FOR LIMIT SWITCHES";
                            Diagnostics.AppLog.Info("GRBL $H sent after reset/ready state.");
                        }
                        catch (Exception ex)
                        {
                            _homingPending = false;
                            _homingCommandSent = false;
                            _referenceState = MachineReferenceState.Unknown;
                            Diagnostics.AppLog.Error("Failed to start GRBL homing cycle.", ex);
                        }
                    }
                }
                else if (s.IsIdle)
                {
                    try
                    {
                        Connection.SendLine("M5");
                        Connection.SendLine("S0");
                        Connection.SendLine("G21");
                        Connection.SendLine("G90");
                        // G10 L20 P1 X0 Y0 sets coordinate system 1 (G54) so that the current
                        // homed position reads as work X0 Y0.
                        Connection.SendLine("G10 L20 P1 X0 Y0");
                        _originSet = true;
                        _referenceState = MachineReferenceState.Ready;
                        _homingPending = false;
                        _homingCommandSent = false;
                        jobText = "HOMING COMPLETE • X0 Y0 READY";
                        progressText = "READY";
                        Diagnostics.AppLog.Info("GRBL homing complete; work origin established at homed X0 Y0.");
                    }
                    catch (Exception ex)
                    {
                        _originSet = false;
                        _referenceState = MachineReferenceState.Unknown;
                        _homingPending = false;
                        _homingCommandSent = false;
                        Diagnostics.AppLog.Error("Failed to finalize homing reference.", ex);
                    }
                }
                else if (_homingCommandSent && s.IsAlarm)
                {
                    // No $X is sent after a failed homing, so the machine stays in alarm until the
                    // user acts.
                    _originSet = false;
                    _referenceState = MachineReferenceState.Unknown;
                    _homingPending = false;
                    _homingCommandSent = false;
                    jobText = "HOMING FAILED • check switches / GRBL $22 configuration";
                    progressText = "HOMING FAILED";
                    Diagnostics.AppLog.Warn("GRBL homing ended in ALARM. Automatic unlock was intentionally not sent.");
                }
            }
            else if (_rearmPending)
            {
                // Re-arm follows the cancel pattern: one $X on alarm. Then, on idle, the current
                // head position becomes the work origin through the same G10 L20 command as
                // homing.
                if (s.IsAlarm && !_rearmUnlockSent)
                {
                    _rearmUnlockSent = true;
                    try { Connection.SendLine("$X"); }
                    catch (Exception ex) { Diagnostics.AppLog.Error("Re-arm unlock failed.", ex); }
                }
                else if (s.IsIdle)
                {
                    try
                    {
                        Connection.SendLine("M5");
                        Connection.SendLine("S0");
                        Connection.SendLine("G21");
                        Connection.SendLine("G90");
                        Connection.SendLine("G10 L20 P1 X0 Y0");
                        _originSet = true;
                        _referenceState = MachineReferenceState.Ready;
                        _rearmPending = false;
                        _rearmUnlockSent = false;
                        progressText = "READY";
                        Diagnostics.AppLog.Info("Manual origin established at X0 Y0; machine READY.");
                    }
                    catch (Exception ex)
                    {
                        _originSet = false;
                        _referenceState = MachineReferenceState.Unknown;
                        _rearmPending = false;
                        Diagnostics.AppLog.Error("Failed to establish manual origin.", ex);
                    }
                }
            }
            else if (s.IsAlarm && Settings.AutoUnlockAlarm && !_unlockSent && !_streamer.IsRunning && _originSet)
            {
                // Auto-unlock needs the setting on, no job streaming and an origin already set.
                // _unlockSent is cleared here only on connect, so this branch sends at most one
                // automatic $X per connection.
                _unlockSent = true;
                try { Connection.SendLine("$X"); } catch { }
            }


            // The head marker is shown only when the overlay is on, the origin is set and the
            // reference is Ready. The boolean result decides whether the viewport is redrawn
            // below.
            bool headChanged = _headConduit.Update(
                s.WorkX,
                s.WorkY,
                _headOverlayVisible && _originSet && _referenceState == MachineReferenceState.Ready);

            // Status callbacks arrive off the UI thread, so all control updates, and the viewport
            // redraw, are marshalled through AsyncInvoke.
            Application.Instance.AsyncInvoke(() =>
            {
                if (headChanged)
                {
                    try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); }
                    catch { }
                }
                // A report still queued when DISCONNECT ran must not overwrite the OFFLINE state.
                if (!Connection.IsConnected) return;
                if (jobText != null) _jobInfo.Text = jobText;
                if (progressText != null) _progressState.Text = progressText;
                // Work coordinates are shown with one decimal, e.g. X 12.0  Y 3.5.
                _position.Text = "X " + s.WorkX.ToString("0.0") + "  Y " + s.WorkY.ToString("0.0");
                // Idle with an origin set is checked first, so it wins over any reference state;
                // otherwise the Homing, MotorsReleased and ReArming states pick the text. The
                // remaining texts depend on HomingEnabled.
                _moveState.Text = s.IsIdle && _originSet
                    ? "READY for manual movement."
                    : (_referenceState == MachineReferenceState.Homing
                        ? "HOMING • waiting for limit switches..."
                        : (_referenceState == MachineReferenceState.MotorsReleased
                            ? (Settings.HomingEnabled
                                ? "MOTORS RELEASED • reposition if needed, then HOME MACHINE."
                                : "MOTORS RELEASED • position manually, then SET ORIGIN & READY.")
                            : (_referenceState == MachineReferenceState.ReArming
                                ? "RE-ARMING..."
                                : (Settings.HomingEnabled
                                    ? "POSITION UNKNOWN • use HOME MACHINE."
                                    : "POSITION UNKNOWN • set physical home, then SET ORIGIN & READY."))));

                // The cancel sequence outranks the reference states, which outrank the GRBL state.
                // The last fallback shows the raw state in upper case without the port name, e.g.
                // "Run" becomes "● RUN".
                if (_cancelPending)
                    _machine.Text = "● RETURNING HOME  " + Connection.PortName;
                else if (_referenceState == MachineReferenceState.Homing)
                    _machine.Text = "● HOMING  " + Connection.PortName;
                else if (_referenceState == MachineReferenceState.MotorsReleased)
                    _machine.Text = "● MOTORS RELEASED  " + Connection.PortName;
                else if (_referenceState == MachineReferenceState.ReArming)
                    _machine.Text = "● RE-ARMING  " + Connection.PortName;
                else if (s.IsAlarm)
                    _machine.Text = "● ALARM  " + Connection.PortName;
                else if (s.IsHold)
                    _machine.Text = "● PAUSED  " + Connection.PortName;
                else if (s.IsIdle && _originSet)
                    _machine.Text = "● READY  LASER: " + Connection.PortName;
                else if (!_originSet)
                    _machine.Text = "● POSITION UNKNOWN  " + Connection.PortName;
                else
                    _machine.Text = "● " + s.State.ToUpperInvariant();

                // Job completion waits for an idle report within 0.05 mm of X0 Y0. Only then are
                // the pending objects marked done and progress set to 100; an idle report away
                // from origin shows FINISHING instead. This runs after the connection check, so a
                // disconnected panel never completes a job here.
                if (_waitingIdleCompletion && s.IsIdle)
                {
                    if (Math.Abs(s.WorkX) < 0.05 && Math.Abs(s.WorkY) < 0.05)
                    {
                        _waitingIdleCompletion = false;
                        MarkPendingObjectsDone();
                        _jobInfo.Text = "COMPLETE • HOME";
                        _progressState.Text = _jobInfo.Text;
                        _progress.Value = 100;
                    }
                    else
                    {
                        _jobInfo.Text = "FINISHING • RETURN HOME";
                    }
                }
                // Called last so the button reflects every state change made above.
                UpdatePrimaryButtonState();
            });
        }

        /// <summary>
        /// Handles each line received from the controller. The first non-blank line seen once the
        /// detector reports a GRBL-compatible identity triggers a single log entry, laser-off (M5,
        /// S0) and a status request; _grblSeen stops this from repeating.
        /// </summary>
        private void OnLine(string line)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                var identity = ControllerDetector.Identity;
                if (identity.IsGrblCompatible && !_grblSeen)
                {
                    _grblSeen = true;
                    _controllerIdentity = identity;
                    Diagnostics.AppLog.Info("Compatible controller identified: " + identity.Summary);
                    try { Connection.SendLine("M5"); Connection.SendLine("S0"); Connection.RequestStatus(); } catch { }
                }
            }

            if (_streamer.IsRunning)
            {
                // While streaming, "ok" acknowledgements and <...> status reports are not echoed,
                // so the console does not fill with per-command traffic. Errors, alarms and other
                // messages are still shown.
                if (line.Equals("ok", StringComparison.OrdinalIgnoreCase) ||
                    (line.StartsWith("<", StringComparison.Ordinal) && line.EndsWith(">", StringComparison.Ordinal)))
                    return;
            }

            Application.Instance.AsyncInvoke(() =>
            {
                var diagnostic = Diagnostics.GrblErrorTranslator.Translate(line);
                _console.Append("< " + diagnostic + Environment.NewLine, true);
                // Trimming starts above 12000 characters and keeps the last 8000. For example,
                // 12500 characters are cut from index 4500, so trimming does not happen again on
                // every following line.
                if (_console.Text.Length > 12000)
                    _console.Text = _console.Text.Substring(_console.Text.Length - 8000);
            });
        }

        /// <summary>
        /// An unknown or missing identity clears _grblSeen, so a later compatible identity is
        /// announced again in OnLine. A compatible identity with capabilities sizes the streamer's
        /// receive buffer. A recognized but incompatible controller leaves _grblSeen as it was.
        /// </summary>
        private void OnControllerIdentityChanged(ControllerIdentity identity)
        {
            _controllerIdentity = identity;
            if (identity == null || !identity.IsRecognized)
                _grblSeen = false;
            else if (identity.IsGrblCompatible)
            {
                _grblSeen = true;
                if (identity.Capabilities != null)
                    _streamer.ConfigureRxBuffer(identity.Capabilities.RxBufferBytes);
            }

            Application.Instance.AsyncInvoke(() =>
            {
                if (identity == null || !identity.IsRecognized)
                {
                    _controller.Text = "Controller: detecting / unknown";
                    return;
                }

                // Recognized controllers that are not GRBL-compatible are labelled " •
                // unsupported".
                string caution = identity.IsGrblCompatible ? string.Empty : " • unsupported";
                _controller.Text = "Controller: " + identity.Summary + caution;
                UpdateControllerDetails(identity);
            });
        }

        /// <summary>
        /// Returns false with a null job when there is no document, no usable curve, or toolpath
        /// generation fails. Every extracted curve is disposed in the finally block, after
        /// FromColorCurves has returned, so the job is built before they are released.
        /// </summary>
        private bool TryBuildDocumentJob(out LaserJob job, out string summary)
        {
            job = null;
            summary = string.Empty;

            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            var curves = new List<ColorCurve>();
            var ruleCounts = new Dictionary<string, int>();
            try
            {
                var objects = new List<Rhino.DocObjects.RhinoObject>();
                objects.AddRange(doc.Objects.FindByObjectType(Rhino.DocObjects.ObjectType.Curve));
                objects.AddRange(doc.Objects.FindByObjectType(Rhino.DocObjects.ObjectType.Hatch));
                objects.AddRange(doc.Objects.FindByObjectType(Rhino.DocObjects.ObjectType.Annotation));
                // Skips deleted objects, objects marked DONE (any case), any object with a
                // non-blank Preview string, the object named LASER_SAFE_AREA, and names starting
                // with MATERIAL_TEST_ (case-sensitive). A null name is handled by ?? before
                // StartsWith.
                foreach (var obj in objects)
                {
                    if (obj == null || obj.IsDeleted)
                        continue;
                    if (String.Equals(obj.Attributes.GetUserString("RhinoLaserGRBL.Status"), "DONE", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.IsNullOrWhiteSpace(obj.Attributes.GetUserString("RhinoLaserGRBL.Preview")))
                        continue;
                    if (obj.Attributes.Name == "LASER_SAFE_AREA")
                        continue;
                    if ((obj.Attributes.Name ?? string.Empty).StartsWith("MATERIAL_TEST_", StringComparison.Ordinal))
                        continue;

                    var rule = FindRuleForObject(doc, obj);
                    // Objects that no layer mapping or color rule matches are skipped without a
                    // message.
                    if (rule == null)
                        continue;

                    foreach (var curve in RhinoLaserGRBL.Geometry.LaserGeometryExtractor.ExtractCurves(obj))
                    {
                        // Invalid curves are disposed at once; accepted ones are disposed in the
                        // finally block.
                        if (curve == null || !curve.IsValid)
                        {
                            curve?.Dispose();
                            continue;
                        }

                        var bbox = curve.GetBoundingBox(true);
                        const double bedTolerance = 0.001;
                        const double heightTolerance = 0.05;
                        // The curve must lie on the bed from 0 to width and 0 to height with 0.001
                        // mm slack, and within ±0.05 mm of Z0. On a 400 mm bed, Max.X 400.0008
                        // passes and 400.002 is rejected; a curve at Z 0.1 is rejected.
                        if (bbox.Min.Z < -heightTolerance || bbox.Max.Z > heightTolerance ||
                            bbox.Min.X < -bedTolerance || bbox.Min.Y < -bedTolerance ||
                            bbox.Max.X > Settings.BedWidthMm + bedTolerance ||
                            bbox.Max.Y > Settings.BedHeightMm + bedTolerance)
                        {
                            /* Hard boundary rule: partially or fully outside geometry is never
                               moved, clipped, transformed or sent to GRBL. */
                            curve.Dispose();
                            continue;
                        }

                        curves.Add(new ColorCurve { Curve = curve, Rule = rule, ObjectId = obj.Id });
                        // Counts are per extracted curve, not per object, keyed by rule name (or
                        // "Process" when it is null) plus the mode label.
                        string countKey = (rule.Name ?? "Process") + "/" + ModeLabel(rule.Mode);
                        ruleCounts.TryGetValue(countKey, out int c);
                        ruleCounts[countKey] = c + 1;
                    }
                }

                // Curves are counted after all filtering, so geometry that lies entirely off the
                // bed also leads to this message.
                if (curves.Count == 0)
                {
                    MessageBox.Show(
                        $"No configured colored curves were found completely inside {Settings.BedWidthMm:0.#} × {Settings.BedHeightMm:0.#} mm.",
                        "Rhino Laser", MessageBoxType.Information);
                    return false;
                }

                try
                {
                    job = GCodeGenerator.FromColorCurves(
                        curves,
                        Settings.MaxSValue,
                        Settings.CurveToleranceMm,
                        Settings.PathJoinToleranceMm,
                        Settings.TravelFeedMmMin,
                        Settings.OptimizePath);
                }
                catch (Exception ex)
                {
                    Diagnostics.AppLog.Error("Vector toolpath generation failed.", ex);
                    MessageBox.Show("Toolpath generation failed.\n\n" + ex.Message,
                        "Rhino Laser", MessageBoxButtons.OK, MessageBoxType.Error);
                    return false;
                }
                var ruleParts = new List<string>();
                foreach (var kvp in ruleCounts)
                    ruleParts.Add(kvp.Key + " " + kvp.Value);

                string modeSummary = "LINE " + job.LinePathCount;
                if (job.FillSegmentCount > 0)
                    modeSummary += " • FILL " + job.FillSegmentCount + " seg";
                if (job.OpenCurveSkippedCount > 0)
                    modeSummary += " • skipped open " + job.OpenCurveSkippedCount;

                // The "objects" figure is curves.Count, i.e. extracted curves, so one hatch or
                // annotation can contribute several.
                summary = curves.Count + " objects → " + job.JoinedPathCount + " paths • " +
                    string.Join(" • ", ruleParts) + " • " + modeSummary +
                    " • PRECOMPILED " + job.Lines.Count.ToString() + " cmd" +
                    " • geometry " + job.SourcePointCount.ToString() + "→" + job.OptimizedPointCount.ToString() + " pts";
                return true;
            }
            finally
            {
                foreach (var item in curves)
                    item.Curve?.Dispose();
            }
        }

        /// <summary>
        /// Object color is used when its source is ColorFromObject. Every other source uses the
        /// layer color when the layer index is valid, and falls back to the object color when it is
        /// not.
        /// </summary>
        private static System.Drawing.Color EffectiveColor(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
        {
            if (obj.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject)
                return obj.Attributes.ObjectColor;

            int layerIndex = obj.Attributes.LayerIndex;
            if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                return doc.Layers[layerIndex].Color;

            return obj.Attributes.ObjectColor;
        }

        /// <summary>
        /// A layer-name mapping wins over color. A mapped index outside the rule list falls through
        /// to color matching.
        /// </summary>
        private ColorProcessRule FindRuleForObject(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
        {
            int layerIndex = obj.Attributes.LayerIndex;
            if (layerIndex >= 0 && layerIndex < doc.Layers.Count &&
                _layerProcesses.TryGet(doc.Layers[layerIndex].Name, out int processIndex) &&
                processIndex >= 0 && processIndex < Settings.ColorRules.Count)
            {
                return Settings.ColorRules[processIndex];
            }

            return FindRule(EffectiveColor(doc, obj));
        }

        /// <summary>
        /// Matches exact RGB and ignores alpha; when two rules share a color, the first in the list
        /// wins.
        /// </summary>
        private ColorProcessRule FindRule(System.Drawing.Color color)
        {
            foreach (var rule in Settings.ColorRules)
            {
                if (rule.R == color.R && rule.G == color.G && rule.B == color.B)
                    return rule;
            }
            return null;
        }

        /// <summary>
        /// Columns are powers and rows are speeds. Step sizes have a floor of 1, reversed ranges
        /// are swapped, each list is capped at 500 values, and the 0.001 slack keeps float drift
        /// from dropping the end value. Power 10–30 step 10 gives 10, 20, 30.
        /// </summary>
        private List<MaterialTestCell> BuildMaterialTestCells(out string summary)
        {
            var raw = new List<MaterialTestCell>();

            double p0 = _powerFrom.Value;
            double p1 = _powerTo.Value;
            double ps = Math.Max(1.0, _powerStep.Value);
            double s0 = _speedFrom.Value;
            double s1 = _speedTo.Value;
            double ss = Math.Max(1.0, _speedStep.Value);

            if (p1 < p0) { double t = p0; p0 = p1; p1 = t; }
            if (s1 < s0) { double t = s0; s0 = s1; s1 = t; }

            var powers = new List<double>();
            for (double p = p0; p <= p1 + 0.001 && powers.Count < 500; p += ps)
                powers.Add(p);

            var speeds = new List<double>();
            for (double s = s0; s <= s1 + 0.001 && speeds.Count < 500; s += ss)
                speeds.Add(s);

            double square = _testSquare.Value;
            double gap = _testGap.Value;
            double x0 = 10.0;
            double y0 = 10.0;

            // The grid starts at (10, 10) mm. With 3 powers, a 5 mm square and a 2 mm gap, the
            // width is 15 + 4 = 19 mm, so 10 + 19 = 29 must not exceed the bed width.
            double totalWidth = powers.Count * square + Math.Max(0, powers.Count - 1) * gap;
            double totalHeight = speeds.Count * square + Math.Max(0, speeds.Count - 1) * gap;
            if (x0 + totalWidth > Settings.BedWidthMm || y0 + totalHeight > Settings.BedHeightMm)
            {
                summary = "Matrix does not fit inside " + Settings.BedWidthMm.ToString("0.#") + " × " +
                          Settings.BedHeightMm.ToString("0.#") + " mm. Reduce square size/range or increase steps.";
                // A grid that does not fit returns an empty list, with the reason in the summary.
                return raw;
            }

            for (int r = 0; r < speeds.Count; r++)
            {
                for (int c = 0; c < powers.Count; c++)
                {
                    // Column c starts at x0 + c·(square+gap); with c=2, square 5 and gap 2 that is
                    // X=24. Passes are truncated by the cast, so 2.7 becomes 2.
                    raw.Add(new MaterialTestCell
                    {
                        X = x0 + c * (square + gap),
                        Y = y0 + r * (square + gap),
                        Size = square,
                        PowerPercent = powers[c],
                        FeedMmMin = speeds[r],
                        Passes = (int)_testPasses.Value
                    });
                }
            }

            summary = powers.Count + " power × " + speeds.Count + " speed = " + raw.Count +
                " tests • matrix " + totalWidth.ToString("0.#") + "×" + totalHeight.ToString("0.#") + " mm • " +
                "cell " + square.ToString("0.#") + "×" + square.ToString("0.#") + " • gap " + gap.ToString("0.#") +
                " • Power " + p0.ToString("0") + "-" + p1.ToString("0") + "% step " + ps.ToString("0") +
                " • Speed " + s0.ToString("0") + "-" + s1.ToString("0") + " step " + ss.ToString("0");

            return raw;
        }
    }
}
