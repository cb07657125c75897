/*
 * Handles the panel's motion and streaming feedback: homing, jogging, returning to X0 Y0, the bed
 * and head overlays, log export and the streamer callbacks. Motion commands reach Connection only
 * after guard checks on the connection, the GRBL identity, the machine state and the pending
 * flags. The streamer's running state and the cancel and homing flags also drive
 * UpdatePrimaryButtonState, which each streamer callback calls after changing state. The callbacks
 * move their work to the UI thread with AsyncInvoke before touching controls.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.Toolpath;
using System;

namespace RhinoLaserGRBL.UI;

public sealed partial class LaserPanel : Panel
{
    /// <summary>
    /// Guards run in order: connection, verified GRBL identity, homing support, the profile's
    /// homing setting, then no job, cancel, re-arm or homing in progress. Only then is the user
    /// asked to confirm.
    /// </summary>
    private void HomeMachine(object sender, EventArgs e)
    {
        if (!Connection.IsConnected)
        {
            MessageBox.Show("Controller is not connected.", "HOME MACHINE", MessageBoxType.Information);
            return;
        }

        ControllerIdentity id = ControllerDetector.Identity;
        if (!id.IsGrblCompatible)
        {
            MessageBox.Show("Controller has not been verified as GRBL-compatible.", "HOME MACHINE", MessageBoxType.Information);
            return;
        }

        // A null Capabilities does not block homing; only an explicit false does.
        if (id.Capabilities is not null && !id.Capabilities.HomingCommand)
        {
            MessageBox.Show("This controller profile does not support the standard GRBL homing command.", "HOME MACHINE", MessageBoxType.Information);
            return;
        }

        if (!Settings.HomingEnabled)
        {
            MessageBox.Show(
                "This machine profile is set to Manual Origin / No Homing. Enable 'Homing / limit switches' only for a machine that physically has correctly configured homing switches.",
                "HOME MACHINE",
                MessageBoxType.Information);
            return;
        }

        if (_streamer.IsRunning || _cancelPending || _rearmPending || _homingPending)
        {
            MessageBox.Show("Stop the current machine operation first.", "HOME MACHINE", MessageBoxType.Information);
            return;
        }

        DialogResult result = MessageBox.Show(
            "Run the GRBL homing cycle ($H)?\n\nUse this only when the machine has physical homing switches and GRBL homing is correctly configured.",
            "HOME MACHINE",
            MessageBoxButtons.YesNo,
            MessageBoxType.Warning,
            MessageBoxDefaultButton.Default);
        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // The laser is switched off and power set to zero before the reset and homing.
            Connection.SendLine("M5");
            Connection.SendLine("S0");
            // Clearing the origin and marking homing as pending disables Frame and Start until the
            // origin is set and the reference is Ready again. _homingCommandSent false records
            // that $H still has to follow the reset.
            _originSet = false;
            _referenceState = MachineReferenceState.Homing;
            _homingPending = true;
            _homingCommandSent = false;
            _jobInfo.Text = "HOMING • RESETTING CONTROLLER";
            _progressState.Text = "HOMING";

            // Reset the controller state without issuing a line that would need
            // an immediate ACK; the actual homing command is sent after the reset.
            Connection.SoftReset();
            AppLog.Info("HOME MACHINE requested; soft reset sent before $H.");
        }
        catch (Exception ex)
        {
            // Undo the pending flags so that a failed request does not leave Frame and Start
            // disabled or homing stuck as in progress.
            _homingPending = false;
            _homingCommandSent = false;
            _referenceState = MachineReferenceState.Unknown;
            AppLog.Error("HOME MACHINE failed.", ex);
            MessageBox.Show(ex.Message, "HOME MACHINE", MessageBoxType.Information);
        }
    }

    private void UpdatePrimaryButtonState()
    {
        if (_frameButton is null || _startButton is null || _pauseButton is null || _cancelButton is null)
        {
            return;
        }

        // Frame and Start need all of these: a verified GRBL connection, an origin with a Ready
        // reference state, an Idle status report, no running stream, and no cancel or homing
        // pending.
        bool connected = Connection.IsConnected && ControllerDetector.Identity.IsGrblCompatible;
        bool originSet = _originSet && _referenceState == MachineReferenceState.Ready;
        // Before any status report arrives, _lastStatus is null, which counts as not idle.
        bool idle = _lastStatus is not null && _lastStatus.IsIdle;
        bool running = _streamer.IsRunning;

        _frameButton.Enabled = connected && originSet && idle && !running && !_cancelPending && !_homingPending;
        _startButton.Enabled = _frameButton.Enabled;
        // Pause and Cancel depend only on whether the streamer is running.
        _pauseButton.Enabled = running;
        _cancelButton.Enabled = running;
    }

    private void RefreshWorkspaceFromSettings(bool recreateDocumentBed)
    {
        // The bed is at least 10 mm in each direction, so the image inputs below always get a
        // usable maximum.
        double width = Math.Max(10, Settings.BedWidthMm);
        double height = Math.Max(10, Settings.BedHeightMm);
        _workspaceConduit.Configure(width, height);
        _jobInfo.Text = $"Workspace {width:0.#} × {height:0.#} mm";

        _imageX.MaxValue = width;
        _imageY.MaxValue = height;
        _imageWidth.MaxValue = Math.Max(5, width);
        // When the bed shrinks, image placement values above the new limits are pulled down to
        // them.
        if (_imageX.Value > width)
        {
            _imageX.Value = width;
        }

        if (_imageY.Value > height)
        {
            _imageY.Value = height;
        }

        if (_imageWidth.Value > width)
        {
            _imageWidth.Value = width;
        }

        if (recreateDocumentBed)
        {
            try
            {
                RhinoDoc document = RhinoDoc.ActiveDoc;
                if (document is not null)
                {
                    // The document's bed geometry is rebuilt only on request. A failure is logged,
                    // and the overlay and inputs stay updated.
                    RhinoLaserGRBL.Commands.LaserBedCommand.SyncWorkspace(document, Settings);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to synchronize document workspace geometry.", ex);
            }
        }

        // Redraw errors are ignored because the settings change has already been applied.
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    private void ToggleWorkspaceOverlay(object sender, EventArgs e)
    {
        // The bed overlay is shown and hidden by enabling or disabling the conduit itself.
        _workspaceConduit.Enabled = !_workspaceConduit.Enabled;
        if (_showBedButton is not null)
        {
            _showBedButton.Text = UiSymbols.Workspace + (_workspaceConduit.Enabled ? "  HIDE BED" : "  SHOW BED");
        }

        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    private void ToggleHeadOverlay(object sender, EventArgs e)
    {
        _headOverlayVisible = !_headOverlayVisible;
        // Hiding clears the marker at once. Showing it again draws nothing until a later Update
        // call passes visible as true.
        if (!_headOverlayVisible)
        {
            _headConduit.Hide();
        }

        if (_showHeadButton is not null)
        {
            _showHeadButton.Text = UiSymbols.Target + (_headOverlayVisible ? "  HIDE HEAD" : "  SHOW HEAD");
        }

        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    private void ExportDiagnosticLog(object sender, EventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Title = "Export RhinoLaserGRBL Diagnostic Log",
            FileName = "RhinoLaserGRBL-diagnostic.log"
        };

        dialog.Filters.Add(new FileFilter("Log files", ".log", ".txt"));
        // Cancelling the dialog exports nothing and shows no message.
        if (dialog.ShowDialog(this) != DialogResult.Ok)
        {
            return;
        }

        bool exported = AppLog.ExportCurrentLog(dialog.FileName);
        MessageBox.Show(
            exported ? "Diagnostic log exported." : "No diagnostic log was available to export.",
            "RhinoLaserGRBL",
            MessageBoxType.Information);
    }

    private void Jog(double dx, double dy, double feed)
    {
        if (!ReadyForMotion("Move"))
        {
            return;
        }

        // Bounds are checked on the absolute target from the last status, with a 0.001 mm
        // tolerance. At WorkX 295 on a 300 mm bed, dx 10 gives 305 and is refused, while dx 5.0005
        // gives 300.0005 and passes.
        double targetX = _lastStatus.WorkX + dx;
        double targetY = _lastStatus.WorkY + dy;
        if (targetX < -0.001 || targetY < -0.001 || targetX > Settings.BedWidthMm + 0.001 || targetY > Settings.BedHeightMm + 0.001)
        {
            MessageBox.Show(
                $"Movement would leave the {Settings.BedWidthMm:0.#} × {Settings.BedHeightMm:0.#} mm workspace.",
                "Move",
                MessageBoxType.Information);
            return;
        }

        // G91 makes the jog relative and G21 sets millimetres; only the delta is sent, and the
        // absolute target is used only for the check. Invariant numbers, so a decimal-comma
        // locale still sends valid G-code.
        string line = FormattableString.Invariant($"$J=G91G21X{dx:0.###}Y{dy:0.###}F{feed:0.###}");
        try
        {
            Connection.SendLine(line);
        }
        catch (Exception ex)
        {
            AppLog.Error("Jog failed.", ex);
            MessageBox.Show("Jog failed: " + ex.Message, "Move", MessageBoxType.Error);
        }
    }

    /// <summary>
    /// Moves back to work X0 Y0 instead of running the homing cycle. It sends laser off and S0
    /// first, then absolute millimetre mode so that X0 Y0 is a position and not a delta, then a G1
    /// at the travel feed.
    /// </summary>
    private void GoHome(object sender, EventArgs e)
    {
        if (!ReadyForMotion("Home"))
        {
            return;
        }

        try
        {
            Connection.SendLine("M5");
            Connection.SendLine("S0");
            Connection.SendLine("G90");
            Connection.SendLine("G21");
            Connection.SendLine(FormattableString.Invariant($"G1 X0 Y0 F{Settings.TravelFeedMmMin:0.###}"));
        }
        catch (Exception ex)
        {
            AppLog.Error("Return to X0 Y0 failed.", ex);
            MessageBox.Show("Return to X0 Y0 failed: " + ex.Message, "Home", MessageBoxType.Error);
        }
    }

    private void OnTelemetry(GrblStreamSnapshot snapshot)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            // Percent is ACKed lines over total lines, rounded and clamped to 0..100, and 0 when
            // the total is unknown. For example, 37 of 120 gives 30.8, shown as 31.
            int total = snapshot.TotalLines;
            int accepted = snapshot.AcceptedLines;
            int percent = total <= 0 ? 0 : Math.Max(0, Math.Min(100, (int)Math.Round(accepted * 100.0 / total)));
            _progress.Value = percent;
            if (_pauseButton is not null)
            {
                _pauseButton.Text = snapshot.IsPaused ? UiSymbols.Play + "  RESUME" : UiSymbols.Pause + "  PAUSE";
            }

            UpdatePrimaryButtonState();
            // Tab index 2 labels the run TEST and index 3 labels it IMAGE. Any other tab reports
            // JOB, and a pause overrides all of them.
            string modeLabel = snapshot.IsPaused ? "PAUSED" : _tabs.SelectedIndex == 2 ? "TEST" : _tabs.SelectedIndex == 3 ? "IMAGE" : "JOB";
            _progressState.Text =
                modeLabel + " • " + percent + "% • ACK " + accepted + "/" + total +
                " • SENT " + snapshot.SentLines + " • RX " + snapshot.BufferedBytes + "/" + snapshot.RxBudgetBytes +
                JobTimingText(percent);

            _streamDiagnostics.Text =
                "Queued " + snapshot.QueuedLines +
                " • In-flight " + snapshot.BufferedLines +
                " • RX " + snapshot.BufferedBytes + "/" + snapshot.RxBudgetBytes +
                " • Sent " + snapshot.SentLines + "/" + total +
                " • ACK " + accepted;
        });
    }

    private void OnAccepted()
    {
        Application.Instance.AsyncInvoke(() =>
        {
            // Send nothing more; keep polling until the controller returns to Idle.
            _waitingIdleCompletion = true;
            if (_pauseButton is not null)
            {
                _pauseButton.Text = UiSymbols.Pause + "  PAUSE";
            }

            UpdatePrimaryButtonState();
            _jobInfo.Text = "FINISHING • RETURN HOME";
            _progressState.Text = "FINISHING • waiting for machine";

            // A failing status request is ignored; the wait for Idle relies on later status
            // reports.
            try
            {
                Connection.RequestStatus();
            }
            catch
            {
            }
        });
    }

    private void OnFailed(string error)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            _pendingDoneIds.Clear();
            if (_pauseButton is not null)
            {
                _pauseButton.Text = UiSymbols.Pause + "  PAUSE";
            }

            UpdatePrimaryButtonState();
            _jobInfo.Text = "ERROR • " + error;
            _progressState.Text = "ERROR";
            // Switching the laser off is best effort. An exception here is swallowed so the error
            // text above stays in place.
            try
            {
                Connection.LaserOff();
            }
            catch
            {
            }
        });
    }

    private void OnGlobalActionVisibilityChanged(object s, EventArgs e) { UpdateGlobalActionVisibility(); }
    /// <summary>
    /// The wizard handler is called with a null sender and empty event args.
    /// </summary>
    private void OpenFirstRunWizard() { ShowFirstRunWizard(null, EventArgs.Empty); }
}
