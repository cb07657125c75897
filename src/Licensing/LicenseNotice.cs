namespace RhinoLaserGRBL.Licensing;

/// <summary>
/// The once-per-session license popup, or ShouldShow false when there is nothing to say.
/// Message excludes the "Open TOOLS → LICENSE" sentence, which the panel appends.
/// </summary>
internal sealed class LicenseNotice
{
    public bool ShouldShow { get; init; }
    public LicenseNoticeSeverity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
