/*
 * Turns G-code text into Rhino line objects that preview a laser toolpath, each tagged with a user
 * string so Clear can find and delete them later. Draw first removes any earlier preview, then
 * walks the lines once. It tracks the position, laser arming from M3/M4/M5 and the last S value,
 * and adds one coloured segment per XY move. Burning feed moves are orange-red and all other moves
 * are blue.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RhinoLaserGRBL.Toolpath;

internal static class ToolpathPreviewService
{
    private const string PreviewKey = "RhinoLaserGRBL.ToolpathPreview";
    /// <summary>
    /// Captures an X or Y letter and a signed number such as X-12.5, with at least one digit before
    /// any decimal point.
    /// </summary>
    private static readonly Regex AxisRegex = new("([XY])\\s*(-?\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static int Clear(RhinoDoc doc)
    {
        if (doc is null)
        {
            return 0;
        }

        // Ids are gathered first and deleted afterwards, so the object table is not changed while
        // it is being enumerated.
        List<Guid> ids = new();
        foreach (RhinoObject obj in doc.Objects.FindByObjectType(ObjectType.Curve))
        {
            if (obj is not null && string.Equals(obj.Attributes.GetUserString(PreviewKey), "1", StringComparison.Ordinal))
            {
                ids.Add(obj.Id);
            }
        }

        foreach (Guid id in ids)
        {
            doc.Objects.Delete(id, true);
        }

        if (ids.Count > 0)
        {
            doc.Views.Redraw();
        }

        return ids.Count;
    }

    public static int Draw(RhinoDoc doc, IEnumerable<string> lines)
    {
        if (doc is null)
        {
            return 0;
        }

        // Each draw replaces the previous preview instead of adding to it.
        Clear(doc);
        double x = 0;
        double y = 0;
        double power = 0;
        bool laserArmed = false;
        bool? modalTravel = null;
        int curves = 0;

        foreach (string rawLine in lines ?? Array.Empty<string>())
        {
            string line = (rawLine ?? string.Empty).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            string normalized = line.ToUpperInvariant();
            if (normalized.StartsWith("M3", StringComparison.Ordinal) || normalized.StartsWith("M4", StringComparison.Ordinal))
            {
                laserArmed = true;
            }

            if (normalized.StartsWith("M5", StringComparison.Ordinal))
            {
                laserArmed = false;
                power = 0;
            }

            // Takes the first S on the line and reads the digits, points and minus signs after it,
            // so G1 X5 S750 gives 750. An S with no readable number leaves the previous power.
            int sIndex = normalized.IndexOf('S');
            if (sIndex >= 0)
            {
                int powerEnd = sIndex + 1;
                while (powerEnd < normalized.Length && (char.IsDigit(normalized[powerEnd]) || normalized[powerEnd] == '.' || normalized[powerEnd] == '-'))
                {
                    powerEnd++;
                }

                if (double.TryParse(normalized[(sIndex + 1)..powerEnd], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedPower))
                {
                    power = parsedPower;
                }
            }

            // Only G0/G00 and G1/G01 moves are drawn (not G02, G03 or G10); a modal line carrying
            // only coordinates repeats the last of these.
            bool? motion = GCode.JobAnalyzer.MotionIsRapid(normalized, ref modalTravel);
            // Lines without a drawable move are skipped only after arming and power have been
            // updated, so lone M3 or S lines still affect later moves.
            if (motion == null)
            {
                continue;
            }

            bool feed = motion == false;

            double nextX = x;
            double nextY = y;
            // An axis absent from the line keeps its current coordinate, so G1 X20 from 5,5 ends
            // at 20,5.
            foreach (Match match in AxisRegex.Matches(line))
            {
                if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    continue;
                }

                if (char.ToUpperInvariant(match.Groups[1].Value[0]) == 'X')
                {
                    nextX = value;
                }
                else
                {
                    nextY = value;
                }
            }

            Point3d start = new(x, y, 0);
            Point3d end = new(nextX, nextY, 0);
            // Moves of 0.0001 units or less add no curve but still update the position below.
            if (start.DistanceTo(end) > 0.0001)
            {
                // A segment counts as a burn only for a feed move while M3/M4 is active and the
                // last S is positive. A rapid with S500 is still drawn as travel.
                bool burn = feed && laserArmed && power > 0;
                ObjectAttributes attributes = new()
                {
                    Name = burn ? "LASER_PREVIEW_BURN" : "LASER_PREVIEW_TRAVEL",
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = burn ? Color.OrangeRed : Color.DodgerBlue
                };
                attributes.SetUserString(PreviewKey, "1");
                attributes.SetUserString("RhinoLaserGRBL.Preview", "TOOLPATH");
                doc.Objects.AddLine(start, end, attributes);
                curves++;
            }

            x = nextX;
            y = nextY;
        }

        doc.Views.Redraw();
        return curves;
    }
}
