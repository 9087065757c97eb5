/*
 * Drives the electric fence pieces through the running game and checks the results after advancing
 * frames. A controller placed with Eitr in its store keeps the fences in its range live. The tests
 * read the controller's ZDO values, its child objects and sounds, and the hover texts. Power is a
 * float that falls by about one per game second while live; burning one Eitr refills it, and
 * turning the controller off stops the drain. Fences go live only with a live controller in range,
 * and only then do their beams show flickering arcs.
 */
using static CorewoodFortified.Tests.TrapTests;

namespace CorewoodFortified.Tests;

public class FenceTests : GameTest
{
    /// <summary>
    /// Shared placing point: fences go 10 m or 5 m from it and controllers 10 m along x, close
    /// enough that the tests expect them to link.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(30f, 0f, -100f);
    private static Player Me => Player.m_localPlayer;
    /// <summary>
    /// Error count taken when xUnit builds the test instance, so Dispose fails the test only on
    /// errors logged during that test.
    /// </summary>
    private readonly int m_errors = FrameLoop.Errors.Count;

    public override void Dispose()
    {
        // A plain use of the controller opens its store in the inventory screen; hiding it keeps
        // the open screen from carrying into the next test.
        InventoryGui.Hide();
        base.Dispose();
        ClearEffects();
        Assert.Equal(m_errors, FrameLoop.Errors.Count);
    }

    private static ItemDrop.ItemData Item(string name, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    /// <summary>
    /// Searches inactive children too, so the store is found even while its container object is
    /// hidden.
    /// </summary>
    private static Inventory Store(GameObject controller) => controller.GetComponentInChildren<Container>(true).GetInventory();

    [Fact]
    public void FenceController_BurnsEitrWhileOnWithAFenceInRange()
    {
        GameObject controller = AddOn.Place("mm_corewood_fence_controller_new", Spot);
        Inventory store = Store(controller);
        Assert.Equal("$piece_mm_corewood_fence_controller", store.m_name);
        Assert.Equal(Container.PrivacySetting.Public, controller.GetComponentInChildren<Container>(true).m_privacy);
        store.AddItem(Item("Eitr", 2));
        ZDO zdo = Zdo(controller);
        // With Eitr stored but no fence in range, a second passes with nothing burnt and the
        // controller stays dead.
        FrameLoop.Run(1f);
        Assert.Equal(2, store.CountItems("$item_eitr"));
        Assert.False(zdo.GetBool("cwf_fence_live"));

        AddOn.Place("mm_corewood_electric_fence", Spot + new Vector3(0f, 0f, 10f));
        FrameLoop.Run(0.6f);
        // Within 0.6 s of a fence appearing, one Eitr is burnt and the power starts just under
        // 600, having already ticked down a little.
        Assert.Equal(1, store.CountItems("$item_eitr"));
        Assert.True(zdo.GetBool("cwf_fence_live"));
        Assert.True(Child(controller, "_enabled").activeSelf);
        float power = zdo.GetFloat("cwf_fence_power");
        Assert.InRange(power, 599f, 599.5f);
        FrameLoop.Run(1f);
        // One more second drains between 0.5 and 1.5 power, about one unit per game second.
        Assert.InRange(power - zdo.GetFloat("cwf_fence_power"), 0.5f, 1.5f);
        AudioSource loop = Child(controller, "trap_loop_sound").GetComponent<AudioSource>();
        Assert.True(loop.isPlaying);
        // The controller's loop plays at 0.25 volume, quieter than a live fence's 0.7 checked
        // below.
        Assert.Equal(0.25f, loop.volume, 3);

        // A plain use opens the store; the use with the third argument true toggles the fences
        // instead.
        Assert.True(Me.Interact(controller, false, false));
        Assert.True(InventoryGui.IsVisible());

        Me.Interact(controller, false, true);
        Assert.Equal("Fences turned off", Me.m_messages.Last().Text);
        Assert.True(zdo.GetBool("cwf_fence_turned_off"));
        Assert.False(zdo.GetBool("cwf_fence_live"));
        Assert.False(Child(controller, "_enabled").activeSelf);
        Assert.Equal(1, Spawned("sfx_guardstone_deactivate"));

        // Power written straight into the ZDO stays 192 over 0.6 s, so a turned-off controller
        // does not drain. The hover adds the stored Eitr: 192 s + 1 × 600 s = 792 s, shown as 13m
        // 12s.
        zdo.Set("cwf_fence_power", 192f);
        FrameLoop.Run(0.6f);
        Assert.Equal(192f, zdo.GetFloat("cwf_fence_power"));
        Assert.Contains("$item_eitr: 1\n<color=#A8D8FF>Power lasts 13m 12s</color>", Hover(controller));
        // At 60 minutes per Eitr the hover shows 192 + 3600 = 3792 s as 1h 03m, with the seconds
        // dropped.
        using (AddOn.Set(MainConfig.fenceEitrMinutes, 60f))
        {
            Assert.Contains("Power lasts 1h 03m", Hover(controller));
        }

        Me.Interact(controller, false, true);
        Assert.Equal("Fences turned on", Me.m_messages.Last().Text);
        Assert.True(zdo.GetBool("cwf_fence_live"));
        Assert.Equal(1, Spawned("sfx_guardstone_activate"));
    }

    [Fact]
    public void FenceController_GoesDeadWhenItsEitrRunsOut()
    {
        GameObject controller = AddOn.Place("mm_corewood_fence_controller_new", Spot);
        GameObject fence = AddOn.Place("mm_corewood_electric_fence", Spot + new Vector3(0f, 0f, 10f));
        Store(controller).AddItem(Item("Eitr", 1));
        // One Eitr at one minute gives 60 s of power. The controller is live after 1.1 s, and 60 s
        // more in half-second steps drains it to zero with no Eitr left to burn.
        using (AddOn.Set(MainConfig.fenceEitrMinutes, 1f))
        {
            FrameLoop.Run(1.1f);
            Assert.True(Zdo(controller).GetBool("cwf_fence_live"));
            FrameLoop.Run(60f, 0.5f);
        }
        Assert.False(Zdo(controller).GetBool("cwf_fence_live"));
        Assert.Equal(0f, Zdo(controller).GetFloat("cwf_fence_power"));
        Assert.Contains("$item_eitr: 0\n<color=#FF8080>No Eitr</color>", Hover(controller));
        // The fence in range goes dead along with its controller and names the cause in its hover.
        Assert.False(Child(fence, "_enabled").activeSelf);
        Assert.EndsWith("(No Eitr)", Hover(fence));
    }

    [Fact]
    public void FencePatches_StoreTakesOnlyEitr()
    {
        Inventory store = Store(AddOn.Place("mm_corewood_fence_controller_new", Spot));
        ItemDrop.ItemData wood = Item("Wood", 1);
        // Every way of adding to the controller's store refuses Wood: the capacity check, the
        // plain add, the add at a slot, and the add with an amount and slot.
        Assert.False(store.CanAddItem(wood));
        Assert.False(store.AddItem(wood));
        Assert.False(store.AddItem(wood, new Vector2i(0, 0)));
        Assert.False(store.AddItem(wood, 1, 0, 0, true));
        Assert.Empty(store.GetAllItems());
        Assert.True(store.AddItem(Item("Eitr", 1), new Vector2i(0, 0)));

        // A two-slot chest and two grids built directly let the test call DropItem the way a drag
        // between containers does.
        Inventory chest = new Inventory("$piece_chest", 2, 1);
        Assert.True(chest.AddItem(wood, new Vector2i(0, 0)));
        InventoryGrid storeGrid = new GameObject("store_grid").AddComponent<InventoryGrid>();
        InventoryGrid chestGrid = new GameObject("chest_grid").AddComponent<InventoryGrid>();
        storeGrid.m_inventory = store;
        chestGrid.m_inventory = chest;
        ItemDrop.ItemData eitr = store.GetItemAt(0, 0);
        // Wood dragged into the store, or swapped into it by dragging its Eitr onto the wood.
        Assert.False(storeGrid.DropItem(chest, wood, 1, new Vector2i(1, 0)));
        Assert.False(chestGrid.DropItem(store, eitr, 1, new Vector2i(0, 0)));
        Assert.Equal(eitr, store.GetItemAt(0, 0));
        // Dropping the Eitr on the chest's empty second slot moves nothing back into the store, so
        // it is allowed and the chest then holds both items.
        Assert.True(chestGrid.DropItem(store, eitr, 1, new Vector2i(1, 0)));
        Assert.Equal(2, chest.GetAllItems().Count);
        // The grids' objects were made by this test and are removed here.
        Object.Destroy(storeGrid.gameObject);
        Object.Destroy(chestGrid.gameObject);
    }

    [Fact]
    public void ElectricFence_IsLiveOnlyWithALiveControllerInRange()
    {
        GameObject[] fences = { AddOn.Place("mm_corewood_electric_fence", Spot),
            AddOn.Place("mm_corewood_electric_fence_4m", Spot + new Vector3(0f, 0f, 5f)) };
        // With no controller anywhere, the hover ends with a hint to build one.
        FrameLoop.Run(0.6f);
        Assert.EndsWith("\nNeeds a Fence Controller nearby", Hover(fences[0]));
        GameObject controller = AddOn.Place("mm_corewood_fence_controller_new", Spot + new Vector3(10f, 0f, 0f));
        FrameLoop.Run(0.6f);
        // A controller in range but without Eitr leaves the fence dead, with a "(No Eitr)" suffix.
        Assert.EndsWith("Electric Fence 2m (No Eitr)", Hover(fences[0]));
        Assert.False(Child(fences[0], "_enabled").activeSelf);

        Store(controller).AddItem(Item("Eitr", 1));
        FrameLoop.Run(1.1f);
        // Once the controller burns its Eitr, both fences' damage areas turn on and each plays the
        // placement effect once, so two in all.
        Assert.All(fences, f => Assert.True(f.GetComponentInChildren<Aoe>().gameObject.activeInHierarchy));
        Assert.EndsWith("($piece_guardstone_active)", Hover(fences[1]));
        Assert.Equal(2, Spawned("vfx_Place_workbench"));
        AudioSource loop = Child(fences[0], "trap_loop_sound").GetComponent<AudioSource>();
        Assert.True(loop.isPlaying);
        Assert.Equal(0.7f, loop.volume, 3);
        Aoe aoe = fences[1].GetComponentInChildren<Aoe>();
        Assert.Equal(100f, aoe.m_damage.m_lightning, 3);
        // The damage setting reaches an already placed fence's Aoe: its total becomes 40 in place
        // of the 100 lightning.
        using (AddOn.Set(MainConfig.electricFenceDamage, 40f))
        {
            Assert.Equal(40f, aoe.m_damage.GetTotalDamage(), 3);
        }

        Me.Interact(controller, false, true);
        FrameLoop.Run(0.6f);
        Assert.All(fences, f => Assert.False(Child(f, "_enabled").activeSelf));
        Assert.EndsWith("($piece_guardstone_inactive)", Hover(fences[0]));
        // Still two, so going dead plays no placement effect.
        Assert.Equal(2, Spawned("vfx_Place_workbench"));
        // The fence's loop has stopped by one second after the switch-off.
        FrameLoop.Run(0.4f);
        Assert.False(loop.isPlaying);
    }

    [Fact]
    public void ElectricFenceArcs_FlickerAlongTheBeamsWhileLive()
    {
        GameObject fence = AddOn.Place("mm_corewood_electric_fence", Spot);
        GameObject longFence = AddOn.Place("mm_corewood_electric_fence_4m", Spot + new Vector3(0f, 0f, 5f));
        // The long fence's beam meshes are unreadable: its bolts follow their bounds.
        Mesh[] meshes = longFence.GetComponentsInChildren<MeshFilter>(true).Select(m => m.sharedMesh).ToArray();
        Array.ForEach(meshes, m => m.isReadable = false);
        // Readability is off only for the first frame after placing and is restored for the rest
        // of the test.
        FrameLoop.Step();
        Array.ForEach(meshes, m => m.isReadable = true);
        LineRenderer[] lines = fence.GetComponentsInChildren<LineRenderer>(true);
        // Each 2 m fence has six glow lines and six core lines, all hidden while the fence is
        // dead.
        Assert.Equal(6, lines.Count(l => l.name == "electric_glow" && l.widthMultiplier == 0.1f));
        Assert.Equal(6, lines.Count(l => l.name == "electric_core" && l.widthMultiplier == 0.018f));
        Assert.Equal("cwf_electric_strip", lines[0].sharedMaterial.mainTexture.name);
        Assert.All(lines, l => Assert.False(l.enabled));

        GameObject controller = AddOn.Place("mm_corewood_fence_controller_new", Spot + new Vector3(10f, 0f, 0f));
        Store(controller).AddItem(Item("Eitr", 1));
        FrameLoop.Run(1.1f);
        // Over 100 redraws of 0.06 s, each enabled line's middle point (index 16 of 33) must move.
        // The lit count is summed over all 12 lines, giving 12 × 100 = 1200 samples, of which 70
        // to 90 percent are expected lit.
        int lit = 0;
        for (int redraw = 0; redraw < 100; redraw++)
        {
            Vector3[] before = lines.Select(l => l.GetPosition(16)).ToArray();
            FrameLoop.Run(0.06f);
            lit += lines.Count(l => l.enabled);
            Assert.All(lines.Where(l => l.enabled), l => Assert.NotEqual(before[Array.IndexOf(lines, l)], l.GetPosition(16)));
        }
        Assert.InRange(lit / 1200f, 0.7f, 0.9f);
        // Bolts run along x from -1 to 1 on the 2 m fence and from -2 to 2 on the 4 m one, and
        // start at one of the beam heights 0.5, 1 or 1.5.
        foreach ((GameObject piece, float end) in new[] { (fence, 1f), (longFence, 2f) })
        {
            LineRenderer line = piece.GetComponentsInChildren<LineRenderer>().First(l => l.enabled);
            Assert.Equal(33, line.positionCount);
            Assert.Equal(-end, line.GetPosition(0).x, 3);
            Assert.Equal(end, line.GetPosition(32).x, 3);
            Assert.Contains(line.GetPosition(0).y, new[] { 0.5f, 1f, 1.5f });
        }

        Me.Interact(controller, false, true);
        FrameLoop.Run(0.6f);
        // Switching the controller off hides every arc again.
        Assert.All(lines, l => Assert.False(l.enabled));
    }
}
