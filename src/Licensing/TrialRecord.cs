using System;

namespace RhinoLaserGRBL.Licensing;

/// <summary>
/// The trial marker TrialStore keeps in its protected file and registry copy. Pure data: the
/// store merges the copies, and LicenseManager decides what the dates mean and moves
/// LastSeenUtc forward.
/// </summary>
internal sealed class TrialRecord
{
    public DateTime FirstRunUtc { get; set; }
    /// <summary>
    /// Latest time the trial was checked; a clock earlier than this is treated as rolled back.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }
    public string MachineId { get; set; }
}
