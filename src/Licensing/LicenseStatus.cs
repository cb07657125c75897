using System;

namespace RhinoLaserGRBL.Licensing;

/// <summary>
/// One evaluation of the license or trial, as shown in the LICENSE page, the header and the
/// support report. Init-only, so the snapshot the manager hands out cannot be edited into an
/// Active state by a caller.
/// </summary>
internal sealed class LicenseStatus
{
    public LicenseState State { get; init; } = LicenseState.Invalid;
    /// <summary>
    /// One readable sentence; for Invalid and Expired it says why.
    /// </summary>
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// INDIVIDUAL, STUDIO or BUSINESS for a license; empty for the trial.
    /// </summary>
    public string Edition { get; init; } = string.Empty;
    /// <summary>
    /// This computer's id, for the user to quote in a license request.
    /// </summary>
    public string MachineId { get; init; } = string.Empty;
    public string LicenseId { get; init; } = string.Empty;
    /// <summary>
    /// Whole days left, counting a started day as a full one, so the last day shows 1, not 0.
    /// </summary>
    public int TrialDaysRemaining { get; init; }
    public DateTime? TrialEndsUtc { get; init; }
    /// <summary>
    /// Null means perpetual.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }
    public int LicenseDaysRemaining { get; init; }
    /// <summary>
    /// End of update entitlement; null means the license sets no limit.
    /// </summary>
    public DateTime? MaintenanceUntilUtc { get; init; }
    public int MaintenanceDaysRemaining { get; init; }
    /// <summary>
    /// Zero when the license does not state a seat count.
    /// </summary>
    public int MaxActivations { get; init; }

    /// <summary>
    /// Derived from State, never stored, so no other flag can open motion: only a running trial
    /// or an Active license may move the machine.
    /// </summary>
    public bool CanOperateMachine => State == LicenseState.Active || (State == LicenseState.Trial && TrialDaysRemaining > 0);
}
