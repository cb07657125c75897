/*
 * Rhino command that prints the serial port names returned by GrblConnection. It succeeds even
 * when none are found.
 */
using Rhino;
using Rhino.Commands;
using RhinoLaserGRBL.GRBL;

namespace RhinoLaserGRBL.Commands
{
    public sealed class GrblPortsCommand : Command
    {
        public override string EnglishName => "GRBLPorts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string[] ports = GrblConnection.GetPortNames();
            RhinoApp.WriteLine(ports.Length == 0 ? "No COM ports found." : "COM ports: " + string.Join(", ", ports));
            return Result.Success;
        }
    }
}
