using System;
using System.Collections.Generic;
using RhinoLaserGRBL.Geometry;

namespace RhinoLaserGRBL.Settings;

/// <summary>
/// Machine and application settings plus the colour process rules, kept in one JSON file per
/// user. Load and Save never throw, because Load runs inside the plug-in constructor and Save is
/// called unguarded from UI handlers and shutdown.
/// </summary>
internal sealed class LaserSettings
{
    // Fallbacks for values that are missing, not a number or outside their range.
    private const string DefaultMachineName = "GRBL Laser";
    private const int DefaultBaudRate = 115200;
    /// <summary>
    /// GRBL's $30 default, so percentages map to S values without configuring the controller.
    /// </summary>
    private const int DefaultMaxS = 1000;
    private const double DefaultTravelFeed = 3000;
    private const double DefaultCurveTolerance = 0.05;
    private const double DefaultPathJoinTolerance = 0.01;

    public static string SettingsFilePath => UserDataFile.PathFor("settings.json");

    public string MachineName { get; set; } = DefaultMachineName;
    /// <summary>
    /// Empty until the user picks a port, so nothing is opened automatically on a fresh install.
    /// </summary>
    public string PreferredPort { get; set; } = string.Empty;
    public int BaudRate { get; set; } = DefaultBaudRate;
    public double BedWidthMm { get; set; } = LaserBed.DefaultSafeWidth;
    public double BedHeightMm { get; set; } = LaserBed.DefaultSafeHeight;
    public int MaxSValue { get; set; } = DefaultMaxS;
    public double TravelFeedMmMin { get; set; } = DefaultTravelFeed;
    public double CurveToleranceMm { get; set; } = DefaultCurveTolerance;
    public double PathJoinToleranceMm { get; set; } = DefaultPathJoinTolerance;
    public bool OptimizePath { get; set; } = true;
    /// <summary>
    /// Off by default: manual origin is the normal workflow, homing only with real switches.
    /// </summary>
    public bool HomingEnabled { get; set; }
    public bool AutoConnect { get; set; }
    /// <summary>
    /// Off by default and not exposed in the UI; clearing an alarm is left to the user.
    /// </summary>
    public bool AutoUnlockAlarm { get; set; }
    public bool FirstRunCompleted { get; set; }
    /// <summary>
    /// Seeded here because no UI adds rules; the panel edits these objects in place and saves.
    /// </summary>
    public List<ColorProcessRule> ColorRules { get; set; } = CreateDefaultRules();

    /// <summary>
    /// Reads the settings file over the current values. A missing or unreadable file gives the
    /// defaults; a file missing some members keeps the default for each of those members.
    /// </summary>
    public void Load()
    {
        try
        {
            CopyFrom(UserDataFile.TryRead(SettingsFilePath, out LaserSettings stored) ? stored : new LaserSettings());
            ValidateAndRepair();
        }
        catch (Exception ex)
        {
            Diagnostics.AppLog.Error("Settings load failed; defaults are used.", ex);
            CopyFrom(new LaserSettings());
        }
    }

    /// <summary>
    /// Writes the values as they are; the caller repairs first when it wants repaired values
    /// persisted. A failed write is logged, and the self-check detects it by the missing file.
    /// </summary>
    public void Save()
    {
        UserDataFile.TryWrite(SettingsFilePath, this);
    }

    /// <summary>
    /// Brings every value into the range the UI steppers allow, so a hand-edited or old file
    /// cannot feed the generator or a stepper a value it rejects.
    /// </summary>
    public void ValidateAndRepair()
    {
        MachineName ??= string.Empty;
        PreferredPort ??= string.Empty;
        BaudRate = Clamp(BaudRate, 1200, 1000000);
        BedWidthMm = Clamp(BedWidthMm, 10, 5000, LaserBed.DefaultSafeWidth);
        BedHeightMm = Clamp(BedHeightMm, 10, 5000, LaserBed.DefaultSafeHeight);
        MaxSValue = Clamp(MaxSValue, 1, 100000);
        TravelFeedMmMin = Clamp(TravelFeedMmMin, 500, 12000, DefaultTravelFeed);
        // Zero or negative means "unset" rather than "as fine as possible", so it takes the default.
        CurveToleranceMm = CurveToleranceMm > 0 ? Clamp(CurveToleranceMm, 0.001, 5, DefaultCurveTolerance) : DefaultCurveTolerance;
        PathJoinToleranceMm = PathJoinToleranceMm > 0 ? Clamp(PathJoinToleranceMm, 0.001, 5, DefaultPathJoinTolerance) : DefaultPathJoinTolerance;

        ColorRules ??= new List<ColorProcessRule>();
        ColorRules.RemoveAll(r => r == null);
        // There is no UI to add rules, so an empty list would leave the user with nothing to cut.
        if (ColorRules.Count == 0)
            ColorRules.AddRange(CreateDefaultRules());
        foreach (ColorProcessRule r in ColorRules)
            RepairRule(r);
    }

    private static void RepairRule(ColorProcessRule r)
    {
        r.Name ??= "Process";
        // Color.FromArgb throws outside 0..255.
        r.R = Clamp(r.R, 0, 255);
        r.G = Clamp(r.G, 0, 255);
        r.B = Clamp(r.B, 0, 255);
        r.FeedMmMin = Clamp(r.FeedMmMin, 10, 12000, 1000);
        r.PowerPercent = Clamp(r.PowerPercent, 0, 100, 0);
        r.Passes = Clamp(r.Passes, 1, 100);
        // A near-zero hatch spacing would produce an unbounded number of fill lines.
        r.FillIntervalMm = Clamp(r.FillIntervalMm, 0.03, 5, 0.2);
        r.FillAngleDeg = Clamp(r.FillAngleDeg, -180, 180, 0);
        r.KerfMm = Clamp(r.KerfMm, 0, 5, 0);
        r.LeadInMm = Clamp(r.LeadInMm, 0, 50, 0);
        r.LeadOutMm = Clamp(r.LeadOutMm, 0, 50, 0);
        // The editor uses both enums as drop-down indices, so only defined values may remain.
        if (!Enum.IsDefined(r.Mode)) r.Mode = LaserProcessMode.Line;
        if (!Enum.IsDefined(r.Kerf)) r.Kerf = KerfCompensation.Center;
    }

    /// <summary>
    /// Distinct colours, because FindRule returns the first rule whose RGB matches.
    /// </summary>
    private static List<ColorProcessRule> CreateDefaultRules() => new List<ColorProcessRule>
    {
        new ColorProcessRule { Name = "CUT", R = 255, G = 0, B = 0, Mode = LaserProcessMode.Line, FeedMmMin = 300, PowerPercent = 100, Passes = 1 },
        new ColorProcessRule { Name = "ENGRAVE", R = 0, G = 0, B = 255, Mode = LaserProcessMode.Line, FeedMmMin = 1500, PowerPercent = 30, Passes = 1 },
        new ColorProcessRule { Name = "FILL", R = 0, G = 0, B = 0, Mode = LaserProcessMode.Fill, FeedMmMin = 2000, PowerPercent = 20, Passes = 1, FillIntervalMm = 0.2 }
    };

    /// <summary>
    /// Every persisted member must be listed here, or Load would silently keep its old value.
    /// </summary>
    private void CopyFrom(LaserSettings s)
    {
        MachineName = s.MachineName;
        PreferredPort = s.PreferredPort;
        BaudRate = s.BaudRate;
        BedWidthMm = s.BedWidthMm;
        BedHeightMm = s.BedHeightMm;
        MaxSValue = s.MaxSValue;
        TravelFeedMmMin = s.TravelFeedMmMin;
        CurveToleranceMm = s.CurveToleranceMm;
        PathJoinToleranceMm = s.PathJoinToleranceMm;
        OptimizePath = s.OptimizePath;
        HomingEnabled = s.HomingEnabled;
        AutoConnect = s.AutoConnect;
        AutoUnlockAlarm = s.AutoUnlockAlarm;
        FirstRunCompleted = s.FirstRunCompleted;
        ColorRules = s.ColorRules;
    }

    private static int Clamp(int value, int min, int max) => Math.Min(max, Math.Max(min, value));

    /// <summary>
    /// NaN and infinities are not "too big" or "too small", so they take the fallback instead.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
        return Math.Min(max, Math.Max(min, value));
    }
}
