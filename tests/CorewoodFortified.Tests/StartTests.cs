/*
 * Checks the add-on's start-up in two ways. One test starts it in the game scene and inspects the
 * settings file it writes, its translation folder, bundle, sound prefabs and Harmony patches, and
 * every hammer piece it registers. The other launches a separate process with a settings file that
 * turns the add-on off. It checks that the start then binds and writes only the settings.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;

namespace CorewoodFortified.Tests;

public class StartTests
{
    /// <summary>
    /// Expected piece prefab names in the exact order they must appear in the hammer's category.
    /// The test compares whole sequences, so a reordered, missing or extra piece in the category
    /// fails it.
    /// </summary>
    private static readonly string[] s_pieces =
    {
        "mm_corewood_fortified_entrance", "mm_corewood_fortified_drawbridge_large", "mm_corewood_fortified_entrance_trap",
        "mm_corewood_fortified_wall", "mm_corewood_fortified_wall_stairs", "mm_corewood_fortified_wall_stairs_alt",
        "mm_corewood_fortified_tjunction", "mm_corewood_fortified_corner", "mm_corewood_fortified_corner_alt",
        "mm_corewood_fortified_corner_curved", "mm_corewood_fortified_wall_elevator", "mm_corewood_fortified_corner_tower",
        "mm_corewood_fortified_entrance_roofed", "mm_corewood_fortified_drawbridge_roofed", "mm_corewood_fortified_wall_roofed",
        "mm_corewood_fortified_wall_stairs_roofed", "mm_corewood_fortified_wall_stairs_alt_roofed",
        "mm_corewood_fortified_tjunction_roofed", "mm_corewood_fortified_corner_roofed", "mm_corewood_fortified_corner_roofed_alt",
        "mm_corewood_fortified_corner_curved_roofed", "mm_corewood_fortified_gates", "mm_corewood_fortified_drawbridge",
        "mm_corewood_fortified_liftgate", "mm_corewood_internal_wall", "mm_corewood_internal_doorway", "mm_corewood_internal_corner",
        "mm_corewood_internal_corner_curved", "mm_corewood_internal_tjunction", "mm_corewood_fortified_fence",
        "mm_corewood_fortified_fence_large", "mm_corewood_fortified_fence_windowed", "mm_corewood_fortified_fence_gate",
        "mm_corewood_fortified_turret", "mm_corewood_organ_cannon", "mm_corewood_fortified_spikes",
        "mm_corewood_fortified_spikes_bronze", "mm_corewood_fortified_spikes_iron", "mm_corewood_fortified_spikes_blackmetal",
        "mm_corewood_fortified_spikes_flametal", "mm_corewood_fortified_spikes_gold", "mm_corewood_fortified_brazier_small",
        "mm_corewood_fortified_brazier_large", "mm_corewood_chain_tower_small", "mm_corewood_chain_tower_medium",
        "mm_corewood_chain_tower_large", "mm_corewood_zipline_post", "mm_corewood_flame_trap", "mm_corewood_saw_wall",
        "mm_corewood_spike_floor", "mm_corewood_floor_blades", "mm_corewood_ground_trap", "mm_corewood_trap_controller",
        "mm_corewood_electric_fence", "mm_corewood_electric_fence_4m", "mm_corewood_fence_controller_new",
    };

    [Fact]
    public void PluginStartRegistersEveryPieceInTheHammerCategory()
    {
        // AddOn.Start returns the started mod instance, whose Config is read below to count the
        // bound entries.
        CorewoodFortifiedMod mod = AddOn.Start();

        // Plug-in start: settings in their file, folders, bundle, sounds, patches.
        string cfg = File.ReadAllText(AddOn.ConfigFile);
        Assert.Contains("[1 - General Settings]", cfg);
        Assert.Contains("[8 - Sounds]", cfg);
        // Each bound setting is written as one "key = value" line, and comment lines start with
        // "#". The count of such lines in the file must therefore equal the number of entries the
        // ConfigFile holds; a setting left out of the file makes the two counts differ.
        Assert.Equal(((IDictionary<ConfigDefinition, ConfigEntryBase>)mod.Config).Count,
            cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.True(Directory.Exists(CorewoodFortifiedMod.TranslationFilePath));
        Assert.NotNull(CorewoodFortifiedMod.cwfortified);
        // Each name in SfxPrefabs has to resolve in the scene's prefab table, which shows the
        // sounds were registered and not only listed.
        Assert.All(CorewoodFortifiedMod.SfxPrefabs, name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
        // Finding MonoUpdaters.FixedUpdate among all patched methods confirms the Harmony patches
        // were applied during start.
        Assert.Contains(AccessTools.Method(typeof(MonoUpdaters), nameof(MonoUpdaters.FixedUpdate)), Harmony.GetAllPatchedMethods());
        Assert.True(Game.isModded);

        // Piece registration: the category holds every piece in LoadPieces order, each with its station and requirements.
        Piece.PieceCategory category = PieceManager.Instance.GetPieceCategory("CoreWood-Fortified").Value;
        // Only hammer pieces whose category equals the add-on's own are kept, in table order, so
        // the comparison below also checks order.
        List<Piece> pieces = PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces
            .Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == category).ToList();
        Assert.Equal(s_pieces, pieces.Select(p => p.name));
        Assert.All(pieces, p =>
        {
            Assert.NotNull(p.m_craftingStation);
            Assert.NotEmpty(p.m_resources);
            Assert.All(p.m_resources, r => Assert.NotNull(r.m_resItem));
            Assert.NotEmpty(p.m_placeEffect.m_effectPrefabs);
            // A localized name that still contains "$" means its translation token was not found.
            Assert.DoesNotContain("$", Localization.instance.Localize(p.m_name));
        });
        // The turret is checked in detail: its three requirements in this order, the forge as
        // station, a destroyed effect with a prefab, and the cannon-ball item, forge recipe and
        // projectile it uses.
        Piece ballista = pieces.Single(p => p.name == "mm_corewood_fortified_turret");
        Assert.Equal(new[] { "BlackMetal", "YggdrasilWood", "MechanicalSpring" }, ballista.m_resources.Select(r => r.m_resItem.name));
        Assert.Equal("forge", ballista.m_craftingStation.name);
        Assert.NotNull(ballista.GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs[0].m_prefab);
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("mm_cannon_ball"));
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == "mm_cannon_ball" && r.m_craftingStation.name == "forge");
        Assert.NotNull(ZNetScene.instance.GetPrefab("mm_cannon_ball_projectile"));
        // The zipline rope prefab must be registered, and after start a RopeCarry object named
        // mm_corewood_ziplines must exist in the scene.
        Assert.NotNull(ZNetScene.instance.GetPrefab(ZiplineSetup.RopePrefab));
        Assert.Contains(Object.FindObjectsByType<RopeCarry>(FindObjectsSortMode.None), c => c.name == "mm_corewood_ziplines");
    }

    [Fact]
    public void PluginDisabledBindsOnlyTheSettings()
    {
        // A Guid in "N" form (32 hex digits, no dashes) gives each run its own temp folder, so
        // runs never share a settings file.
        string folder = Path.Combine(Path.GetTempPath(), "cwf-off-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Before start, the settings file holds only the master switch, set off. The start must
        // keep that value and still write every other section.
        File.WriteAllText(Path.Combine(folder, "CyvaNix.CorewoodFortified.cfg"), "[1 - General Settings]\nEnable Plugin = false\n");

        // The start runs in a process of its own, as the add-on's state is static.
        string example = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "Example.dll");
        // Example.dll sits beside the test assembly and runs with the folder as its only argument;
        // its standard output is captured to see what the start logged.
        var start = new ProcessStartInfo("dotnet", $"\"{example}\" \"{folder}\"") { RedirectStandardOutput = true };
        using Process process = Process.Start(start);
        // Reading all output before WaitForExit keeps the wait from stalling if the child fills
        // its output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("CorewoodFortified 1.0.5", output);
        // No piece prefab name appears in the output, which shows no pieces were registered while
        // the add-on was disabled.
        Assert.DoesNotContain("mm_corewood_", output);
        Assert.Contains("Enable Plugin = false", File.ReadAllText(Path.Combine(folder, "CyvaNix.CorewoodFortified.cfg")));
        Assert.Contains("[8 - Sounds]", File.ReadAllText(Path.Combine(folder, "CyvaNix.CorewoodFortified.cfg")));
        // Unlike the enabled start, which creates its translation folder, the disabled start must
        // not create the add-on's own folder.
        Assert.False(Directory.Exists(Path.Combine(folder, "CorewoodFortified")));
        Directory.Delete(folder, true);
    }
}
