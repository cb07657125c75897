/*
 * The plugin holds one connection, one settings object, one controller detector and one license
 * manager for the session. Settings load at construction and save on shutdown. Every received line
 * goes to the detector, and each identity change rebuilds the driver through the factory; a
 * generic GRBL driver is used until then. After a connection opens, callers start the
 * identification probe. It sends status and build-info requests, then retries on a one-shot timer
 * until a known family is reported, the fifth tick arrives, or the port changes. Shutdown stops
 * the probe, requests laser off if connected, saves settings and disposes the connection.
 */
using System;
using System.Threading;
using Eto.Drawing;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.GRBL;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Settings;
using RhinoLaserGRBL.UI;

namespace RhinoLaserGRBL;

public class RhinoLaserGRBLPlugin : PlugIn
{
    public static RhinoLaserGRBLPlugin Instance { get; private set; }

    internal GrblConnection Connection { get; } = new GrblConnection();
    internal LaserSettings LaserSettings { get; } = new LaserSettings();
    internal ControllerDetector ControllerDetector { get; } = new ControllerDetector();
    internal ControllerIdentity ControllerIdentity => ControllerDetector.Identity;
    internal LicenseManager Licensing { get; } = new LicenseManager();
    /// <summary>
    /// Only the IdentityChanged handler replaces this; if the factory throws, the previous driver
    /// stays in use.
    /// </summary>
    internal IMachineController ControllerDriver { get; private set; }
    private System.Threading.Timer _controllerProbeTimer;
    private readonly object _probeSync = new object();
    private int _controllerProbeAttempt;
    /// <summary>
    /// Each start or stop raises this number. Timer callbacks carry the number they were created
    /// with and return without acting when it no longer matches, so a tick already queued when a
    /// probe is replaced or stopped does nothing.
    /// </summary>
    private int _controllerProbeGeneration;
    private string _controllerProbePort = string.Empty;

    internal static string[] ConnectionPorts => GrblConnection.GetPortNames();

    public RhinoLaserGRBLPlugin()
    {
        Instance = this;
        LaserSettings.Load();

        ControllerDriver = new GenericGrblController(Connection);
        ControllerDetector.IdentityChanged += identity =>
        {
            try
            {
                ControllerDriver = ControllerDriverFactory.Create(identity, Connection);
                AppLog.Info("Controller selected: " + identity.Summary);
            }
            catch (Exception ex)
            {
                AppLog.Error("Controller driver selection failed.", ex);
            }
        };

        Connection.LineReceived += line =>
        {
            // Detector failures are caught so that error and alarm logging still runs for the same
            // line.
            try { ControllerDetector.Observe(line); }
            catch (Exception ex) { AppLog.Error("Controller identification parser failed.", ex); }

            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("ALARM:", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Warn("GRBL > " + line);
            }
        };
    }

    internal void BeginControllerIdentificationProbe()
    {
        if (!Connection.IsConnected) return;

        int generation;
        lock (_probeSync)
        {
            // A restart disposes any earlier timer and resets the attempt count before taking a
            // new generation.
            if (_controllerProbeTimer != null)
            {
                try { _controllerProbeTimer.Dispose(); } catch { }
                _controllerProbeTimer = null;
            }
            _controllerProbeAttempt = 0;
            _controllerProbePort = Connection.PortName ?? string.Empty;
            generation = ++_controllerProbeGeneration;
        }

        // Read-only controller identification commands.
        try { Connection.RequestStatus(); }
        catch (Exception ex) { AppLog.Warn("Initial controller status probe failed: " + ex.Message); }
        try { Connection.RequestBuildInfo(); }
        catch (Exception ex) { AppLog.Warn("Initial controller $I probe failed: " + ex.Message); }

        lock (_probeSync)
        {
            // Between the two locks, a stop or another start may have raised the generation; in
            // that case no timer is created for this outdated run.
            if (generation != _controllerProbeGeneration) return;
            // The first tick comes after 350 ms, and the timer fires only once (period Infinite);
            // each tick re-arms itself with Change.
            _controllerProbeTimer = new System.Threading.Timer(ControllerProbeTick, generation, 350, Timeout.Infinite);
        }
        AppLog.Info("Controller identification handshake started on " + _controllerProbePort + " (read-only ? + $I retries).");
    }

    private void ControllerProbeTick(object state)
    {
        // A state that is not an int becomes -1, which fails the generation check, so the tick
        // exits.
        int generation = state is int value ? value : -1;
        string port;
        int attempt;
        lock (_probeSync)
        {
            if (generation != _controllerProbeGeneration || _controllerProbeTimer == null) return;
            port = _controllerProbePort;
            attempt = ++_controllerProbeAttempt;
        }

        // The port name is compared case-insensitively; a disconnect or a switch to another port
        // ends the probe.
        if (!Connection.IsConnected || !string.Equals(Connection.PortName, port, StringComparison.OrdinalIgnoreCase))
        { StopControllerProbe(generation); return; }

        var identity = ControllerDetector.Identity;
        if (identity != null && (identity.Family == ControllerFamily.Grbl11
            || identity.Family == ControllerFamily.GrblHal
            || identity.Family == ControllerFamily.FluidNC))
        {
            AppLog.Info("Controller identification complete: " + identity.Summary);
            StopControllerProbe(generation);
            return;
        }

        // Ticks with attempts 1 to 4 send retries, and attempt 5 logs the result and stops.
        // Ignoring send time, the last tick lands about 350 + 4 × 500 = 2350 ms after the start.
        if (attempt > 4)
        {
            AppLog.Info("Controller identification handshake finished: " +
                        (identity == null ? "Unknown" : identity.Summary) +
                        ". Exact firmware banner/version was not required for safe GRBL-compatible operation.");
            StopControllerProbe(generation);
            return;
        }

        try
        {
            Connection.RequestStatus();
            Connection.RequestBuildInfo();
            AppLog.Info("Controller identification retry " + attempt + "/4 on " + port + ".");
        }
        catch (Exception ex) { AppLog.Warn("Controller identification retry failed: " + ex.Message); }

        lock (_probeSync)
        {
            if (generation == _controllerProbeGeneration && _controllerProbeTimer != null)
            {
                // The timer is re-armed only while this run is still current; a stop in the
                // meantime has already disposed it.
                try { _controllerProbeTimer.Change(500, Timeout.Infinite); }
                catch { }
            }
        }
    }

    private void StopControllerProbe(int generation = -1)
    {
        lock (_probeSync)
        {
            // The default of -1 stops whatever probe is running, while a tick passes its own
            // generation so it cannot stop a newer probe.
            if (generation >= 0 && generation != _controllerProbeGeneration) return;
            // The generation is raised even when no timer exists, which voids any callback already
            // in flight.
            _controllerProbeGeneration++;
            if (_controllerProbeTimer != null)
            {
                try { _controllerProbeTimer.Dispose(); } catch { }
                _controllerProbeTimer = null;
            }
        }
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(LaserPanel), "Rhino Laser", null);
        AppLog.StartSession(ProductInfo.DisplayVersion);
        Licensing.Initialize();
        AppLog.Info("License state: " + Licensing.Status.Summary);
        AppLog.Info(ProductInfo.Name + " " + ProductInfo.DisplayVersion + " loaded.");
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        // The probe is stopped first so that no tick sends requests while the connection is being
        // disposed.
        StopControllerProbe();
        try
        {
            // Best-effort safety shutdown.
            if (Connection.IsConnected)
            {
                Connection.LaserOff();
                AppLog.Info("Shutdown safety: laser OFF requested.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Shutdown laser-off warning: " + ex.Message);
        }

        // Settings are saved before the connection is disposed, and this still happens when the
        // laser-off request failed.
        LaserSettings.Save();
        Connection.Dispose();
        AppLog.Info(ProductInfo.Name + " shutdown complete.");
        AppLog.EndSession();
        base.OnShutdown();
    }
}
