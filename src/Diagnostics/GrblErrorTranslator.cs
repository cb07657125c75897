/*
 * Rewrites GRBL controller responses of the form error:N and ALARM:N into readable sentences,
 * using two fixed tables keyed by the number. A line whose number is missing from the matching
 * table, or that has neither prefix, comes back trimmed but otherwise unchanged.
 */
using System.Collections.Generic;

namespace RhinoLaserGRBL.Diagnostics
{
    internal static class GrblErrorTranslator
    {
        private static readonly Dictionary<int, string> Errors = new()
        {
            [1] = "Expected a G-code word letter and command.",
            [2] = "Numeric value format is invalid.",
            [3] = "GRBL received an unsupported or invalid system command.",
            [9] = "G-code is locked out because the controller is in ALARM or JOG state.",
            [20] = "Unsupported or invalid G-code command.",
            [21] = "More than one command from the same modal group was used on one line.",
            [22] = "Feed rate has not been defined.",
            [24] = "Two G-code commands require the use of the XYZ axis words."
        };

        private static readonly Dictionary<int, string> Alarms = new()
        {
            [1] = "Hard limit triggered. Machine position may be lost.",
            [2] = "Motion target exceeded the configured machine travel.",
            [3] = "Reset occurred while the machine was moving. Position must be treated as unknown.",
            [8] = "Homing failed to clear a limit switch.",
            [9] = "Homing failed because a limit switch could not be found."
        };

        public static string Translate(string line)
        {
            // Null becomes an empty string; blank input is returned as it was, without trimming.
            if (string.IsNullOrWhiteSpace(line))
                return line ?? string.Empty;

            string trimmed = line.Trim();

            // Both prefixes are six characters long, so Substring(6) leaves just the number, and
            // the prefix check ignores case. Example: " error:22 " becomes "GRBL error 22: Feed
            // rate has not been defined.", while "error:5" is returned as "error:5".
            if (trimmed.StartsWith("error:", System.StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(trimmed.Substring(6).Trim(), out int error) &&
                Errors.TryGetValue(error, out string errorText))
            {
                return $"GRBL error {error}: {errorText}";
            }

            if (trimmed.StartsWith("ALARM:", System.StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(trimmed.Substring(6).Trim(), out int alarm) &&
                Alarms.TryGetValue(alarm, out string alarmText))
            {
                return $"GRBL alarm {alarm}: {alarmText}";
            }

            return trimmed;
        }
    }
}
