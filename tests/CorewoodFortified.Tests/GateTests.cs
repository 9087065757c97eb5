/*
 * Places the gates, drawbridges and braziers in the game and checks what a use spawns. The Spawned
 * helper snapshots every scene object, runs the action and keeps the new root objects, which are
 * the effects played. It also collects those objects so Dispose can destroy them. The tests
 * compare the sorted prefab names of the effects, their AudioSource volume against the sound
 * settings, and the door state stored in the ZDO.
 */
using Jotunn.Managers;

namespace CorewoodFortified.Tests;

public class GateTests : GameTest
{
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    // The objects the action creates at the root of the scene (the effects it plays); removed after the test.
    private List<GameObject> Spawned(Action act)
    {
        HashSet<GameObject> before = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).ToHashSet();
        act();
        List<GameObject> made = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
            .Where(g => !before.Contains(g) && !g.transform.parent).ToList();
        m_spawned.AddRange(made);
        return made;
    }

    /// <summary>
    /// Names are sorted, so a use that spawns a sound and an effect compares the same whatever
    /// order they were created in.
    /// </summary>
    private static string[] Names(List<GameObject> objects) => objects.Select(Utils.GetPrefabName).Order().ToArray();

    /// <summary>
    /// Assert.Single fails unless the action spawned exactly one object.
    /// </summary>
    private static float Volume(List<GameObject> sounds) => Assert.Single(sounds).GetComponent<AudioSource>().volume;

    public override void Dispose()
    {
        m_spawned.ForEach(Object.Destroy);
        base.Dispose();
    }

    [Fact]
    public void GatesAndDrawbridgesOpenAndCloseWithTheirSounds()
    {
        var expected = new (string Piece, string Open, string Close)[]
        {
            ("mm_corewood_fortified_gates", "sfx_door_open", "sfx_door_close"),
            ("mm_corewood_fortified_fence_gate", "sfx_door_open", "sfx_door_close"),
            ("mm_corewood_fortified_drawbridge", "sfx_oc_drawbridge_cwf", "sfx_oc_drawbridge_cwf"),
            ("mm_corewood_fortified_liftgate", "sfx_open_fortified_cwf", "sfx_close_fortified_cwf"),
            ("mm_corewood_fortified_drawbridge_large", "sfx_open_fortified_cwf", "sfx_close_fortified_cwf"),
            ("mm_corewood_fortified_drawbridge_roofed", "sfx_open_fortified_cwf", "sfx_close_fortified_cwf"),
        };
        for (int i = 0; i < expected.Length; i++)
        {
            // Each piece gets its own spot, 10 m apart along x, so the uses and effects of
            // different pieces do not mix.
            GameObject gate = AddOn.Place(expected[i].Piece, new Vector3(-145f + 10f * i, 0f, -145f));
            ZDO zdo = gate.GetComponent<ZNetView>().GetZDO();

            // The first use opens the door, storing state 1, and the next closes it back to 0,
            // each with exactly one sound.
            Assert.Equal(new[] { expected[i].Open }, Names(Spawned(() => Player.m_localPlayer.Interact(gate, false, false))));
            Assert.Equal(1, zdo.GetInt(ZDOVars.s_state));
            Assert.Equal(new[] { expected[i].Close }, Names(Spawned(() => Player.m_localPlayer.Interact(gate, false, false))));
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));
        }
    }

    [Fact]
    public void FortifiedGateSoundsGetTheirVolumeSetting()
    {
        // Both are disposed at the end of the method, which puts the settings back, as the organ
        // cannon tests show for other settings.
        using var gate = AddOn.Set(MainConfig.gateSoundVolume, 0.3f);
        using var large = AddOn.Set(MainConfig.largeDrawbridgeSoundVolume, 0.6f);
        float OpenVolume(string piece, float x)
        {
            GameObject door = AddOn.Place(piece, new Vector3(x, 0f, -135f));
            return Volume(Spawned(() => Player.m_localPlayer.Interact(door, false, false)));
        }

        // The large and roofed drawbridges take the large-drawbridge volume; the liftgate and the
        // plain drawbridge take the gate volume.
        Assert.Equal(0.6f, OpenVolume("mm_corewood_fortified_drawbridge_large", -145f));
        Assert.Equal(0.6f, OpenVolume("mm_corewood_fortified_drawbridge_roofed", -135f));
        Assert.Equal(0.3f, OpenVolume("mm_corewood_fortified_liftgate", -125f));
        Assert.Equal(0.3f, OpenVolume("mm_corewood_fortified_drawbridge", -115f));
        // The game's door sound is not one of the add-on's and keeps its own volume.
        Assert.Equal(1f, OpenVolume("mm_corewood_fortified_gates", -105f));
        // Made outside Door.SetState, after a large drawbridge: the sound is left alone.
        GameObject sfx = PrefabManager.Instance.GetPrefab("sfx_close_fortified_cwf");
        Assert.Equal(1f, Volume(Spawned(() => Object.Instantiate(sfx, new Vector3(-145f, 0f, -135f), Quaternion.identity))));
    }

    [Fact]
    public void CustomSoundsAreRoutedThroughTheGameSoundMixer()
    {
        var mixer = PrefabManager.Instance.GetPrefab("sfx_door_open").GetComponentInChildren<AudioSource>().outputAudioMixerGroup;

        Assert.NotNull(mixer);
        // The add-on lists 12 sound prefabs, and each must output to the same mixer group as the
        // game's door-open sound.
        Assert.Equal(12, CorewoodFortifiedMod.SfxPrefabs.Length);
        Assert.All(CorewoodFortifiedMod.SfxPrefabs, name =>
            Assert.Same(mixer, ZNetScene.instance.GetPrefab(name).GetComponentInChildren<AudioSource>().outputAudioMixerGroup));
    }

    [Fact]
    public void BraziersBurnCoalAndPlayTheirFuelEffects()
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData coal = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>().m_itemData;
        foreach (string piece in new[] { "mm_corewood_fortified_brazier_small", "mm_corewood_fortified_brazier_large" })
        {
            GameObject brazier = AddOn.Place(piece, new Vector3(piece.EndsWith("small") ? -145f : -140f, 0f, -125f));
            Fireplace fireplace = brazier.GetComponent<Fireplace>();
            // One coal is added for each brazier. A use feeds it in, leaving fuel at 1 and no coal
            // in the inventory, so the player is expected to hold no coal beforehand.
            inventory.AddItem(coal.Clone());

            Assert.Equal("Coal", fireplace.m_fuelItem.name);
            Assert.Equal(new[] { "sfx_FireAddFuel", "vfx_walltorch_addFuel" },
                Names(Spawned(() => Assert.True(Player.m_localPlayer.Interact(brazier, false, false)))));
            Assert.Equal(1f, fireplace.GetFuel());
            Assert.Equal(0, inventory.CountItems("$item_coal"));
        }
    }
}
