/*
 * Checks that LaserSettings and the machine-profile, layer and material-preset stores keep their
 * data in JSON files in the per-user folder. Round trips write through one instance and read
 * through a new one, so only what reached the disk can pass. The repair test needs no file: it
 * checks ValidateAndRepair directly on out-of-range values.
 */
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Settings;
using Xunit;

namespace RhinoLaserGRBL.Tests;

/// <summary>Each test starts without the per-user files it touches and removes them afterwards.</summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// File names relative to the per-user folder, resolved through UserDataFile.PathFor.
    /// </summary>
    private static readonly string[] Files = { "settings.json", "machines.json", "layers.json", "materials.json" };

    /// <summary>
    /// Calling Dispose here clears files left by an earlier run before the test begins.
    /// </summary>
    public SettingsTests() => Dispose();

    public void Dispose()
    {
        foreach (string name in Files) if (File.Exists(UserDataFile.PathFor(name))) File.Delete(UserDataFile.PathFor(name));
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        // Every value differs from its default (350 mm, 1000, optimize on, homing off), so a load
        // that fell back to defaults would fail.
        var saved = new LaserSettings { BedWidthMm = 600, BedHeightMm = 400.5, MaxSValue = 255, PreferredPort = "/dev/ttyUSB0", HomingEnabled = true, OptimizePath = false };
        // ColorRules[0] is the CUT rule, as the assertion on its name shows.
        saved.ColorRules[0].Mode = LaserProcessMode.FillOutline;
        saved.ColorRules[0].Kerf = KerfCompensation.Outside;
        saved.ColorRules[0].KerfMm = 0.2;
        saved.Save();

        var loaded = new LaserSettings();
        loaded.Load();

        Assert.Equal((600.0, 400.5, 255, "/dev/ttyUSB0", true, false),
            (loaded.BedWidthMm, loaded.BedHeightMm, loaded.MaxSValue, loaded.PreferredPort, loaded.HomingEnabled, loaded.OptimizePath));
        ColorProcessRule rule = loaded.ColorRules[0];
        Assert.Equal(("CUT", 255, LaserProcessMode.FillOutline, KerfCompensation.Outside, 0.2), (rule.Name, rule.R, rule.Mode, rule.Kerf, rule.KerfMm));
        // Loading must keep exactly the three rules, without adding defaults to the saved ones.
        Assert.Equal(3, loaded.ColorRules.Count);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("")]
    [InlineData("{\"ColorRules\": null}")]
    public void AnUnreadableSettingsFileGivesTheDefaults(string content)
    {
        // The folder may not exist yet when no earlier test has written there.
        Directory.CreateDirectory(UserDataFile.Folder);
        File.WriteAllText(LaserSettings.SettingsFilePath, content);
        // Non-default values set before Load prove that an unreadable file resets them rather than
        // leaving them as they were.
        var settings = new LaserSettings { BedWidthMm = 999, MaxSValue = 5 };

        settings.Load();

        Assert.Equal((350.0, 350.0, 1000, 115200, true, false), (settings.BedWidthMm, settings.BedHeightMm, settings.MaxSValue, settings.BaudRate, settings.OptimizePath, settings.HomingEnabled));
        // Covers the null ColorRules case too: the three default rules come back in this order.
        Assert.Equal(new[] { ("CUT", LaserProcessMode.Line), ("ENGRAVE", LaserProcessMode.Line), ("FILL", LaserProcessMode.Fill) },
            settings.ColorRules.Select(r => (r.Name, r.Mode)));
    }

    [Fact]
    public void RepairBringsEveryValueIntoTheRangeTheEditorsAccept()
    {
        // The collection initializer adds a fourth rule after the three defaults, which is why the
        // repaired rule is read at index 3.
        var s = new LaserSettings
        {
            BaudRate = 50, BedWidthMm = double.NaN, BedHeightMm = 99999, MaxSValue = 0, TravelFeedMmMin = 100, CurveToleranceMm = -1, PathJoinToleranceMm = 50,
            ColorRules = { new ColorProcessRule { Name = null, R = 300, G = -4, FeedMmMin = 0, PowerPercent = 150, Passes = 0, FillIntervalMm = 0, KerfMm = -1, LeadInMm = 80, Mode = (LaserProcessMode)7, Kerf = (KerfCompensation)9 } }
        };

        s.ValidateAndRepair();

        // Each value is moved to its nearest accepted value: baud 50 → 1200, NaN width → 350,
        // height 99999 → 5000, S 0 → 1, travel 100 → 500, tolerance −1 → 0.05, join 50 → 5.
        Assert.Equal((1200, 350.0, 5000.0, 1, 500.0, 0.05, 5.0), (s.BaudRate, s.BedWidthMm, s.BedHeightMm, s.MaxSValue, s.TravelFeedMmMin, s.CurveToleranceMm, s.PathJoinToleranceMm));
        ColorProcessRule r = s.ColorRules[3];
        // A null name becomes "Process", R 300 → 255, G −4 → 0, feed 0 → 10, power 150 → 100,
        // passes 0 → 1.
        Assert.Equal(("Process", 255, 0, 10.0, 100.0, 1), (r.Name, r.R, r.G, r.FeedMmMin, r.PowerPercent, r.Passes));
        // Fill 0 → 0.03, kerf −1 → 0, lead-in 80 → 50. Undefined enum values fall back to Line and
        // Center.
        Assert.Equal((0.03, 0.0, 50.0, LaserProcessMode.Line, KerfCompensation.Center), (r.FillIntervalMm, r.KerfMm, r.LeadInMm, r.Mode, r.Kerf));
        // Color is built from the repaired channel values, not the ones originally set.
        Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), r.Color);

        // An emptied list is refilled with the three default rules.
        s.ColorRules.Clear();
        s.ValidateAndRepair();
        Assert.Equal(3, s.ColorRules.Count);
    }

    [Fact]
    public void MachineProfilesSurviveANewStoreAndDeleteIsPersisted()
    {
        var store = new MachineProfileStore();
        // The name is stored trimmed; the out message is discarded.
        Assert.True(store.Add(new MachineProfile { Name = " Shop laser ", Port = "/dev/ttyUSB0", Baud = 115200, WidthMm = 400, HeightMm = 300, MaxS = 1000 }, out _));
        Assert.True(store.Add(new MachineProfile { Name = "Diode", WidthMm = 200 }, out _));

        var reloaded = new MachineProfileStore();
        Assert.Equal(new[] { "Shop laser", "Diode" }, reloaded.Items.Select(p => p.Name));
        Assert.Equal(400, reloaded.Items[0].WidthMm);
        // FindIndexByName ignores case.
        Assert.Equal(1, reloaded.FindIndexByName("DIODE"));

        // DeleteAt writes at once: a new store sees only the remaining profile.
        Assert.True(reloaded.DeleteAt(0, out _));
        Assert.Equal("Diode", Assert.Single(new MachineProfileStore().Items).Name);
    }

    [Theory]
    [InlineData("add", " shop LASER ", "already exists")]
    [InlineData("add", "   ", "Enter a name")]
    [InlineData("add", null, "Enter a name")]
    [InlineData("update", "Shop laser", "already exists")]
    [InlineData("update", "", "Enter a name")]
    public void ADuplicateOrBlankProfileNameIsRefusedWithAMessage(string action, string name, string message)
    {
        var store = new MachineProfileStore();
        store.Add(new MachineProfile { Name = "Shop laser" }, out _);
        store.Add(new MachineProfile { Name = "Diode" }, out _);

        var profile = new MachineProfile { Name = name };
        bool accepted = action == "add" ? store.Add(profile, out string text) : store.Update(1, profile, out text);

        Assert.False(accepted);
        Assert.Contains(message, text);
        // A refused change must leave the stored file as it was.
        Assert.Equal(new[] { "Shop laser", "Diode" }, new MachineProfileStore().Items.Select(p => p.Name));
    }

    [Fact]
    public void ALayerBindingSurvivesANewStoreUntilItIsCleared()
    {
        // Layer names are matched without regard to case; each call uses a new store, so every
        // step goes through the file.
        new LayerProcessStore().Set("Cut Parts", 2);

        Assert.True(new LayerProcessStore().TryGet("cut parts", out int index));
        Assert.Equal(2, index);

        Assert.True(new LayerProcessStore().Remove("CUT PARTS"));
        Assert.False(new LayerProcessStore().TryGet("Cut Parts", out index));
        // A failed lookup sets the index to −1.
        Assert.Equal(-1, index);
    }

    [Fact]
    public void AMaterialPresetSurvivesANewStore()
    {
        var store = new MaterialPresetStore();
        store.Items.Add(new MaterialPreset { Name = "Birch 3 mm", FeedMmMin = 400, PowerPercent = 85, Passes = 2, FillIntervalMm = 0.1 });
        // Items is edited directly, so Save is needed to write the preset before the new store
        // reads it.
        store.Save();

        MaterialPreset preset = Assert.Single(new MaterialPresetStore().Items);
        Assert.Equal(("Birch 3 mm", 400.0, 85.0, 2, 0.1), (preset.Name, preset.FeedMmMin, preset.PowerPercent, preset.Passes, preset.FillIntervalMm));
    }
}
