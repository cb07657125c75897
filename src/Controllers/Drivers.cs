/*
 * Controller wrappers that forward every operation to one shared GrblConnection. The four concrete
 * classes differ only in the name they report. Pause maps to a feed hold and Reset to a soft reset
 * on the connection.
 */
using System;
using RhinoLaserGRBL.GRBL;

namespace RhinoLaserGRBL.Controllers
{
    internal abstract class Grbl11ControllerBase : IMachineController
    {
        protected readonly GrblConnection Connection;
        public abstract string Name { get; }

        protected Grbl11ControllerBase(GrblConnection connection)
        {
            // A null connection is rejected at construction, so every later member can use
            // Connection without a check.
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public bool IsConnected { get { return Connection.IsConnected; } }
        public string Endpoint { get { return Connection.PortName; } }
        /// <summary>
        /// Both events pass add and remove straight through, so handlers are attached to the
        /// connection itself, not to the wrapper.
        /// </summary>
        public event Action<string> LineReceived { add { Connection.LineReceived += value; } remove { Connection.LineReceived -= value; } }
        public event Action<GrblStatus> StatusReceived { add { Connection.StatusReceived += value; } remove { Connection.StatusReceived -= value; } }

        public void Connect(string endpoint, int baudRate) { Connection.Connect(endpoint, baudRate); }
        public void Disconnect() { Connection.Disconnect(); }
        public void SendLine(string command) { Connection.SendLine(command); }
        public void RequestStatus() { Connection.RequestStatus(); }
        public void LaserOff() { Connection.LaserOff(); }
        public void Pause() { Connection.FeedHold(); }
        public void Resume() { Connection.Resume(); }
        public void Reset() { Connection.SoftReset(); }
        /// <summary>
        /// Does nothing here, so disposing a wrapper leaves the shared connection as it was.
        /// </summary>
        public virtual void Dispose() { }
    }

    internal sealed class Grbl11Controller : Grbl11ControllerBase
    {
        public Grbl11Controller(GrblConnection connection) : base(connection) { }
        public override string Name { get { return "GRBL 1.1"; } }
    }

    internal sealed class GenericGrblController : Grbl11ControllerBase
    {
        public GenericGrblController(GrblConnection connection) : base(connection) { }
        public override string Name { get { return "GRBL-compatible"; } }
    }

    internal sealed class GrblHalController : Grbl11ControllerBase
    {
        public GrblHalController(GrblConnection connection) : base(connection) { }
        public override string Name { get { return "grblHAL"; } }
    }

    internal sealed class FluidNcController : Grbl11ControllerBase
    {
        public FluidNcController(GrblConnection connection) : base(connection) { }
        public override string Name { get { return "FluidNC"; } }
    }
}
