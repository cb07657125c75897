/*
 * Rhino command that asks the shared connection for a status report. It fails without sending
 * anything when the connection is not open.
 */
using Rhino;
using Rhino.Commands;

namespace RhinoLaserGRBL.Commands
{
    public sealed class GrblStatusCommand : Command
    {
        public override string EnglishName => "GRBLStatus";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var connection = RhinoLaserGRBLPlugin.Instance.Connection;
            if (!connection.IsConnected)
            {
                RhinoApp.WriteLine("GRBL is not connected.");
                return Result.Failure;
            }

            // The command returns right after the request. It prints none of the reply itself.
            connection.RequestStatus();
            return Result.Success;
        }
    }
}
