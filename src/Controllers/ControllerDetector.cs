/*
 * Builds a picture of the connected controller from the text lines it sends back: firmware family,
 * version, build info, raw banner and capabilities. Observe is called once per received line. Each
 * line may raise the family to a more specific one, but never lowers it. Each line may also record
 * the banner, the version payload or buffer sizes. All state sits behind one lock. Readers get
 * deep copies, and IdentityChanged fires with a snapshot after the lock is released. Reset clears
 * the current identity but keeps the last recognized one, so BestAvailableIdentity can still
 * report a controller seen earlier in the session.
 */
using System;
using System.Globalization;

namespace RhinoLaserGRBL.Controllers
{
    internal sealed class ControllerDetector
    {
        /// <summary>
        /// Guards both identity fields; every read and write of them happens under this lock.
        /// </summary>
        private readonly object _sync = new object();
        private ControllerIdentity _identity = NewUnknown();
        /// <summary>
        /// Updated only from Observe and never cleared by Reset.
        /// </summary>
        private ControllerIdentity _lastRecognized = NewUnknown();

        public event Action<ControllerIdentity> IdentityChanged;

        public ControllerIdentity Identity { get { lock (_sync) return Clone(_identity); } }
        public ControllerIdentity LastRecognizedIdentity { get { lock (_sync) return Clone(_lastRecognized); } }
        /// <summary>
        /// Falls back to the last recognized identity when the current one is still Unknown, for
        /// example just after Reset.
        /// </summary>
        public ControllerIdentity BestAvailableIdentity { get { lock (_sync) return Clone(_identity.IsRecognized ? _identity : _lastRecognized); } }

        public void Reset()
        {
            lock (_sync)
            {
                _identity = NewUnknown();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Returns true and raises IdentityChanged once if any field changed. Blank lines return
        /// false immediately. A single line can pass through several of the checks below, for
        /// example a "Grbl " banner that also names a family.
        /// </summary>
        public bool Observe(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string text = line.Trim();
            bool changed = false;

            lock (_sync)
            {
                // The whole trimmed line is scanned for family names first, before it is checked
                // for a bracketed message.
                ControllerFamily candidate = DetectFamily(text);
                if (ShouldPromoteFamily(_identity.Family, candidate))
                {
                    ApplyFamily(_identity, candidate, preserveObservedCapabilities: true);
                    changed = true;
                }

                if (LooksLikeBanner(text))
                {
                    if (!string.Equals(_identity.RawBanner, text, StringComparison.Ordinal))
                    {
                        _identity.RawBanner = text;
                        changed = true;
                    }
                    // Uses the family just set above, so a "Grbl 1.1" banner is parsed with the
                    // "Grbl " rule in ExtractVersion.
                    string version = ExtractVersion(text, _identity.Family);
                    if (!string.IsNullOrWhiteSpace(version) && !string.Equals(version, _identity.FirmwareVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        _identity.FirmwareVersion = version;
                        changed = true;
                    }
                }

                if (text.StartsWith("[VER:", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = BetweenBrackets(text, "[VER:");
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        if (!string.Equals(_identity.BuildInfo, payload, StringComparison.Ordinal))
                        {
                            _identity.BuildInfo = payload;
                            changed = true;
                        }

                        // The payload is rescanned without the "[VER:" prefix. When no family name
                        // appears, a bare "1.1" version still promotes to Grbl11.
                        ControllerFamily payloadCandidate = DetectFamily(payload);
                        if (payloadCandidate == ControllerFamily.Unknown && LooksLikeGrbl11VersionPayload(payload))
                            payloadCandidate = ControllerFamily.Grbl11;
                        if (ShouldPromoteFamily(_identity.Family, payloadCandidate))
                        {
                            ApplyFamily(_identity, payloadCandidate, preserveObservedCapabilities: true);
                            changed = true;
                        }

                        // The version is taken again from the payload, so a [VER:] line can
                        // replace the version taken from an earlier banner.
                        string version = ExtractVersion(payload, _identity.Family);
                        if (!string.IsNullOrWhiteSpace(version) && !string.Equals(version, _identity.FirmwareVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            _identity.FirmwareVersion = version;
                            changed = true;
                        }
                    }
                }

                if (text.StartsWith("[OPT:", StringComparison.OrdinalIgnoreCase))
                {
                    // Buffer sizes are written straight into the current capabilities object,
                    // which stays under the lock.
                    if (ParseOpt(text, _identity.Capabilities))
                        changed = true;
                }

                if (text.StartsWith("<", StringComparison.Ordinal) && text.EndsWith(">", StringComparison.Ordinal))
                {
                    // A live GRBL-style status report is a weak protocol fingerprint. It is
                    // enough to unlock generic GRBL safety behaviour, but it must not erase
                    // a more specific grblHAL/FluidNC identity already observed via $I.
                    if (ShouldPromoteFamily(_identity.Family, ControllerFamily.GrblCompatible))
                    {
                        ApplyFamily(_identity, ControllerFamily.GrblCompatible, preserveObservedCapabilities: true);
                        changed = true;
                    }
                }

                if (_identity.IsRecognized)
                {
                    // Keep the best-known family in memory after greetings/identity responses,
                    // even if a later status line cannot improve the specificity.
                    if (!_lastRecognized.IsRecognized || Specificity(_identity.Family) >= Specificity(_lastRecognized.Family))
                        _lastRecognized = Clone(_identity);
                }
            }

            if (changed)
                RaiseChanged();
            return changed;
        }

        /// <summary>
        /// The order of the checks decides the result. A line beginning "Grbl " that also contains
        /// "FluidNC" or "grblHAL" yields that specific family, not GrblCompatible or Grbl11.
        /// </summary>
        private static ControllerFamily DetectFamily(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return ControllerFamily.Unknown;

            if (text.IndexOf("FluidNC", StringComparison.OrdinalIgnoreCase) >= 0)
                return ControllerFamily.FluidNC;
            if (text.IndexOf("grblHAL", StringComparison.OrdinalIgnoreCase) >= 0)
                return ControllerFamily.GrblHal;
            if (text.StartsWith("Grbl 1.1", StringComparison.OrdinalIgnoreCase) || text.IndexOf("GRBL 1.1", StringComparison.OrdinalIgnoreCase) >= 0)
                return ControllerFamily.Grbl11;
            if (text.StartsWith("Grbl ", StringComparison.OrdinalIgnoreCase))
                return ControllerFamily.GrblCompatible;
            return ControllerFamily.Unknown;
        }

        /// <summary>
        /// Unlike DetectFamily, this needs no "1.1", so any "Grbl " greeting counts as a banner.
        /// </summary>
        private static bool LooksLikeBanner(string text)
        {
            return text.StartsWith("Grbl ", StringComparison.OrdinalIgnoreCase)
                || text.IndexOf("FluidNC", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("grblHAL", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts "1.1" at the start, after a space or after a colon. For example "1.1h:" and
        /// "x:1.1f" both match.
        /// </summary>
        private static bool LooksLikeGrbl11VersionPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return false;
            string text = payload.Trim();
            if (text.StartsWith("1.1", StringComparison.OrdinalIgnoreCase))
                return true;
            return text.IndexOf(" 1.1", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(":1.1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ranks families: Unknown 0, GrblCompatible 1, and Grbl11, GrblHal and FluidNC 2.
        /// </summary>
        private static int Specificity(ControllerFamily family)
        {
            switch (family)
            {
                case ControllerFamily.Grbl11:
                case ControllerFamily.GrblHal:
                case ControllerFamily.FluidNC:
                    return 2;
                case ControllerFamily.GrblCompatible:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Promotion needs strictly higher specificity. GrblHal can never be replaced by FluidNC or
        /// Grbl11, and nothing can move back to Unknown.
        /// </summary>
        private static bool ShouldPromoteFamily(ControllerFamily current, ControllerFamily candidate)
        {
            if (candidate == ControllerFamily.Unknown || candidate == current)
                return false;
            return Specificity(candidate) > Specificity(current);
        }

        /// <summary>
        /// For GRBL families the word after "Grbl " is taken. For example "Grbl 1.1h ['$' for
        /// help]" gives tail "1.1h ['$' for help]", which is cut at the first space to "1.1h".
        /// </summary>
        private static string ExtractVersion(string text, ControllerFamily family)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            if (family == ControllerFamily.Grbl11 || family == ControllerFamily.GrblCompatible)
            {
                int index = text.IndexOf("Grbl ", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    string tail = text.Substring(index + 5).Trim();
                    int space = tail.IndexOf(' ');
                    return space > 0 ? tail.Substring(0, space) : tail;
                }
            }

            // Fallback for other families, or when "Grbl " is absent. It returns the first token
            // that starts with a digit and contains a dot, or a v/V followed by a digit with the v
            // removed. For example "1.1h:" becomes token "1.1h".
            string[] tokens = text.Replace('[', ' ').Replace(']', ' ').Replace(':', ' ')
                .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Length == 0) continue;
                if (char.IsDigit(tokens[i][0]) && tokens[i].IndexOf('.') >= 0)
                    return tokens[i];
                if (tokens[i][0] == 'v' || tokens[i][0] == 'V')
                {
                    if (tokens[i].Length > 1 && char.IsDigit(tokens[i][1]))
                        return tokens[i].TrimStart('v', 'V');
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Replaces the capabilities with family defaults built on ConservativeGrbl. Unknown turns
        /// off every protocol feature and sets the RX size to 0.
        /// </summary>
        private static void ApplyFamily(ControllerIdentity id, ControllerFamily family, bool preserveObservedCapabilities)
        {
            ControllerCapabilities old = id.Capabilities;
            id.Family = family;
            ControllerCapabilities c = ControllerCapabilities.ConservativeGrbl();
            switch (family)
            {
                case ControllerFamily.Grbl11:
                    id.FamilyName = "GRBL 1.1";
                    c.SleepCommand = true;
                    c.RxBufferBytes = 128;
                    break;
                case ControllerFamily.GrblHal:
                    id.FamilyName = "grblHAL";
                    c.SleepCommand = true;
                    c.ExtendedBuildInfo = true;
                    break;
                case ControllerFamily.FluidNC:
                    id.FamilyName = "FluidNC";
                    c.SleepCommand = true;
                    c.NetworkTransportPossible = true;
                    c.ExtendedBuildInfo = true;
                    break;
                case ControllerFamily.GrblCompatible:
                    id.FamilyName = "GRBL-compatible";
                    c.SleepCommand = false;
                    break;
                default:
                    id.FamilyName = "Unknown";
                    c.GrblProtocol = false;
                    c.RealtimeStatus = false;
                    c.LaserMode = false;
                    c.HomingCommand = false;
                    c.BuildInfo = false;
                    c.RxBufferBytes = 0;
                    break;
            }

            // Keeps what was already observed: positive buffer sizes from the old capabilities
            // override the defaults, and the network and extended-build flags can only stay on.
            // Promotion therefore does not lose values read from an earlier [OPT:] line.
            if (preserveObservedCapabilities && old != null && family != ControllerFamily.Unknown)
            {
                if (old.RxBufferBytes > 0) c.RxBufferBytes = old.RxBufferBytes;
                if (old.PlannerBufferBlocks > 0) c.PlannerBufferBlocks = old.PlannerBufferBlocks;
                c.NetworkTransportPossible = c.NetworkTransportPossible || old.NetworkTransportPossible;
                c.ExtendedBuildInfo = c.ExtendedBuildInfo || old.ExtendedBuildInfo;
            }
            id.Capabilities = c;
        }

        /// <summary>
        /// Reads the second and third comma fields as planner blocks and RX bytes. For example
        /// "[OPT:VL,15,128]" gives planner 15 and RX 128. Values outside 1–9999 and 64–65536 are
        /// ignored, and so is any field that does not parse.
        /// </summary>
        private static bool ParseOpt(string line, ControllerCapabilities c)
        {
            string payload = BetweenBrackets(line, "[OPT:");
            if (string.IsNullOrWhiteSpace(payload) || c == null) return false;
            bool changed = false;
            string[] parts = payload.Split(',');
            int planner;
            if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out planner) && planner > 0 && planner < 10000)
            {
                if (planner != c.PlannerBufferBlocks) { c.PlannerBufferBlocks = planner; changed = true; }
            }
            int rx;
            if (parts.Length > 2 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out rx) && rx >= 64 && rx <= 65536)
            {
                if (rx != c.RxBufferBytes) { c.RxBufferBytes = rx; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// Returns the trimmed text between the prefix and the last ']'. A line with no ']' or an
        /// empty body gives an empty string.
        /// </summary>
        private static string BetweenBrackets(string text, string prefix)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            int end = text.LastIndexOf(']');
            if (end < prefix.Length) return string.Empty;
            if (end == prefix.Length) return string.Empty;
            if (end < 0) end = text.Length;
            if (end <= prefix.Length) return string.Empty;
            return text.Substring(prefix.Length, end - prefix.Length).Trim();
        }

        /// <summary>
        /// Runs outside the lock, and the snapshot is a copy taken under it. Each subscriber is
        /// called separately, so one that throws is logged and the rest still run.
        /// </summary>
        private void RaiseChanged()
        {
            Action<ControllerIdentity> handler = IdentityChanged;
            if (handler == null) return;
            ControllerIdentity snapshot = Identity;
            foreach (Action<ControllerIdentity> single in handler.GetInvocationList())
            {
                try { single(snapshot); }
                catch (Exception exception) { Diagnostics.AppLog.Error("Controller identity subscriber failed.", exception); }
            }
        }

        private static ControllerIdentity NewUnknown()
        {
            ControllerIdentity id = new ControllerIdentity();
            // Unknown defaults are applied so that a fresh identity reports no GRBL protocol and
            // an RX size of 0. The ConservativeGrbl values set by the property initializer do not
            // apply here.
            ApplyFamily(id, ControllerFamily.Unknown, false);
            return id;
        }

        /// <summary>
        /// Deep copy, including a new capabilities object. A null identity becomes a fresh Unknown
        /// one, and null capabilities copy as false flags and zero sizes.
        /// </summary>
        private static ControllerIdentity Clone(ControllerIdentity i)
        {
            if (i == null) return NewUnknown();
            return new ControllerIdentity
            {
                Family = i.Family,
                FamilyName = i.FamilyName,
                FirmwareVersion = i.FirmwareVersion,
                BuildInfo = i.BuildInfo,
                RawBanner = i.RawBanner,
                Capabilities = new ControllerCapabilities
                {
                    GrblProtocol = i.Capabilities != null && i.Capabilities.GrblProtocol,
                    RealtimeStatus = i.Capabilities != null && i.Capabilities.RealtimeStatus,
                    LaserMode = i.Capabilities != null && i.Capabilities.LaserMode,
                    HomingCommand = i.Capabilities != null && i.Capabilities.HomingCommand,
                    SleepCommand = i.Capabilities != null && i.Capabilities.SleepCommand,
                    BuildInfo = i.Capabilities != null && i.Capabilities.BuildInfo,
                    ExtendedBuildInfo = i.Capabilities != null && i.Capabilities.ExtendedBuildInfo,
                    NetworkTransportPossible = i.Capabilities != null && i.Capabilities.NetworkTransportPossible,
                    PlannerBufferBlocks = i.Capabilities == null ? 0 : i.Capabilities.PlannerBufferBlocks,
                    RxBufferBytes = i.Capabilities == null ? 0 : i.Capabilities.RxBufferBytes
                }
            };
        }
    }
}
