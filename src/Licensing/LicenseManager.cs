using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RhinoLaserGRBL.Diagnostics;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Licensing;

/// <summary>
/// Works out the license state from the signed license file, or from the trial marker when no
/// license is installed.
/// </summary>
/// <remarks>
/// License file (UTF-8, one Key=Value per line, LF or CRLF):
/// <code>
/// Product=RhinoLaserGRBL
/// LicenseId=...
/// Edition=INDIVIDUAL | STUDIO | BUSINESS
/// MachineId=XXXX-XXXX-XXXX-XXXX-XXXX
/// ExpiresUtc=            (empty = perpetual)
/// MaintenanceUntilUtc=   (empty = no update limit)
/// MaxActivations=2       (empty = not stated)
/// Signature=&lt;base64&gt;
/// </code>
/// The signature is RSA PKCS#1 v1.5 with SHA-256, checked against LicensePolicy's public key,
/// over these bytes: the file decoded as UTF-8 with a leading BOM removed, split at LF, the
/// trailing CR of each line removed, every line before the Signature line joined with a single
/// LF and no LF after the last one, encoded back as UTF-8 without BOM. The Signature line must be
/// the last line; only empty lines may follow it. Dates are ISO 8601 in UTC (yyyy-MM-dd, meaning
/// 00:00 UTC of that day, or yyyy-MM-ddTHH:mm:ssZ). Only the public key is here: this class can
/// check a license but never make one.
/// </remarks>
internal sealed class LicenseManager
{
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ss"
    };

    /// <summary>
    /// Refresh runs from UI handlers and before every motion; the lock keeps two evaluations from
    /// writing the trial marker at the same time.
    /// </summary>
    private readonly object _sync = new object();
    private volatile LicenseStatus _status;
    private string _machineId = string.Empty;
    /// <summary>
    /// The first result is logged by the plug-in itself, so only later changes are logged here.
    /// </summary>
    private bool _evaluatedOnce;

    public LicenseManager()
    {
        // Not yet checked counts as Invalid, so nothing can operate before Initialize runs.
        _status = new LicenseStatus { State = LicenseState.Invalid, Summary = "The license has not been checked yet." };
    }

    /// <summary>
    /// The latest evaluation; never null.
    /// </summary>
    public LicenseStatus Status => _status;

    public string LicenseFilePath => UserDataFile.PathFor("License", "license.rlglicense");

    private static string TrialFilePath => UserDataFile.PathFor("License", "trial.dat");

    /// <summary>
    /// Runs in the plug-in's OnLoad, which has no error handling, so it never throws.
    /// </summary>
    public void Initialize() => Refresh();

    /// <summary>
    /// Never throws: any failure becomes State Invalid with the reason in Summary.
    /// </summary>
    public void Refresh()
    {
        lock (_sync)
        {
            LicenseStatus previous = _status;
            LicenseStatus next;
            try
            {
                next = Evaluate(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                next = Invalid("The license check failed: " + ex.Message);
            }
            _status = next;
            // Refresh runs often, so only a change of state is logged.
            if (_evaluatedOnce && previous.State != next.State)
                AppLog.Info("License state " + previous.State + " -> " + next.State + ": " + next.Summary);
            _evaluatedOnce = true;
        }
    }

    /// <summary>
    /// Verifies the file and installs a copy of exactly the verified bytes. Any problem throws
    /// with a readable Message and leaves the installed license as it was.
    /// </summary>
    public LicenseStatus ImportLicense(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("No license file was chosen.");

        lock (_sync)
        {
            string machineId = EnsureMachineId();
            byte[] content = ReadLicenseBytes(path);
            LicenseData data = Verify(content, machineId);

            try
            {
                UserDataFile.ReplaceFile(LicenseFilePath, content);
            }
            catch (Exception ex)
            {
                throw new IOException("The license is valid but could not be saved on this computer: " + ex.Message, ex);
            }
            AppLog.Info("License imported: " + data.Edition + " " + data.LicenseId + ".");
        }

        Refresh();
        return Status;
    }

    /// <summary>
    /// Purely local: deletes the installed file (a missing file is fine) and falls back to the
    /// trial state. Throws with a readable Message only when the file cannot be deleted.
    /// </summary>
    public void RemoveLocalLicense()
    {
        try
        {
            lock (_sync)
            {
                if (File.Exists(LicenseFilePath))
                {
                    File.Delete(LicenseFilePath);
                    AppLog.Info("Local license removed.");
                }
            }
        }
        catch (Exception ex)
        {
            throw new IOException("The local license file could not be removed: " + ex.Message, ex);
        }
        finally
        {
            Refresh();
        }
    }

    private LicenseStatus Evaluate(DateTime now)
    {
        string machineId = EnsureMachineId();
        // An installed license decides alone; a broken one is Invalid rather than quietly falling
        // back to the trial, so the user learns the file needs replacing.
        return File.Exists(LicenseFilePath) ? EvaluateLicense(now, machineId) : EvaluateTrial(machineId);
    }

    private LicenseStatus EvaluateLicense(DateTime now, string machineId)
    {
        LicenseData data;
        try
        {
            data = Verify(ReadLicenseBytes(LicenseFilePath), machineId);
        }
        catch (Exception ex)
        {
            return Invalid("The installed license is not valid: " + ex.Message, machineId);
        }

        // As for the trial, the clock is checked against the last recorded use, so setting it back
        // cannot revive an expired license.
        if (data.ExpiresUtc.HasValue)
            now = LatestUse(now, machineId);

        LicenseState state;
        string summary;
        if (data.ExpiresUtc.HasValue && now >= data.ExpiresUtc.Value)
        {
            state = LicenseState.Expired;
            summary = "The " + data.Edition + " license " + data.LicenseId + " expired on " + Date(data.ExpiresUtc.Value) + ".";
        }
        else if (data.MaintenanceUntilUtc.HasValue && data.MaintenanceUntilUtc.Value < ProductInfo.ReleaseDateUtc)
        {
            // The license is fine for builds released while updates were included, not for this one.
            state = LicenseState.UpdateRequired;
            summary = "The " + data.Edition + " license covers updates released until " + Date(data.MaintenanceUntilUtc.Value) +
                      "; this version was released on " + Date(ProductInfo.ReleaseDateUtc) + ". Renew the update entitlement or use an earlier version.";
        }
        else
        {
            state = LicenseState.Active;
            summary = data.Edition + " license active" +
                      (data.ExpiresUtc.HasValue ? " until " + Date(data.ExpiresUtc.Value) : " (perpetual)") + ".";
        }

        return new LicenseStatus
        {
            State = state,
            Summary = summary,
            Edition = data.Edition,
            MachineId = machineId,
            LicenseId = data.LicenseId,
            ExpiresUtc = data.ExpiresUtc,
            LicenseDaysRemaining = DaysUntil(now, data.ExpiresUtc),
            MaintenanceUntilUtc = data.MaintenanceUntilUtc,
            MaintenanceDaysRemaining = DaysUntil(now, data.MaintenanceUntilUtc),
            MaxActivations = data.MaxActivations
        };
    }

    /// <summary>
    /// The later of now and the trial marker's last recorded use, which advances to now.
    /// </summary>
    private static DateTime LatestUse(DateTime now, string machineId)
    {
        TrialRecord record = TrialStore.LoadOrCreate(TrialFilePath, machineId);
        if (now < record.LastSeenUtc)
            return record.LastSeenUtc;
        record.LastSeenUtc = now;
        TrialStore.Save(TrialFilePath, record);
        return now;
    }

    private LicenseStatus EvaluateTrial(string machineId)
    {
        TrialRecord record;
        try
        {
            record = TrialStore.LoadOrCreate(TrialFilePath, machineId);
        }
        catch (InvalidDataException ex)
        {
            // Raised when a copy of the marker carries another computer's id.
            return Invalid("The trial record could not be verified: " + ex.Message, machineId);
        }
        catch (Exception ex)
        {
            return Invalid("The trial record could not be read or written: " + ex.Message, machineId);
        }

        // Read after the load: a record created just now carries a time later than any taken
        // before it, which would look like a clock set back.
        DateTime now = DateTime.UtcNow;
        DateTime ends = record.FirstRunUtc.AddDays(LicensePolicy.TrialDays);

        // A clock behind the last recorded check means it was set back; the trial counts as
        // expired until the clock is correct again. LastSeenUtc is not moved in that case.
        if (now < record.LastSeenUtc || now < record.FirstRunUtc)
        {
            DateTime latest = record.LastSeenUtc > record.FirstRunUtc ? record.LastSeenUtc : record.FirstRunUtc;
            return new LicenseStatus
            {
                State = LicenseState.Expired,
                Summary = "The computer clock is earlier than the last recorded use (" +
                          latest.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" +
                          "), so the free trial is treated as expired. Set the correct date and time.",
                MachineId = machineId,
                TrialEndsUtc = ends
            };
        }

        record.LastSeenUtc = now;
        record.MachineId = machineId;
        try
        {
            TrialStore.Save(TrialFilePath, record);
        }
        catch (Exception ex)
        {
            // Without a written marker the rollback check could not work, so the trial cannot run.
            return Invalid("The trial record could not be written: " + ex.Message, machineId);
        }

        if (now >= ends)
        {
            return new LicenseStatus
            {
                State = LicenseState.Expired,
                Summary = "The " + LicensePolicy.TrialDays + "-day free trial ended on " + Date(ends) + ".",
                MachineId = machineId,
                TrialEndsUtc = ends
            };
        }

        int days = DaysUntil(now, ends);
        return new LicenseStatus
        {
            State = LicenseState.Trial,
            Summary = "Free trial: " + days.ToString(CultureInfo.InvariantCulture) + " of " + LicensePolicy.TrialDays + " days left.",
            MachineId = machineId,
            TrialDaysRemaining = days,
            TrialEndsUtc = ends
        };
    }

    /// <summary>
    /// Checks the signature first, then the fields, so the field errors below are only ever
    /// reported for a genuine license. Every failure is an InvalidDataException with a readable
    /// reason.
    /// </summary>
    private static LicenseData Verify(byte[] content, string machineId)
    {
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException("The file is not a RhinoLaserGRBL license (it is not UTF-8 text).");
        }
        if (text.Length > 0 && text[0] == '\uFEFF')
            text = text.Substring(1);

        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            if (lines[i].EndsWith("\r", StringComparison.Ordinal))
                lines[i] = lines[i].Substring(0, lines[i].Length - 1);

        // Empty lines after the signature are allowed, so a trailing newline does not matter.
        int last = lines.Length - 1;
        while (last >= 0 && lines[last].Length == 0)
            last--;
        if (last < 0)
            throw new InvalidDataException("The license file is empty.");
        if (!lines[last].StartsWith("Signature=", StringComparison.Ordinal))
            throw new InvalidDataException("The file is not a RhinoLaserGRBL license (its last line is not a Signature line).");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(lines[last].Substring("Signature=".Length).Trim());
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The license signature is not valid Base64.");
        }

        string payload = string.Join("\n", lines, 0, last);
        if (!SignatureMatches(Encoding.UTF8.GetBytes(payload), signature))
            throw new InvalidDataException("The license signature does not match its contents. The file was changed or was not issued for RhinoLaserGRBL.");

        Dictionary<string, string> fields = ParseFields(lines, last);

        string product = Required(fields, "Product");
        if (!string.Equals(product, LicensePolicy.ProductName, StringComparison.Ordinal))
            throw new InvalidDataException("The license is for '" + product + "', not " + LicensePolicy.ProductName + ".");

        string licenseId = Required(fields, "LicenseId");

        string edition = NormalizeEdition(Required(fields, "Edition"));
        if (edition == null)
            throw new InvalidDataException("The license edition '" + fields["Edition"] + "' is not known to this version.");

        string boundMachine = Required(fields, "MachineId");
        // Compared ignoring case, as TrialStore compares machine ids.
        if (!string.Equals(boundMachine, machineId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The license was issued for Machine ID " + boundMachine + ", but this computer's Machine ID is " + machineId + ".");

        int maxActivations = 0;
        if (fields.TryGetValue("MaxActivations", out string seats) && seats.Length > 0 &&
            (!int.TryParse(seats, NumberStyles.None, CultureInfo.InvariantCulture, out maxActivations)))
            throw new InvalidDataException("The license field MaxActivations is not a whole number: '" + seats + "'.");

        return new LicenseData
        {
            LicenseId = licenseId,
            Edition = edition,
            ExpiresUtc = OptionalDate(fields, "ExpiresUtc"),
            MaintenanceUntilUtc = OptionalDate(fields, "MaintenanceUntilUtc"),
            MaxActivations = maxActivations
        };
    }

    private static bool SignatureMatches(byte[] payload, byte[] signature)
    {
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(LicensePolicy.PublicModulusBase64),
                Exponent = Convert.FromBase64String(LicensePolicy.PublicExponentBase64)
            });
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A signature of the wrong length can throw rather than return false.
            return false;
        }
    }

    /// <summary>
    /// Blank lines are skipped; a line without '=', a repeated key or a second Signature line
    /// is refused, so each value has exactly one reading.
    /// </summary>
    private static Dictionary<string, string> ParseFields(string[] lines, int count)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            int eq = line.IndexOf('=');
            if (eq <= 0)
                throw new InvalidDataException("Line " + (i + 1) + " of the license is not in Key=Value form.");
            string key = line.Substring(0, eq).Trim();
            if (key == "Signature")
                throw new InvalidDataException("The license has more than one Signature line.");
            if (fields.ContainsKey(key))
                throw new InvalidDataException("The license field " + key + " appears more than once.");
            fields[key] = line.Substring(eq + 1).Trim();
        }
        return fields;
    }

    private static string Required(Dictionary<string, string> fields, string key)
    {
        if (!fields.TryGetValue(key, out string value) || value.Length == 0)
            throw new InvalidDataException("The license has no " + key + ".");
        return value;
    }

    /// <summary>
    /// A missing or empty value means "no limit"; anything else must be an ISO 8601 date.
    /// </summary>
    private static DateTime? OptionalDate(Dictionary<string, string> fields, string key)
    {
        if (!fields.TryGetValue(key, out string value) || value.Length == 0)
            return null;
        if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            return parsed;
        throw new InvalidDataException("The license field " + key + " is not a valid date: '" + value + "'.");
    }

    private static string NormalizeEdition(string edition)
    {
        foreach (string known in new[] { LicensePolicy.IndividualEdition, LicensePolicy.StudioEdition, LicensePolicy.BusinessEdition })
            if (string.Equals(edition, known, StringComparison.OrdinalIgnoreCase))
                return known;
        return null;
    }

    private static byte[] ReadLicenseBytes(string path)
    {
        try
        {
            if (!File.Exists(path))
                throw new InvalidDataException("The license file was not found: " + Path.GetFileName(path));
            return File.ReadAllBytes(path);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The license file could not be read: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Computed once and then kept, so the id cannot change within a session. Throws a readable
    /// error when the computer name is unavailable.
    /// </summary>
    private string EnsureMachineId()
    {
        if (_machineId.Length == 0)
            _machineId = ComputeMachineId();
        return _machineId;
    }

    /// <summary>
    /// SHA-256 of "RhinoLaserGRBL.MachineId.v1:" + the upper-cased computer name; the first ten
    /// bytes as upper-case hex in five dash-separated groups of four. Stable for a computer while
    /// its name stays the same, and never contains '|', which the trial marker uses as separator.
    /// </summary>
    private static string ComputeMachineId()
    {
        string name = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("The computer name is unavailable, so no Machine ID can be derived.");
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("RhinoLaserGRBL.MachineId.v1:" + name.Trim().ToUpperInvariant()));
        string hex = Convert.ToHexString(hash, 0, 10);
        var groups = new string[5];
        for (int i = 0; i < groups.Length; i++)
            groups[i] = hex.Substring(i * 4, 4);
        return string.Join("-", groups);
    }

    private LicenseStatus Invalid(string summary, string machineId = null)
        => new LicenseStatus { State = LicenseState.Invalid, Summary = summary, MachineId = machineId ?? _machineId };

    /// <summary>
    /// Whole days left, a started day counting as one; zero when there is no date or it passed.
    /// </summary>
    private static int DaysUntil(DateTime now, DateTime? end)
    {
        if (!end.HasValue || end.Value <= now) return 0;
        return (int)Math.Min(int.MaxValue, Math.Ceiling((end.Value - now).TotalDays));
    }

    private static string Date(DateTime utc) => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The verified fields of a license file.
    /// </summary>
    private sealed class LicenseData
    {
        public string LicenseId { get; init; }
        public string Edition { get; init; }
        public DateTime? ExpiresUtc { get; init; }
        public DateTime? MaintenanceUntilUtc { get; init; }
        public int MaxActivations { get; init; }
    }
}
