/*
 * Plain data types describing a detected controller: its family, version strings and a set of
 * capability flags with buffer sizes. ControllerDetector fills and copies these. Summary turns an
 * identity into a one-line label.
 */
namespace RhinoLaserGRBL.Controllers
{
    internal sealed class ControllerCapabilities
    {
        public bool GrblProtocol { get; set; }
        public bool RealtimeStatus { get; set; }
        public bool LaserMode { get; set; }
        public bool HomingCommand { get; set; }
        public bool SleepCommand { get; set; }
        public bool BuildInfo { get; set; }
        public bool ExtendedBuildInfo { get; set; }
        public bool NetworkTransportPossible { get; set; }
        public int PlannerBufferBlocks { get; set; }
        public int RxBufferBytes { get; set; }

        /// <summary>
        /// Baseline that ControllerDetector.ApplyFamily starts from before applying family-specific
        /// changes. The RX size defaults to 128 and the planner size to 0, which means not yet
        /// reported.
        /// </summary>
        public static ControllerCapabilities ConservativeGrbl()
        {
            return new ControllerCapabilities
            {
                GrblProtocol = true,
                RealtimeStatus = true,
                LaserMode = true,
                HomingCommand = true,
                SleepCommand = false,
                BuildInfo = true,
                ExtendedBuildInfo = false,
                NetworkTransportPossible = false,
                PlannerBufferBlocks = 0,
                RxBufferBytes = 128
            };
        }
    }

    internal sealed class ControllerIdentity
    {
        public ControllerFamily Family { get; set; }
        public string FamilyName { get; set; } = "Unknown";
        public string FirmwareVersion { get; set; } = string.Empty;
        public string BuildInfo { get; set; } = string.Empty;
        public string RawBanner { get; set; } = string.Empty;
        public ControllerCapabilities Capabilities { get; set; } = ControllerCapabilities.ConservativeGrbl();

        public bool IsRecognized { get { return Family != ControllerFamily.Unknown; } }
        /// <summary>
        /// Reads the protocol flag rather than Family. An Unknown identity built by
        /// ControllerDetector reports false here.
        /// </summary>
        public bool IsGrblCompatible { get { return Capabilities != null && Capabilities.GrblProtocol; } }
        /// <summary>
        /// Missing parts are left out. For example family "GRBL 1.1", version "1.1h", RX 128 and
        /// planner 15 give "GRBL 1.1 1.1h • RX 128 • planner 15", while zero sizes drop their
        /// segments.
        /// </summary>
        public string Summary
        {
            get
            {
                string version = string.IsNullOrWhiteSpace(FirmwareVersion) ? string.Empty : " " + FirmwareVersion;
                string rx = Capabilities != null && Capabilities.RxBufferBytes > 0 ? " • RX " + Capabilities.RxBufferBytes : string.Empty;
                string planner = Capabilities != null && Capabilities.PlannerBufferBlocks > 0 ? " • planner " + Capabilities.PlannerBufferBlocks : string.Empty;
                return FamilyName + version + rx + planner;
            }
        }
    }
}
