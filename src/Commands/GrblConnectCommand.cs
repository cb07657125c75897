/*
 * Interactive Rhino command that asks the user for a serial port, checks it against the ports
 * currently listed, then opens it and starts controller identification. The prompt's default comes
 * from the saved preferred port. It uses the listed port's own spelling when the two match
 * case-insensitively. The user's answer must match a listed port, again ignoring case, before
 * anything is opened. A successful result only means that opening the port and starting the probe
 * did not throw. The controller's identity is still unknown at that point.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using RhinoLaserGRBL.Controllers;

namespace RhinoLaserGRBL.Commands
{
    public sealed class GrblConnectCommand : Command
    {
        public override string EnglishName => "GRBLConnect";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoLaserGRBLPlugin plugin = RhinoLaserGRBLPlugin.Instance;
            string[] available = RhinoLaserGRBLPlugin.ConnectionPorts;
            if (available.Length == 0)
            {
                RhinoApp.WriteLine("No COM ports found.");
                return Result.Failure;
            }

            // When no listed port matches, the raw preferred value is still offered as the
            // default. The availability check below then rejects it if the user accepts it.
            string startingPort = plugin.LaserSettings.PreferredPort;
            string defaultPort = string.Empty;
            foreach (string port in available)
            {
                if (string.Equals(port, startingPort, System.StringComparison.OrdinalIgnoreCase))
                {
                    defaultPort = port;
                    break;
                }
            }
            if (string.IsNullOrWhiteSpace(defaultPort))
                defaultPort = startingPort;

            GetString gs = new GetString();
            gs.SetCommandPrompt("Laser controller COM port name");
            gs.SetDefaultString(defaultPort);
            gs.Get();
            // A cancelled or otherwise unsuccessful prompt passes the prompt's own result straight
            // back to Rhino.
            if (gs.CommandResult() != Result.Success)
                return gs.CommandResult();

            string selectedPort = gs.StringResult();
            bool selectedPortAvailable = false;
            foreach (string port in available)
            {
                if (string.Equals(port, selectedPort, System.StringComparison.OrdinalIgnoreCase))
                {
                    selectedPortAvailable = true;
                    break;
                }
            }

            if (!selectedPortAvailable)
            {
                RhinoApp.WriteLine("Selected port is not currently available: " + selectedPort);
                return Result.Failure;
            }

            try
            {
                Diagnostics.AppLog.Info("Explicit GRBLConnect port selected by user: " + selectedPort);
                // The detector is reset before the port opens, so lines from the new connection
                // are not merged into an identity from an earlier one. The detector's
                // last-recognized identity is kept.
                plugin.ControllerDetector.Reset();
                plugin.Connection.Connect(selectedPort, plugin.LaserSettings.BaudRate);
                plugin.BeginControllerIdentificationProbe();
                RhinoApp.WriteLine("Opened " + selectedPort + " at " + plugin.LaserSettings.BaudRate + " baud. Controller identification is in progress; no laser command has been sent yet.");
                return Result.Success;
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("Controller connection failed: " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
