using System;

namespace RhinoLaserGRBL;

/// <summary>
/// Constants here feed the session log, the load message, the ABOUT page and the support report;
/// DisplayVersion joins Version and Stage with one space.
/// </summary>
internal static class ProductInfo
{
    public const string Name = "RhinoLaserGRBL";
    public const string Version = "1.0.1";
    public const string Stage = "UI RC2.4 • Workspace + Profile Sync";
    public const string DisplayVersion = Version + " " + Stage;
    public const string Description = "Controller-aware laser control and toolpath generation for Rhinoceros 8";
    public const string Workflow = "Design → Prepare → Preview → Send → Machine";
    public static readonly DateTime ReleaseDateUtc = new DateTime(2026, 9, 19, 0, 0, 0, DateTimeKind.Utc);
}
