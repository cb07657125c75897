/*
 * Keeps a trial record of first run time, last seen time and machine id in two copies: a file
 * encrypted with Windows DPAPI for the current user, and plain values under a current-user
 * registry key. LoadOrCreate reads both, treating an unreadable copy as absent. It creates a fresh
 * record when neither copy exists and throws when a copy names another machine id. Otherwise it
 * merges the copies by taking the earliest first run and the latest last seen, and rewrites both,
 * so either surviving copy restores the dates.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RhinoLaserGRBL.Licensing;

internal static class TrialStore
{
    private const string RegistryPath = @"Software\RhinoLaserGRBL\License";
    /// <summary>
    /// Extra input to DPAPI. The file can only be unprotected with these same bytes by the same
    /// Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RhinoLaserGRBL.Trial.v1");

    public static TrialRecord LoadOrCreate(string path, string machineId)
    {
        // The path must include a directory part, which is created if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        TrialRecord? fromFile = TryLoadFile(path);
        TrialRecord? fromRegistry = TryLoadRegistry();

        if (fromFile is null && fromRegistry is null)
        {
            var now = DateTime.UtcNow;
            var created = new TrialRecord
            {
                FirstRunUtc = now,
                LastSeenUtc = now,
                MachineId = machineId
            };
            Save(path, created);
            return created;
        }

        // A copy that is absent passes the check. A copy that is present must match machineId
        // ignoring case, or InvalidDataException escapes to the caller.
        ValidateMachine(fromFile, machineId);
        ValidateMachine(fromRegistry, machineId);

        // With file first-run ticks 100 and registry ticks 50, first is 50. last takes the larger
        // of the two last-seen values, and a single present copy is used as it stands.
        DateTime first = fromFile is null ? fromRegistry!.FirstRunUtc :
            fromRegistry is null ? fromFile.FirstRunUtc :
            fromFile.FirstRunUtc <= fromRegistry.FirstRunUtc ? fromFile.FirstRunUtc : fromRegistry.FirstRunUtc;
        DateTime last = fromFile is null ? fromRegistry!.LastSeenUtc :
            fromRegistry is null ? fromFile.LastSeenUtc :
            fromFile.LastSeenUtc >= fromRegistry.LastSeenUtc ? fromFile.LastSeenUtc : fromRegistry.LastSeenUtc;

        var merged = new TrialRecord
        {
            FirstRunUtc = first,
            LastSeenUtc = last,
            MachineId = machineId
        };
        // Rewriting syncs a missing or older copy. LastSeenUtc is not moved to the current time
        // here and keeps the stored maximum.
        Save(path, merged);
        return merged;
    }

    public static void Save(string path, TrialRecord r)
    {
        // Stored as "firstTicks|lastTicks|machineId", with invariant-culture integers, which is
        // the form Parse reads back.
        string text = r.FirstRunUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                      r.LastSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                      r.MachineId;

        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
        // File write errors propagate to the caller, unlike registry errors below.
        File.WriteAllBytes(path, data);

        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            key.SetValue("FirstRunUtcTicks", r.FirstRunUtc.Ticks.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue("LastSeenUtcTicks", r.LastSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue("MachineId", r.MachineId ?? string.Empty, RegistryValueKind.String);
        }
        catch
        {
            // File copy remains as a second anti-rollback marker.
        }
    }

    /// <summary>
    /// A missing file, a DPAPI failure, for example for another user, and malformed content all
    /// return null, so the file copy counts as absent.
    /// </summary>
    private static TrialRecord? TryLoadFile(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            byte[] protectedData = File.ReadAllBytes(path);
            byte[] raw = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return Parse(Encoding.UTF8.GetString(raw));
        }
        catch
        {
            return null;
        }
    }

    private static TrialRecord? TryLoadRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key is null)
                return null;

            string? first = key.GetValue("FirstRunUtcTicks") as string;
            string? last = key.GetValue("LastSeenUtcTicks") as string;
            string? machine = key.GetValue("MachineId") as string;
            // If any of the three values is missing, not a string or blank, the whole registry
            // copy is ignored.
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last) || string.IsNullOrWhiteSpace(machine))
                return null;

            // Joined back into the file's text form so that both copies go through the same Parse.
            return Parse(first + "|" + last + "|" + machine);
        }
        catch
        {
            return null;
        }
    }

    private static TrialRecord Parse(string text)
    {
        // Needs exactly three '|'-separated fields and two integer tick values. Otherwise it
        // throws InvalidDataException, which both loaders catch.
        string[] parts = (text ?? string.Empty).Split('|');
        if (parts.Length != 3)
            throw new InvalidDataException("Trial data format is invalid.");

        if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long first) ||
            !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long last))
        {
            throw new InvalidDataException("Trial timestamps are invalid.");
        }

        // Ticks outside the DateTime range throw ArgumentOutOfRangeException here, which the
        // loaders also turn into null.
        return new TrialRecord
        {
            FirstRunUtc = new DateTime(first, DateTimeKind.Utc),
            LastSeenUtc = new DateTime(last, DateTimeKind.Utc),
            MachineId = parts[2]
        };
    }

    private static void ValidateMachine(TrialRecord? r, string machineId)
    {
        if (r is not null && !string.Equals(r.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Trial marker belongs to a different computer.");
    }
}
