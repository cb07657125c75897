/*
 * Checks LicenseManager against the real per-user trial marker and license file paths. Each test
 * gets a manager through StartedManager and then writes marker or license content straight to
 * disk. It calls Refresh or ImportLicense and reads the resulting Status. The final theory feeds
 * hand-built LicenseStatus values to LicenseNoticeBuilder and touches no files.
 */
using System.Text;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Settings;
using Xunit;

namespace RhinoLaserGRBL.Tests;

/// <summary>
/// Only the refusal paths of a license can be tested: no private key exists and none is made.
/// Every test starts without trial marker or license and puts back what was there.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private static readonly string TrialPath = UserDataFile.PathFor("License", "trial.dat");
    private static readonly string LicensePath = UserDataFile.PathFor("License", "license.rlglicense");
    /// <summary>
    /// Holds the original bytes only for the files that existed when the test started.
    /// </summary>
    private readonly Dictionary<string, byte[]> _saved = new();

    public LicensingTests()
    {
        foreach (string path in new[] { TrialPath, LicensePath })
        {
            // Reads before deleting, so the content can be written back in Dispose.
            if (File.Exists(path)) { _saved[path] = File.ReadAllBytes(path); File.Delete(path); }
        }
    }

    public void Dispose()
    {
        foreach (string path in new[] { TrialPath, LicensePath })
        {
            // Deletes first so a file created by the test is removed even when none existed
            // before.
            if (File.Exists(path)) File.Delete(path);
            if (_saved.TryGetValue(path, out byte[] content)) File.WriteAllBytes(path, content);
        }
    }

    private static LicenseManager StartedManager()
    {
        var manager = new LicenseManager();
        // Every test reads Status only after Initialize has run.
        manager.Initialize();
        return manager;
    }

    [Fact]
    public void AFreshTrialAllowsMotionForFifteenDays()
    {
        LicenseManager manager = StartedManager();

        LicenseStatus status = manager.Status;
        Assert.Equal(LicenseState.Trial, status.State);
        Assert.Equal(15, status.TrialDaysRemaining);
        Assert.True(status.CanOperateMachine);
        Assert.Contains("15 of 15 days", status.Summary);
        // The machine id is five groups of four uppercase hex digits joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", status.MachineId);
        // Initialize writes the trial marker; a second manager reading it must still see a trial.
        Assert.True(File.Exists(TrialPath));
        Assert.Equal(LicenseState.Trial, StartedManager().Status.State);
    }

    [Theory]
    [InlineData(-20, -20 * 24, false, "Expired", "trial ended")]
    [InlineData(-1, 24, false, "Expired", "clock is earlier")]
    [InlineData(-1, -1, true, "Invalid", "different computer")]
    public void AnEndedTrialAClockSetBackOrAForeignMarkerRefusesMotion(int firstRunDays, int lastSeenHours, bool foreign, string expectedState, string reason)
    {
        LicenseManager manager = StartedManager();
        DateTime now = DateTime.UtcNow;
        // Overwrites the marker that Initialize created; Refresh must read it again from disk.
        TrialStore.Save(TrialPath, new TrialRecord
        {
            FirstRunUtc = now.AddDays(firstRunDays),
            LastSeenUtc = now.AddHours(lastSeenHours),
            MachineId = foreign ? "0000-0000-0000-0000-0000" : manager.Status.MachineId
        });

        manager.Refresh();

        Assert.Equal(Enum.Parse<LicenseState>(expectedState), manager.Status.State);
        Assert.False(manager.Status.CanOperateMachine);
        Assert.Contains(reason, manager.Status.Summary);
    }

    [Theory]
    [InlineData("wrong signature", "signature does not match")]
    [InlineData("no signature line", "last line is not a Signature line")]
    [InlineData("signature not base64", "not valid Base64")]
    [InlineData("empty file", "empty")]
    [InlineData("missing file", "not found")]
    public void AnUnverifiedLicenseIsRefusedOnImportAndTheTrialStaysAsItWas(string situation, string reason)
    {
        LicenseManager manager = StartedManager();
        LicenseStatus before = manager.Status;
        // Uses this computer's machine id, so each case differs only in its signature line.
        string fields = "Product=RhinoLaserGRBL\nLicenseId=L-1\nEdition=STUDIO\nMachineId=" + before.MachineId + "\nExpiresUtc=\nMaintenanceUntilUtc=\nMaxActivations=5\n";
        // The default arm covers both "empty file" and "missing file"; the missing case never
        // writes the file.
        string content = situation switch
        {
            "wrong signature" => fields + "Signature=" + Convert.ToBase64String(new byte[384]),
            "no signature line" => fields,
            "signature not base64" => fields + "Signature=not*base64",
            _ => string.Empty
        };
        string file = Path.Combine(Path.GetTempPath(), "rlg-" + Guid.NewGuid().ToString("N") + ".rlglicense");
        // UTF-8 without a byte order mark, so the first field starts at the first byte.
        if (situation != "missing file") File.WriteAllText(file, content, new UTF8Encoding(false));
        try
        {
            var ex = Assert.ThrowsAny<Exception>(() => manager.ImportLicense(file));

            Assert.Contains(reason, ex.Message);
            // A refused import installs nothing and leaves the trial days and machine access
            // unchanged.
            Assert.False(File.Exists(LicensePath));
            Assert.Equal(LicenseState.Trial, manager.Status.State);
            Assert.Equal(before.TrialDaysRemaining, manager.Status.TrialDaysRemaining);
            Assert.True(manager.Status.CanOperateMachine);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ABrokenInstalledLicenseBlocksMotionUntilItIsRemoved()
    {
        LicenseManager manager = StartedManager();
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        // Written straight to the install path, bypassing ImportLicense, so Refresh must find and
        // refuse it.
        File.WriteAllText(LicensePath, "Product=RhinoLaserGRBL\nSignature=" + Convert.ToBase64String(new byte[384]));

        manager.Refresh();
        Assert.Equal(LicenseState.Invalid, manager.Status.State);
        Assert.False(manager.Status.CanOperateMachine);
        Assert.Contains("installed license is not valid", manager.Status.Summary);

        // Removing the broken file returns the manager to the trial that is still on disk.
        manager.RemoveLocalLicense();
        Assert.False(File.Exists(LicensePath));
        Assert.Equal(LicenseState.Trial, manager.Status.State);
        Assert.True(manager.Status.CanOperateMachine);
    }

    [Theory]
    [InlineData("Active", 0, "", false, "None")]
    [InlineData("Trial", 10, "", true, "Info")]
    [InlineData("Trial", 3, "", true, "Warning")]
    [InlineData("UpdateRequired", 0, "L-1", true, "Warning")]
    [InlineData("Expired", 0, "", true, "Critical")]
    [InlineData("Expired", 0, "L-1", true, "Critical")]
    [InlineData("Invalid", 0, "", true, "Critical")]
    public void TheStartupNoticeSeverityFollowsTheLicenseState(string stateName, int trialDays, string licenseId, bool show, string severity)
    {
        LicenseState state = Enum.Parse<LicenseState>(stateName);
        var status = new LicenseStatus { State = state, TrialDaysRemaining = trialDays, LicenseId = licenseId, Summary = "Summary." };

        LicenseNotice notice = LicenseNoticeBuilder.Build(status);

        Assert.Equal((show, Enum.Parse<LicenseNoticeSeverity>(severity)), (notice.ShouldShow, notice.Severity));
        if (show) Assert.False(string.IsNullOrWhiteSpace(notice.Title) || string.IsNullOrWhiteSpace(notice.Message));
        // An expired trial and an expired license get different titles, chosen by whether
        // LicenseId is empty.
        if (state == LicenseState.Expired) Assert.Contains(licenseId == "" ? "trial ended" : "license expired", notice.Title);
    }
}
