/*
 * Parses a GRBL status report such as "<Idle|MPos:1,2,3|FS:0,0>" into the state name, machine and
 * work positions, the work offset (WCO), feed and spindle. Fields are matched by prefix, and
 * unknown fields are ignored. The last WCO seen is held in a static cache shared by all parses in
 * the process. TryParse fills it when a report carries WCO and reads it when a report does not,
 * and ResetCoordinateCache, called from Connect, clears it. The missing one of the machine and
 * work positions is then derived from the other plus or minus the offset.
 */
using System.Globalization;

namespace RhinoLaserGRBL.GRBL;

internal sealed class GrblStatus
{
    /// <summary>
    /// Static and locked, because parsing runs on the serial event thread while a reset can come
    /// from Connect on another thread.
    /// </summary>
    private static readonly object CacheLock = new();
    private static bool _cachedWcoValid;
    private static double _cachedWcoX;
    private static double _cachedWcoY;
    private static double _cachedWcoZ;

    /// <summary>
    /// Holds the whole first field, which can include a substate after a colon, such as "Hold:0".
    /// </summary>
    public string State { get; private set; } = "Unknown";
    public string Raw { get; private set; } = string.Empty;
    public double MachineX { get; private set; }
    public double MachineY { get; private set; }
    public double MachineZ { get; private set; }
    public double WorkX { get; private set; }
    public double WorkY { get; private set; }
    public double WorkZ { get; private set; }
    public double WcoX { get; private set; }
    public double WcoY { get; private set; }
    public double WcoZ { get; private set; }
    public int Feed { get; private set; }
    public int Spindle { get; private set; }

    /// <summary>
    /// Clears the cached work coordinate system.
    /// </summary>
    public static void ResetCoordinateCache()
    {
        lock (CacheLock)
        {
            _cachedWcoValid = false;
            _cachedWcoX = 0;
            _cachedWcoY = 0;
            _cachedWcoZ = 0;
        }
    }

    /// <summary>
    /// Keeps only the part before the first colon, so "Hold:1" gives "Hold". A null State is
    /// treated as "Unknown".
    /// </summary>
    public string BaseState => (State ?? "Unknown").Split(':')[0];
    public bool IsAlarm => BaseState.Equals("Alarm", StringComparison.OrdinalIgnoreCase);
    public bool IsIdle => BaseState.Equals("Idle", StringComparison.OrdinalIgnoreCase);
    public bool IsHold => BaseState.Equals("Hold", StringComparison.OrdinalIgnoreCase);
    public bool IsJog => BaseState.Equals("Jog", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false unless the trimmed-free line starts with '&lt;' and ends with '&gt;', so
    /// replies such as "ok" or "error:20" are rejected. Malformed numbers become 0 instead of
    /// making the parse fail.
    /// </summary>
    public static bool TryParse(string line, out GrblStatus? status)
    {
        status = null;
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("<") || !line.EndsWith(">"))
            return false;

        var parsed = new GrblStatus { Raw = line };
        string inner = line.Substring(1, line.Length - 2);
        var parts = inner.Split('|');
        if (parts.Length == 0)
            return false;

        parsed.State = parts[0];
        bool hasMPos = false;
        bool hasWPos = false;
        bool hasWco = false;

        foreach (string part in parts)
        {
            if (part.StartsWith("MPos:"))
            {
                ParseXyz(part.Substring(5), out double x, out double y, out double z);
                parsed.MachineX = x;
                parsed.MachineY = y;
                parsed.MachineZ = z;
                hasMPos = true;
            }
            else if (part.StartsWith("WPos:"))
            {
                ParseXyz(part.Substring(5), out double x, out double y, out double z);
                parsed.WorkX = x;
                parsed.WorkY = y;
                parsed.WorkZ = z;
                hasWPos = true;
            }
            else if (part.StartsWith("WCO:"))
            {
                ParseXyz(part.Substring(4), out double x, out double y, out double z);
                parsed.WcoX = x;
                parsed.WcoY = y;
                parsed.WcoZ = z;
                hasWco = true;
            }
            else if (part.StartsWith("FS:"))
            {
                // "FS:500,1000" gives Feed 500 and Spindle 1000. Fewer than two values leave both
                // at 0, and an unparsable value becomes 0.
                var fs = part.Substring(3).Split(',');
                if (fs.Length >= 2)
                {
                    int.TryParse(fs[0], out int feed);
                    int.TryParse(fs[1], out int spindle);
                    parsed.Feed = feed;
                    parsed.Spindle = spindle;
                }
            }
        }

        // GRBL normally sends WCO only every few status reports. Cache it so a
        // status line without WCO can still be shown with the same
        // work-coordinate origin.
        if (hasWco)
        {
            // A report with WCO overwrites the cache. A report without it takes the cached offset,
            // if one is cached since the last reset, and counts as having WCO.
            lock (CacheLock)
            {
                _cachedWcoX = parsed.WcoX;
                _cachedWcoY = parsed.WcoY;
                _cachedWcoZ = parsed.WcoZ;
                _cachedWcoValid = true;
            }
        }
        else
        {
            lock (CacheLock)
            {
                if (_cachedWcoValid)
                {
                    parsed.WcoX = _cachedWcoX;
                    parsed.WcoY = _cachedWcoY;
                    parsed.WcoZ = _cachedWcoZ;
                    hasWco = true;
                }
            }
        }

        // WCO is the table-origin expressed in machine coordinates. Therefore:
        //   WPos = MPos - WCO
        //   MPos = WPos + WCO
        if (!hasWPos && hasMPos && hasWco)
        {
            // Example: MPos 100,50,0 with WCO 10,20,0 gives WPos 90,30,0.
            parsed.WorkX = parsed.MachineX - parsed.WcoX;
            parsed.WorkY = parsed.MachineY - parsed.WcoY;
            parsed.WorkZ = parsed.MachineZ - parsed.WcoZ;
        }
        else if (!hasWPos && hasMPos)
        {
            // When no offset is known at all, the work position is taken to equal the machine
            // position.
            parsed.WorkX = parsed.MachineX;
            parsed.WorkY = parsed.MachineY;
            parsed.WorkZ = parsed.MachineZ;
        }

        if (!hasMPos && hasWPos && hasWco)
        {
            // Example: WPos 90,30,0 with WCO 10,20,0 gives MPos 100,50,0.
            parsed.MachineX = parsed.WorkX + parsed.WcoX;
            parsed.MachineY = parsed.WorkY + parsed.WcoY;
            parsed.MachineZ = parsed.WorkZ + parsed.WcoZ;
        }

        status = parsed;
        return true;
    }

    /// <summary>
    /// Uses the invariant culture so '.' is always read as the decimal point, whatever the OS
    /// locale. Missing or unparsable axes stay 0, so "1.5,2" gives x 1.5, y 2, z 0.
    /// </summary>
    private static void ParseXyz(string value, out double x, out double y, out double z)
    {
        x = y = z = 0;
        var parts = value.Split(',');
        if (parts.Length > 0)
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
        if (parts.Length > 1)
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        if (parts.Length > 2)
            double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
    }
}
