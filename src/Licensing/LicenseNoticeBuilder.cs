using System.Globalization;

namespace RhinoLaserGRBL.Licensing;

/// <summary>
/// Decides the startup license popup from a status: nothing for an Active license, Info during
/// the trial (Warning in its last days), Warning when an update is required, Critical when
/// machine control is blocked.
/// </summary>
internal static class LicenseNoticeBuilder
{
    /// <summary>
    /// From this many days left the trial notice becomes a Warning.
    /// </summary>
    private const int TrialWarningDays = 3;

    /// <summary>
    /// Never returns null; the panel dereferences the result directly.
    /// </summary>
    public static LicenseNotice Build(LicenseStatus status)
    {
        if (status == null)
            return Notice(LicenseNoticeSeverity.Critical, "RhinoLaserGRBL license",
                "The license state could not be determined. Machine control is disabled.");

        switch (status.State)
        {
            case LicenseState.Active:
                return new LicenseNotice { ShouldShow = false, Severity = LicenseNoticeSeverity.None, Title = "RhinoLaserGRBL license" };

            case LicenseState.Trial:
                string ends = status.TrialEndsUtc.HasValue
                    ? " It ends on " + status.TrialEndsUtc.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."
                    : string.Empty;
                if (status.TrialDaysRemaining <= TrialWarningDays)
                    return Notice(LicenseNoticeSeverity.Warning, "RhinoLaserGRBL trial ending",
                        "The free trial has " + Days(status.TrialDaysRemaining) + " left." + ends +
                        " Import a signed license to keep controlling the laser after the trial.");
                return Notice(LicenseNoticeSeverity.Info, "RhinoLaserGRBL free trial",
                    "You are using the " + LicensePolicy.TrialDays + "-day free trial with all features: " +
                    Days(status.TrialDaysRemaining) + " left." + ends);

            case LicenseState.UpdateRequired:
                return Notice(LicenseNoticeSeverity.Warning, "RhinoLaserGRBL update entitlement",
                    status.Summary + " Machine control is disabled in this version until the license is renewed.");

            case LicenseState.Expired:
                // A blank LicenseId means there is no installed license, so it is the trial that ended.
                bool trial = string.IsNullOrWhiteSpace(status.LicenseId);
                return Notice(LicenseNoticeSeverity.Critical, trial ? "RhinoLaserGRBL trial ended" : "RhinoLaserGRBL license expired",
                    status.Summary + (trial
                        ? " Machine control is disabled until a signed license is imported."
                        : " Machine control is disabled until a renewed license is imported."));

            default:
                return Notice(LicenseNoticeSeverity.Critical, "RhinoLaserGRBL license check required",
                    status.Summary + " Machine control is disabled until this is resolved.");
        }
    }

    private static LicenseNotice Notice(LicenseNoticeSeverity severity, string title, string message)
        => new LicenseNotice { ShouldShow = true, Severity = severity, Title = title, Message = message };

    private static string Days(int days) => days == 1 ? "1 day" : days.ToString(CultureInfo.InvariantCulture) + " days";
}
