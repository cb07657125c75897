/*
 * Lists the controller firmware families and the contract a machine connection exposes: connect to
 * an endpoint at a baud rate, send lines, control the job, and raise events for received text and
 * parsed status.
 */
using System;
using RhinoLaserGRBL.GRBL;

namespace RhinoLaserGRBL.Controllers
{
    internal enum ControllerFamily
    {
        Unknown,
        Grbl11,
        GrblHal,
        FluidNC,
        GrblCompatible
    }

    internal interface IMachineController : IDisposable
    {
        string Name { get; }
        bool IsConnected { get; }
        string Endpoint { get; }

        event Action<string> LineReceived;
        event Action<GrblStatus> StatusReceived;

        void Connect(string endpoint, int baudRate);
        void Disconnect();
        void SendLine(string command);
        void RequestStatus();
        void LaserOff();
        void Pause();
        void Resume();
        void Reset();
    }
}
