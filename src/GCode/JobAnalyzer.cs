/*
 * Produces a rough time and distance estimate for a G-code job for preview. Analyze walks the
 * lines once, tracking position, feed, power and beam state. It sums burning and travel path
 * lengths and converts each length to time at its own feed rate. MotionIsRapid classifies each
 * line and carries the modal G0/G1 state between lines. JobAnalysis holds the totals and formats
 * them into one summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RhinoLaserGRBL.GCode
{
    internal sealed class JobAnalysis
    {
        public int CommandCount { get; set; }
        public int MotionCount { get; set; }
        public double RapidDistanceMm { get; set; }
        public double LaserDistanceMm { get; set; }
        public double EstimatedSeconds { get; set; }
        public double MaxPowerS { get; set; }
        public double MaxFeedMmMin { get; set; }

        /// <summary>
        /// Uses h:mm:ss from one hour up and m:ss below it, with negative estimates shown as zero.
        /// For example, 75 seconds gives 1:15 and 3725 seconds gives 1:02:05.
        /// </summary>
        public string Summary
        {
            get
            {
                TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, EstimatedSeconds));
                string time = t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss") : t.ToString("m\\:ss");
                return CommandCount + " cmd • "
                    + MotionCount + " moves • "
                    + LaserDistanceMm.ToString("0.0", CultureInfo.InvariantCulture) + " mm laser • "
                    + RapidDistanceMm.ToString("0.0", CultureInfo.InvariantCulture) + " mm travel • "
                    + "~" + time;
            }
        }
    }

    /// <summary>Conservative trapezoid-free estimate used only for UI preview.</summary>
    internal static class JobAnalyzer
    {
        /// <summary>
        /// Matches a letter and a signed decimal, optionally separated by whitespace; exponents and
        /// numbers with no digit before the point, such as .5, are not matched.
        /// </summary>
        private static readonly Regex AxisRegex = new Regex(
            @"([XYFS])\s*(-?\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static JobAnalysis Analyze(IEnumerable<string> lines, double defaultRapidFeed)
        {
            var analysis = new JobAnalysis();
            // Position starts at the origin and feed at 1200 mm/min until lines set otherwise.
            double x = 0, y = 0;
            double feed = 1200;
            double power = 0;
            bool beamOn = false;
            // The motion mode of the last G0 or G1 line, which later lines with only coordinates
            // repeat; null until one is seen.
            bool? modalRapid = null;

            foreach (string raw in lines ?? Array.Empty<string>())
            {
                string line = (raw ?? string.Empty).Trim();
                // Blank lines and whole-line semicolon comments are not counted as commands.
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                    continue;

                analysis.CommandCount++;
                string upper = line.ToUpperInvariant();
                // Beam state is judged by the line's leading code only. M5 also zeroes the power,
                // so later moves count as travel until a new S value appears.
                if (upper.StartsWith("M3", StringComparison.Ordinal) || upper.StartsWith("M4", StringComparison.Ordinal))
                    beamOn = true;
                if (upper.StartsWith("M5", StringComparison.Ordinal))
                {
                    beamOn = false;
                    power = 0;
                }

                double nextX = x, nextY = y, nextFeed = feed, nextPower = power;
                foreach (Match m in AxisRegex.Matches(line))
                {
                    string key = m.Groups[1].Value.ToUpperInvariant();
                    if (!double.TryParse(
                            m.Groups[2].Value,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double value))
                        continue;

                    switch (key)
                    {
                        case "X": nextX = value; break;
                        case "Y": nextY = value; break;
                        // Feed is floored at 1 and power at 0.
                        case "F": nextFeed = Math.Max(1, value); break;
                        case "S": nextPower = Math.Max(0, value); break;
                    }
                }

                feed = nextFeed;
                power = nextPower;
                analysis.MaxPowerS = Math.Max(analysis.MaxPowerS, power);
                analysis.MaxFeedMmMin = Math.Max(analysis.MaxFeedMmMin, feed);

                // F and S values are applied before this check, so they take effect even on a line
                // that doesn't move. Such a line leaves the tracked position unchanged, even when
                // it carries X or Y.
                bool? motion = MotionIsRapid(upper, ref modalRapid);
                if (motion == null) continue;
                bool rapid = motion.Value;

                double dx = nextX - x;
                double dy = nextY - y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > 0.000001)
                {
                    analysis.MotionCount++;
                    // Rapids, and feed moves with the beam off or zero power, count as travel at
                    // the rapid feed. Example: from the origin with M3 and S500 in effect, G1 X10
                    // F600 adds 10 mm of laser path and 60·10/600 = 1 s.
                    if (rapid || !beamOn || power <= 0)
                    {
                        analysis.RapidDistanceMm += dist;
                        analysis.EstimatedSeconds += 60.0 * dist / Math.Max(1, defaultRapidFeed);
                    }
                    else
                    {
                        analysis.LaserDistanceMm += dist;
                        analysis.EstimatedSeconds += 60.0 * dist / Math.Max(1, feed);
                    }
                }
                x = nextX;
                y = nextY;
            }

            // Small fixed allowance for controller look-ahead and serial latency.
            analysis.EstimatedSeconds += analysis.MotionCount * 0.003;
            return analysis;
        }

        /// <summary>
        /// True for a rapid move, false for a feed move and null for a line that does not move. G0
        /// and G00 count as rapid, G1 and G01 as feed, and each sets the mode that a later line
        /// carrying only coordinates repeats. The digit check keeps G01, G02 and G10 out.
        /// </summary>
        internal static bool? MotionIsRapid(string upper, ref bool? modalRapid)
        {
            // Reads the first character directly, so the string must be non-empty; Analyze only
            // passes trimmed, non-empty lines.
            if (StartsWithCode(upper, "G0") || StartsWithCode(upper, "G00")) return modalRapid = true;
            if (StartsWithCode(upper, "G1") || StartsWithCode(upper, "G01")) return modalRapid = false;
            return upper[0] == 'X' || upper[0] == 'Y' ? modalRapid : null;
        }

        /// <summary>
        /// The code must be followed by the end of the string or a non-digit, so G0 matches "G0 X1"
        /// but not "G01".
        /// </summary>
        private static bool StartsWithCode(string upper, string code)
        {
            return upper.StartsWith(code, StringComparison.Ordinal)
                && (upper.Length == code.Length || !char.IsDigit(upper[code.Length]));
        }
    }
}
