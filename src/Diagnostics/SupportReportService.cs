/*
 * Writes a plain-text support report to a file. It covers product and runtime versions, the
 * detected controller, license details, machine settings, process rules and filtered excerpts of
 * the application log. Sections are appended in a fixed order to one StringBuilder. The finished
 * text is written once as UTF-8, after creating the target folder if needed. Log lines pass a
 * keyword and path filter before being included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RhinoLaserGRBL.Controllers;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Diagnostics
{
    internal static class SupportReportService
    {
        public static void Export(
            string destinationPath,
            LaserSettings settings,
            ControllerIdentity identity,
            string activePort = "",
            string identitySource = "",
            LicenseStatus license = null)
        {
            // Both checks throw before any text is built or any file is touched.
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Destination path is required.", "destinationPath");
            if (settings == null)
                throw new ArgumentNullException("settings");

            var sb = new StringBuilder();
            sb.AppendLine("RhinoLaserGRBL SUPPORT REPORT");
            // Local time with its UTC offset, formatted with the invariant culture.
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Version: " + ProductInfo.DisplayVersion);
            sb.AppendLine("Assembly: " + (Assembly.GetExecutingAssembly().GetName().Version != null ? Assembly.GetExecutingAssembly().GetName().Version.ToString() : "unknown"));
            sb.AppendLine("Runtime: " + Environment.Version?.ToString());
            sb.AppendLine("OS: " + Environment.OSVersion?.ToString());
            sb.AppendLine();

            sb.AppendLine("CONTROLLER");
            // An unrecognized or null identity prints only the family and a source line. The
            // version, banner and capability fields are left out.
            if (identity == null || !identity.IsRecognized)
            {
                sb.AppendLine("Family: Unknown");
                sb.AppendLine("Identity source: " + (string.IsNullOrWhiteSpace(identitySource) ? "none verified in this application session" : identitySource));
            }
            else
            {
                sb.AppendLine("Family: " + identity.FamilyName);
                sb.AppendLine("Identity source: " + (string.IsNullOrWhiteSpace(identitySource) ? "verified" : identitySource));
                sb.AppendLine("Firmware: " + (identity.FirmwareVersion ?? string.Empty));
                sb.AppendLine("Summary: " + identity.Summary);
                sb.AppendLine("Build info: " + (identity.BuildInfo ?? string.Empty));
                sb.AppendLine("Banner: " + (identity.RawBanner ?? string.Empty));
                if (identity.Capabilities != null)
                {
                    sb.AppendLine("GRBL protocol: " + identity.Capabilities.GrblProtocol);
                    sb.AppendLine("Realtime status: " + identity.Capabilities.RealtimeStatus);
                    sb.AppendLine("Homing command: " + identity.Capabilities.HomingCommand);
                    sb.AppendLine("Sleep command: " + identity.Capabilities.SleepCommand);
                    sb.AppendLine("RX buffer bytes: " + identity.Capabilities.RxBufferBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.AppendLine("Planner blocks: " + identity.Capabilities.PlannerBufferBlocks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.AppendLine("Network capable: " + identity.Capabilities.NetworkTransportPossible);
                }
            }

            sb.AppendLine();
            sb.AppendLine("LICENSE");
            if (license == null)
            {
                sb.AppendLine("State: unavailable");
            }
            else
            {
                sb.AppendLine("State: " + license.State);
                sb.AppendLine("Edition: " + (license.Edition ?? string.Empty));
                sb.AppendLine("Machine ID: " + (license.MachineId ?? string.Empty));
                sb.AppendLine("License ID: " + (license.LicenseId ?? string.Empty));
                sb.AppendLine("Trial days remaining: " + license.TrialDaysRemaining.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("Maintenance until: " + (license.MaintenanceUntilUtc.HasValue ? license.MaintenanceUntilUtc.Value.ToString("yyyy-MM-dd") : string.Empty));
            }

            sb.AppendLine();
            sb.AppendLine("MACHINE SETTINGS");
            sb.AppendLine("Machine: " + (settings.MachineName ?? string.Empty));
            sb.AppendLine("Preferred port: " + (settings.PreferredPort ?? string.Empty));
            sb.AppendLine("Active port: " + (string.IsNullOrWhiteSpace(activePort) ? "offline" : activePort));
            sb.AppendLine("Baud: " + settings.BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Sizes and feeds use the invariant culture with up to three decimals. For example
            // 400.5 becomes "400.5" and 300 becomes "300".
            sb.AppendLine("Workspace: " + settings.BedWidthMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " × " + settings.BedHeightMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm");
            sb.AppendLine("Homing enabled: " + settings.HomingEnabled);
            sb.AppendLine("Max S: " + settings.MaxSValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Travel feed: " + settings.TravelFeedMmMin.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Curve tolerance: " + settings.CurveToleranceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Path join tolerance: " + settings.PathJoinToleranceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Optimize path: " + settings.OptimizePath);
            sb.AppendLine();

            sb.AppendLine("PROCESS RULES");
            // Rules are numbered from 0 in list order. A rule with a null name prints as
            // "Process".
            for (int i = 0; i < settings.ColorRules.Count; i++)
            {
                var rule = settings.ColorRules[i];
                sb.AppendLine(i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": "
                    + (rule.Name ?? "Process") + " | "
                    + rule.Mode + " | F "
                    + rule.FeedMmMin.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " | P "
                    + rule.PowerPercent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "% | passes "
                    + rule.Passes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.AppendLine();

            // Both log excerpts go through the same line filter. A section with nothing left
            // prints a placeholder line instead.
            AppendSafeLogSection(sb, "CURRENT SESSION LOG", AppLog.ReadCurrentSession(220));
            AppendSafeLogSection(sb, "PREVIOUS HISTORY (before current session)", AppLog.ReadPreviousHistoryTail(60));

            sb.AppendLine("Privacy note: this report does not include Rhino geometry, G-code, image contents, document file names, or the private signing key. It may include the local Machine ID and license state for activation diagnostics.");

            string directory = Path.GetDirectoryName(destinationPath);
            // The folder is created only when the path has a directory part. A bare file name is
            // written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // Replaces any existing file at the path.
            File.WriteAllText(destinationPath, sb.ToString(), Encoding.UTF8);
        }

        private static void AppendSafeLogSection(StringBuilder sb, string title, string[] lines)
        {
            sb.AppendLine(title);
            int written = 0;
            string[] source = lines ?? Array.Empty<string>();
            foreach (string line in source)
            {
                if (!IsSafeTechnicalLogLine(line))
                    continue;
                sb.AppendLine(line);
                written++;
            }

            if (written == 0)
                sb.AppendLine("(no privacy-safe technical log lines available)");
            sb.AppendLine();
        }

        /// <summary>
        /// A line is rejected if it contains ":\" or any of the listed file extensions anywhere in
        /// it, ignoring case. Otherwise it is kept only if it contains at least one technical
        /// keyword. For example "Serial port opened" passes, while a line naming a .3dm file is
        /// dropped even though it mentions a port.
        /// </summary>
        private static bool IsSafeTechnicalLogLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;

            if (line.IndexOf(":\\", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            string lower = line.ToLowerInvariant();
            if (lower.Contains(".3dm") || lower.Contains(".png") || lower.Contains(".jpg") || lower.Contains(".jpeg") || lower.Contains(".bmp") || lower.Contains(".gcode") || lower.Contains(".nc") || lower.Contains(".tap"))
                return false;

            return lower.Contains("stream")
                || lower.Contains("controller")
                || lower.Contains("grbl")
                || lower.Contains("serial")
                || lower.Contains("position")
                || lower.Contains("homing")
                || lower.Contains("laser")
                || lower.Contains("shutdown")
                || lower.Contains("origin")
                || lower.Contains("session")
                || lower.Contains("port");
        }
    }
}
