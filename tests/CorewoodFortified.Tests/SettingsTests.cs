/*
 * Checks the add-on's settings file and translation files against the running game. NextStart
 * rebinds MainConfig to a fresh ConfigFile read from an edited copy of the settings file. It then
 * rebinds the plug-in's own config, even if the check fails. Translation tests write JSON files
 * under the translations folder, reload them, and in finally blocks delete them and set the game
 * language back to English. The live reload test lets a file watcher run in real time while game
 * time moves in tiny steps. The last test checks that each feature switch takes its pieces out of
 * the hammer's lists and puts them back.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using Jotunn.Managers;

namespace CorewoodFortified.Tests;

public class SettingsTests
{
    private static string Translations => CorewoodFortifiedMod.TranslationFilePath;

    private static string Text(string key) => Localization.instance.Localize("$" + key);

    // The next start: MainConfig binds a fresh ConfigFile read from an edited copy of the plug-in's file.
    private static void NextStart(Func<string, string> edit, Action<string> check)
    {
        CorewoodFortifiedMod mod = AddOn.Start();
        string copy = Path.Combine(AddOn.ConfigPath, "next-start.cfg");
        File.WriteAllText(copy, edit(File.ReadAllText(AddOn.ConfigFile)));
        try
        {
            // The false is ConfigFile's saveOnInit, so binding alone does not rewrite the copy.
            MainConfig.InitConfigs(new ConfigFile(copy, false));
            check(copy);
        }
        finally
        {
            // Rebinding runs even when check throws, so no later test reads the copy's values.
            MainConfig.InitConfigs(mod.Config);
            File.Delete(copy);
        }
    }

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    // As on a reload: the add-on's files are read again into its store and the game.
    private static void ReloadTranslations() =>
        LocalisedText.Reload(() => AddOn.Start().LoadLocalisationData(Translations));

    private static void RemoveTranslations(params string[] paths)
    {
        foreach (string path in paths)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }
        ReloadTranslations();
        // Resetting to English keeps a language set by one test from carrying into the next.
        Localization.instance.SetupLanguage("English");
    }

    [Fact]
    public void SettingsFileBindsEverySettingAndIsReadOnTheNextStart()
    {
        CorewoodFortifiedMod mod = AddOn.Start();
        string cfg = File.ReadAllText(AddOn.ConfigFile);
        string[] sections = { "General Settings", "Chain Towers", "Ziplines", "Fortified Ballista", "Organ Cannon", "Traps", "Electric Fence", "Sounds" };
        // Sections are numbered in this order, "1 - General Settings" to "8 - Sounds". Comparing
        // sorted lists checks which sections exist, not the order they appear in the file.
        Assert.Equal(sections.Select((s, i) => $"{i + 1} - {s}").OrderBy(s => s),
            ((IDictionary<ConfigDefinition, ConfigEntryBase>)mod.Config).Keys.Select(d => d.Section).Distinct().OrderBy(s => s));
        // The entry is written with its description, type, default 150 and range 10 to 400.
        Assert.Matches(@"## The longest rope you can tie[^\n]*\n# Setting type: Single\n# Default value: 150\n# Acceptable value range: From 10 to 400\nMax Rope Length = 150\n", cfg);
        Assert.Equal(new KeyboardShortcut(KeyCode.U), MainConfig.turretMoveKey.Value);

        // "U + LeftShift" in the file reads as U with LeftShift as its modifier.
        NextStart(c => c.Replace("Max Rope Length = 150", "Max Rope Length = 80").Replace("Turret Move Key = U", "Turret Move Key = U + LeftShift"), _ =>
        {
            Assert.Equal(80f, MainConfig.ziplineMaxRopeLength.Value);
            Assert.Equal(new KeyboardShortcut(KeyCode.U, KeyCode.LeftShift), MainConfig.turretMoveKey.Value);
        });
        Assert.Equal(150f, MainConfig.ziplineMaxRopeLength.Value);

        int onEntry = 0, onFile = 0;
        EventHandler entryChanged = (_, _) => onEntry++;
        EventHandler<SettingChangedEventArgs> fileChanged = (_, e) => onFile += e.ChangedSetting == MainConfig.ziplineMaxSlope ? 1 : 0;
        MainConfig.ziplineMaxSlope.SettingChanged += entryChanged;
        mod.Config.SettingChanged += fileChanged;
        using (AddOn.Set(MainConfig.ziplineMaxSlope, 30f))
        {
            // One change fires the entry's event and the file's event exactly once each.
            Assert.Equal((1, 1), (onEntry, onFile));
        }
        MainConfig.ziplineMaxSlope.SettingChanged -= entryChanged;
        mod.Config.SettingChanged -= fileChanged;
    }

    [Fact]
    public void SettingsUnderOldSectionNamesAreCarriedOver()
    {
        // Appends an old [Ziplines] section with rope length 80 and slope 20, while the current
        // section's slope is 30. The rope length is carried over as 80, and the slope keeps the
        // current section's 30. The saved copy loses the old section, and one carried setting is
        // logged.
        NextStart(c => c.Replace("Max Slope = 60", "Max Slope = 30") + "[Ziplines]\n\nMax Rope Length = 80\n\nMax Slope = 20\n", copy =>
        {
            Assert.Equal(80f, MainConfig.ziplineMaxRopeLength.Value);
            Assert.Equal(30f, MainConfig.ziplineMaxSlope.Value);
            string saved = File.ReadAllText(copy);
            Assert.DoesNotContain("[Ziplines]", saved);
            Assert.Contains("Max Rope Length = 80\n", saved);
            Assert.Contains("[Info] [CorewoodFortified] Carried 1 setting(s) over from old section names in the config file.", Jotunn.Logger.Lines);
        });
    }

    [Fact]
    public void TranslationsLoadIntoTheGameWithEnglishForMissingTexts()
    {
        CorewoodFortifiedMod mod = AddOn.Start();
        string german = Path.Combine(Translations, "Mods", "German", "de.json");
        string english = Path.Combine(Translations, "English", "en.json");
        WriteFile(german, "{\"piece_mm_corewood_fortified_entrance\": \"Festungstor\", \"text_chain_too_far\": \"Zu weit: $1 m (höchstens $2)\"}");
        WriteFile(english, "{\"piece_mm_corewood_fortified_wall\": \"Rampart\"}");
        try
        {
            // As the start does: load the files, fill the missing English, then the game sets up its language.
            int builtIn = int.Parse(Regex.Match(Jotunn.Logger.Lines.First(l => l.Contains("English translation(s) missing")), @"\] (\d+) English").Groups[1].Value);
            LocalisedText.Localization.ClearAll();
            mod.LoadLocalisationData(Translations);
            Assert.Equal(builtIn - 1, LocalisedText.AddMissingLocalisations());
            Localization.instance.SetupLanguage("German");

            Assert.Equal("Festungstor", Text("piece_mm_corewood_fortified_entrance"));
            Assert.Equal("Rampart", Text("piece_mm_corewood_fortified_wall"));
            // $1 and $2 are replaced in order by the arguments.
            Assert.Equal("Zu weit: 70 m (höchstens 60)", LocalisedText.Get("text_chain_too_far", "70", "60"));
            // The German file has no text for this key, so the built-in English is used.
            Assert.Equal("Too close: 3 m (at least 5)", LocalisedText.Get("text_chain_too_close", "3", "5"));
        }
        finally
        {
            RemoveTranslations(Path.Combine(Translations, "Mods"), Path.GetDirectoryName(english));
        }
        // With the files removed and English set up again, the built-in name returns.
        Assert.Equal("Fortified Wall", Text("piece_mm_corewood_fortified_wall"));
    }

    [Fact]
    public void TranslationFileWithBrokenJsonIsLoggedAndBuiltInNamesStay()
    {
        string broken = Path.Combine(Translations, "English", "broken.json");
        WriteFile(broken, "{\"piece_mm_corewood_fortified_entrance\": \"Gatehouse\"");
        try
        {
            ReloadTranslations();
            Assert.Contains(Jotunn.Logger.Lines, l => l.StartsWith("[Warning] [CorewoodFortified] Could not reload the translation files:"));
            Assert.Equal("Fortified Entrance", Text("piece_mm_corewood_fortified_entrance"));
        }
        finally
        {
            RemoveTranslations(Path.GetDirectoryName(broken));
        }
    }

    [Fact]
    public void TranslationFileDirectlyInTranslationsIsSkippedWithAWarning()
    {
        string loose = Path.Combine(Translations, "loose.json");
        WriteFile(loose, "{\"piece_mm_corewood_fortified_entrance\": \"Gatehouse\"}");
        try
        {
            ReloadTranslations();
            // A file placed directly in the translations folder, outside any language folder, is
            // skipped with a warning.
            Assert.Contains(Jotunn.Logger.Lines, l => l.StartsWith("[Warning] [CorewoodFortified] Skipping " + loose + ": translation files must be in a language folder"));
            Assert.Equal("Fortified Entrance", Text("piece_mm_corewood_fortified_entrance"));
        }
        finally
        {
            RemoveTranslations(loose);
        }
    }

    // Makes a change and lets the file watcher report it while game time stands nearly still.
    private static void Change(Action change)
    {
        change();
        // 25 sleeps of 20 ms give the watcher about half a second of real time, while game time
        // moves only 25 × 0.001 = 0.025 s.
        for (int i = 0; i < 25; i++)
        {
            Thread.Sleep(20);
            FrameLoop.Step(0.001f);
        }
    }

    // What `read` shows 0.4 s and 0.6 s of game time after the change.
    private static (string, string) AfterChange(Action change, Func<string> read)
    {
        Change(change);
        // Reads at 0.4 s and 0.6 s fall either side of the half-second wait, so the first still
        // shows the old text and the second the new.
        FrameLoop.Step(0.4f);
        string early = read();
        FrameLoop.Step(0.2f);
        return (early, read());
    }

    [Fact]
    public void LiveReloadAppliesTranslationChangesHalfASecondAfterTheLast()
    {
        AddOn.Start();
        // Cleared so the last assertion covers only this test's frames.
        FrameLoop.Errors.Clear();
        string folder = Path.Combine(Translations, "English");
        string file = Path.Combine(folder, "live.json");
        Func<string> live = () => Text("text_cwf_live");
        Func<string> entrance = () => Text("piece_mm_corewood_fortified_entrance");
        try
        {
            Change(() => Directory.CreateDirectory(folder));
            // Before the reload the key shows as is, with its $; afterwards it reads Live.
            Assert.Equal(("$text_cwf_live", "Live"), AfterChange(() => File.WriteAllText(file, "{\"text_cwf_live\": \"Live\"}"), live));
            Assert.Equal(("Fortified Entrance", "Gatehouse"), AfterChange(() => File.WriteAllText(file, "{\"piece_mm_corewood_fortified_entrance\": \"Gatehouse\"}"), entrance));
            Assert.Equal("$text_cwf_live", live());
            // A file renamed to .off is no longer read, so the built-in name returns.
            Assert.Equal(("Gatehouse", "Fortified Entrance"), AfterChange(() => File.Move(file, file + ".off"), entrance));

            // Renamed back, then deleted 0.3 s later: one reload, 0.5 s after the delete.
            Change(() => File.Move(file + ".off", file));
            FrameLoop.Step(0.3f);
            // The renamed-back file holds Gatehouse, so a reload from the rename would have shown
            // it at the early read. Both reads show the built-in name, so the delete restarted the
            // wait, and the single reload came after the file was gone.
            Assert.Equal(("Fortified Entrance", "Fortified Entrance"), AfterChange(() => File.Delete(file), entrance));
        }
        finally
        {
            AfterChange(() => Directory.Delete(folder, true), live);
        }
        // A value written straight into the game's table survives a second of frames, so no reload
        // is still pending.
        Localization.instance.m_translations["piece_mm_corewood_fortified_entrance"] = "untouched";
        FrameLoop.Run(1f);
        Assert.Equal("untouched", entrance());
        Localization.instance.SetupLanguage("English");
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void FeatureSwitchesTakeTheirPiecesOutOfTheHammerAndBack()
    {
        AddOn.Start();
        PieceTable hammer = PieceManager.Instance.GetPieceTable("_HammerPieceTable");
        List<string[]> Lists()
        {
            hammer.UpdateAvailable(null, Player.m_localPlayer, false, false);
            // Returns the available list, the enabled list, then one list per category, each as
            // sorted names so they compare directly.
            return new IEnumerable<Piece>[] { hammer.m_availablePieces, hammer.m_enabledPieces }.Concat(hammer.m_availablePiecesByCategory)
                .Select(l => l.Select(p => p.name).OrderBy(n => n).ToArray()).ToList();
        }
        List<string[]> all = Lists();
        (ConfigEntry<bool>, string[])[] switches =
        {
            (MainConfig.enableElevators, new[] { "mm_corewood_fortified_wall_elevator", "mm_corewood_fortified_corner_tower" }),
            (MainConfig.enableChainTowers, new[] { "mm_corewood_chain_tower_small", "mm_corewood_chain_tower_medium", "mm_corewood_chain_tower_large" }),
            (MainConfig.enableZiplines, new[] { "mm_corewood_zipline_post" }),
            (MainConfig.enableTurrets, new[] { "mm_corewood_fortified_turret" }),
            (MainConfig.enableOrganCannon, new[] { "mm_corewood_organ_cannon" }),
            (MainConfig.enableTraps, new[] { "mm_corewood_flame_trap", "mm_corewood_saw_wall", "mm_corewood_spike_floor", "mm_corewood_floor_blades",
                "mm_corewood_ground_trap", "mm_corewood_fortified_entrance_trap", "mm_corewood_trap_controller" }),
        };
        foreach ((ConfigEntry<bool> enabled, string[] pieces) in switches)
        {
            // Each switch's pieces must be in the hammer to begin with, so the check below has
            // something to remove.
            Assert.Subset(all[0].ToHashSet(), pieces.ToHashSet());
            using (AddOn.Set(enabled, false))
            {
                List<string[]> off = Lists();
                for (int i = 0; i < all.Count; i++)
                {
                    // With the switch off, every list equals the full one minus that switch's
                    // pieces, so no other piece is touched.
                    Assert.Equal(all[i].Except(pieces), off[i]);
                }
            }
            // Switched back on, every list is whole again.
            Assert.Equal(all, Lists());
        }
    }
}
