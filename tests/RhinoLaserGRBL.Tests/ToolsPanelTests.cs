/*
 * Drives the TOOLS tab's pages through the panel harness, aliased Ui, the way a user would: it
 * clicks buttons by caption, sets fields with "label value" strings, and reads the rendered panel
 * text back with Show or from the console transcript of a click. All tests share the plug-in
 * fixture's settings and stores, so each one puts back what it changes. The material test resets
 * the CUT feed, the binding test clears its layer binding in finally, and the machine tests run
 * inside KeepMachineSettings. Rule, AddRectangle and Box come from the static import of
 * JobPanelTests.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaserGRBL.Licensing;
using RhinoLaserGRBL.Profiles;
using RhinoLaserGRBL.Settings;
using Xunit;
using static RhinoLaserGRBL.Tests.JobPanelTests;
using Ui = RhinoLaserGRBL.Tests.PanelHarness;

namespace RhinoLaserGRBL.Tests;

/// <summary>The TOOLS tab's MATERIAL, MACHINE, ABOUT and LICENSE pages through their own buttons.</summary>
public class ToolsPanelTests
{
    /// <summary>
    /// The license manager of the shared plug-in fixture, from which the license and report tests
    /// read the machine ID and the installed license path.
    /// </summary>
    private static LicenseManager Licensing => PlugInFixture.PlugIn.Licensing;

    private static string Analyze()
    {
        Ui.Click("TOOLS", "JOB", "ANALYZE JOB");
        return Ui.Show();
    }

    /// <summary>
    /// Creates a profile through the wizard with only its name and bed size set, then saves it.
    /// </summary>
    private static void RunWizard(string name, double width, double height)
    {
        Ui.Click("TOOLS", "MACHINE", "FIRST-RUN WIZARD / NEW PROFILE");
        Ui.Set("Name " + name, $"Width mm {width}", $"Height mm {height}");
        Ui.Click("SAVE PROFILE");
    }

    /// <summary>
    /// Reads a fresh store so the check sees what was persisted, not what the panel holds in
    /// memory; SingleOrDefault gives null when the name is missing and throws if two profiles share
    /// it.
    /// </summary>
    private static MachineProfile StoredProfile(string name) => new MachineProfileStore().Items.SingleOrDefault(p => p.Name == name);

    /// <summary>
    /// The bed is the document object named LASER_SAFE_AREA; Single throws if a redraw left none or
    /// more than one.
    /// </summary>
    private static BoundingBox Bed(RhinoDoc doc) => Box(doc.Objects.Single(o => o.Attributes.Name == "LASER_SAFE_AREA"));

    [Fact]
    public void MaterialPresetSavesTheSelectedProcessAndAppliesItBack()
    {
        // The live CUT rule from the settings, so later asserts on its fields see the panel's
        // edits directly.
        ColorProcessRule cut = Rule("CUT");
        // Snapshot of the four values a material preset stores.
        var before = (cut.FeedMmMin, cut.PowerPercent, cut.Passes, cut.FillIntervalMm);
        Ui.Click("COLORS");
        // Selects CUT as the process that SAVE CURRENT copies from.
        Ui.Set("Process CUT");

        Ui.Click("TOOLS", "MATERIAL", "SAVE CURRENT");
        // A fresh store's last item is the preset just appended, named "New material".
        MaterialPreset saved = new MaterialPresetStore().Items.Last();
        Assert.Equal(("New material", before), (saved.Name, (saved.FeedMmMin, saved.PowerPercent, saved.Passes, saved.FillIntervalMm)));

        Ui.Click("COLORS");
        // Moves the feed away from the preset so APPLY must visibly restore it: a feed of 1000
        // becomes 1500 and goes back to 1000.
        Ui.Set($"F {before.FeedMmMin + 500}"); // the feed of the first rule row, CUT
        Assert.Equal(before.FeedMmMin + 500, cut.FeedMmMin);
        Ui.Click("TOOLS", "MATERIAL", "APPLY TO PROCESS");

        Assert.Equal(before, (cut.FeedMmMin, cut.PowerPercent, cut.Passes, cut.FillIntervalMm));
        Assert.Contains("Applied New material to CUT.", Ui.Show());
        // Both rule views are rebuilt: one editor row a rule, and the JOB page follows a later edit.
        Ui.Click("COLORS");
        // Exactly one "F" label per rule, so a rebuild that left duplicate editor rows would fail.
        Assert.Equal(Ui.Settings.ColorRules.Count, Ui.Show().Split('\n').Count(line => line.Contains("label \"F\"")));
        Ui.Set($"F {before.FeedMmMin + 150}");
        Ui.Click("JOB");
        // The JOB page lists each rule's feed in rule order, with no decimals and the suffix
        // mm/min, so the +150 edit must appear there.
        Assert.Equal(Ui.Settings.ColorRules.Select(r => $"label \"{r.FeedMmMin:0} mm/min\""),
            Ui.Show().Split('\n').Select(line => line.Trim()).Where(line => line.EndsWith("mm/min\"")));
        Assert.Equal(before.FeedMmMin + 150, cut.FeedMmMin);
        Ui.Click("COLORS");
        // Puts the original feed back for the other tests that share these settings.
        Ui.Set($"F {before.FeedMmMin}");
    }

    [Fact]
    public void LayerBindingOverridesTheColourRuleUntilCleared()
    {
        RhinoDoc doc = Ui.NewDocument();
        // The rectangle gets the ENGRAVE rule's colour, so without a binding the analysis reports
        // ENGRAVE.
        AddRectangle(doc, 10, 10, 50, 30, Rule("ENGRAVE")); // on layer Default
        Assert.Contains("ENGRAVE/LINE 1", Analyze());
        try
        {
            Ui.Click("MATERIAL");
            Ui.Set("LAYER JOB SETTINGS Default"); // the process drop-down (no label) stays on its first rule, CUT
            Ui.Click("BIND LAYER");
            Assert.Contains("Layer 'Default' bound to CUT.", Ui.Show());
            // The binding is stored as a rule index, and 0 is CUT, the first rule.
            Assert.True(new LayerProcessStore().TryGet("Default", out int bound) && bound == 0);
            Assert.Contains("CUT/LINE 1", Analyze());
        }
        finally { Ui.Click("TOOLS", "MATERIAL", "CLEAR BINDING"); }
        // The binding is cleared in finally so it cannot leak into other tests; afterwards the
        // analysis falls back to the colour rule.
        Assert.Contains("Layer binding cleared: Default", Ui.Show());
        Assert.Contains("ENGRAVE/LINE 1", Analyze());
    }

    [Fact]
    public void FirstRunWizardSavesSettingsAndAProfileAndRedrawsTheBed()
    {
        // Startup holds the output captured when the panel opened.
        Assert.Contains("window \"Welcome to RhinoLaserGRBL\"", Ui.Startup); // opened with the panel on first run
        RhinoDoc doc = Ui.NewDocument();
        using (Ui.KeepMachineSettings())
        {
            Ui.Click("TOOLS", "MACHINE", "FIRST-RUN WIZARD / NEW PROFILE");
            Ui.Set("Name Bench Laser", "Port /dev/ttyACM0", "Width mm 400", "Height mm 300", "Max S 255");
            Ui.Click("SAVE PROFILE");

            // A freshly loaded LaserSettings shows the wizard persisted its values, not just
            // changed Ui.Settings; the loop checks both objects.
            var stored = new LaserSettings();
            stored.Load();
            foreach (LaserSettings s in new[] { Ui.Settings, stored })
                Assert.Equal(("Bench Laser", "/dev/ttyACM0", 400.0, 300.0, 255, true),
                    (s.MachineName, s.PreferredPort, s.BedWidthMm, s.BedHeightMm, s.MaxSValue, s.FirstRunCompleted));
            MachineProfile profile = StoredProfile("Bench Laser");
            Assert.Equal(("/dev/ttyACM0", 400.0, 300.0, 255), (profile.Port, profile.WidthMm, profile.HeightMm, profile.MaxS));
            // The bed is redrawn with its far corner at the new width and height.
            Assert.Equal(new Point3d(400, 300, 0), Bed(doc).Max);
            string shown = Ui.Show();
            // The welcome window is gone now that FirstRunCompleted is true.
            Assert.DoesNotContain("Welcome to RhinoLaserGRBL", shown);
            Assert.Contains("dropdown \"Bench Laser\"", shown);
        }
    }

    [Fact]
    public void SelectingAProfileLoadsItAndSaveCurrentAndDeleteChangeOnlyTheStore()
    {
        RhinoDoc doc = Ui.NewDocument();
        using (Ui.KeepMachineSettings())
        {
            RunWizard("Shop A", 300, 200);
            RunWizard("Shop B", 500, 400);

            // Transcript runs the action, answers "y" to its prompt and returns the printed text.
            string asked = Ui.Transcript(() => Ui.Set("Saved profile Shop A"), "y");
            Assert.Contains("Load machine profile 'Shop A'?", asked);
            Assert.Equal(("Shop A", 300.0, 200.0), (Ui.Settings.MachineName, Ui.Settings.BedWidthMm, Ui.Settings.BedHeightMm));
            Assert.Equal(new Point3d(300, 200, 0), Bed(doc).Max);

            // Toggles homing so SAVE CURRENT has a change to store; the second click below turns
            // it back off.
            Ui.Click("Homing / limit switches");
            Assert.Contains("Save the CURRENT machine settings into 'Shop A'?", Ui.ClickTranscript(new[] { "SAVE CURRENT" }, "y"));
            Assert.True(StoredProfile("Shop A").Homing);
            Ui.Click("Homing / limit switches");

            // Answering "n" selects Shop B without loading it, so DELETE targets Shop B while the
            // machine settings stay Shop A.
            Ui.Transcript(() => Ui.Set("Saved profile Shop B"), "n"); // selected, not loaded
            Assert.Equal("Shop A", Ui.Settings.MachineName);
            Assert.Contains("Delete saved machine profile 'Shop B'?", Ui.ClickTranscript(new[] { "DELETE" }, "y"));
            Assert.Null(StoredProfile("Shop B"));
            Assert.NotNull(StoredProfile("Shop A"));
            Assert.Equal(("Shop A", 300.0), (Ui.Settings.MachineName, Ui.Settings.BedWidthMm));
            Assert.Contains("Deleted saved profile: Shop B.", Ui.Show());
        }
    }

    [Fact]
    public void SelfCheckPasses()
    {
        Ui.Click("TOOLS", "ABOUT", "RUN SELF-CHECK");

        Assert.Contains("SELF-CHECK PASSED", Ui.Show());
    }

    [Fact]
    public void SupportReportIsWrittenToTheFileNamedInTheSaveDialog()
    {
        // A GUID in N format makes the file name unique, so repeated or parallel runs do not
        // collide.
        string path = Path.Combine(Path.GetTempPath(), $"panel-support-{Guid.NewGuid():N}.txt");
        try
        {
            // The path is given as the answer to the save dialog.
            string printed = Ui.ClickTranscript(new[] { "TOOLS", "ABOUT", "EXPORT SUPPORT REPORT" }, path);

            Assert.Contains("[SaveFileDialog] Export RhinoLaserGRBL Support Report", printed);
            string report = File.ReadAllText(path);
            Assert.Contains("RhinoLaserGRBL SUPPORT REPORT", report);
            Assert.Contains("Machine ID: " + Licensing.Status.MachineId, report);
            Assert.Contains("Machine: " + Ui.Settings.MachineName, report);
            Assert.Contains("Support report exported: " + Path.GetFileName(path), Ui.Show());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LicensePageShowsTheTrialAndMachineIdAndRefusesAnUnsignedLicense()
    {
        Assert.Contains("RhinoLaserGRBL free trial", Ui.Startup); // the notice when the panel opened
        string unsigned = Path.Combine(Path.GetTempPath(), $"panel-license-{Guid.NewGuid():N}.rlglicense");
        // A license file whose signature does not verify, so the import must fail and install
        // nothing.
        File.WriteAllText(unsigned, "Product=RhinoLaserGRBL\nLicenseId=FAKE\nEdition=STUDIO\nSignature=AAAA\n");
        try
        {
            Ui.Click("TOOLS", "LICENSE");
            string page = Ui.Show();
            // The page shows the trial countdown and a read-only machine ID.
            Assert.Contains("label \"TRIAL: 15 DAYS LEFT\"", page);
            Assert.Contains($"textbox \"{Licensing.Status.MachineId}\" (read-only)", page);

            string printed = Ui.ClickTranscript(new[] { "IMPORT LICENSE" }, unsigned);

            Assert.Contains("[OpenFileDialog] Import RhinoLaserGRBL License", printed);
            Assert.Contains("License import failed.", printed);
            // A refused import leaves nothing at the installed license path.
            Assert.False(File.Exists(Licensing.LicenseFilePath));
            Assert.Contains("TRIAL: 15 DAYS LEFT", Ui.Show());
        }
        finally { File.Delete(unsigned); }
    }

    [Fact]
    public void RemoveLocalLicenseAsksFirstThenDeletesTheLicenseFile()
    {
        // The panel opens first, so its startup notice does not see the file written below.
        Ui.Click("TOOLS", "LICENSE");
        string installed = Licensing.LicenseFilePath;
        // Writes a file straight to the installed path, creating its folder first; removal only
        // deletes the file, so its content need not verify.
        Directory.CreateDirectory(Path.GetDirectoryName(installed));
        File.WriteAllText(installed, "Product=RhinoLaserGRBL\nSignature=AAAA\n");
        try
        {
            // Answering "n" must keep the file.
            Assert.Contains("Remove the local signed license from this computer?", Ui.ClickTranscript(new[] { "REMOVE LOCAL LICENSE" }, "n"));
            Assert.True(File.Exists(installed));

            Ui.ClickTranscript(new[] { "REMOVE LOCAL LICENSE" }, "y");

            Assert.False(File.Exists(installed));
            // Once the file is gone, the page falls back to the trial.
            Assert.Contains("TRIAL: 15 DAYS LEFT", Ui.Show());
        }
        finally { File.Delete(installed); }
    }
}
