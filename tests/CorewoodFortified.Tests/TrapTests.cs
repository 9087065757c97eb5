/*
 * Drives trap pieces through a stepped game loop and checks them by their synced ZDO values, child
 * objects, hover text and spawned effects. A trap controller switches the traps within its flat
 * range on or off. An enabled trap then wakes only while a character is inside its trigger sphere:
 * it runs its animations, moving parts, loop sound and hit areas, and it sleeps again after a
 * delay. Settings are changed inside AddOn.Set scopes, so the tests also show that changes act
 * live and revert when the scope ends. Dispose puts the player back, clears loose effect clones
 * and fails the test if frame errors were logged during it.
 */
namespace CorewoodFortified.Tests;

public class TrapTests : GameTest
{
    /// <summary>
    /// Spot lies 120 m from the origin, where Dispose returns the player, so traps placed there
    /// stay asleep until a test moves the player beside them.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(0f, 0f, -120f);
    private static Player Me => Player.m_localPlayer;
    /// <summary>
    /// Captured when the test instance is created, so Dispose compares against the error count at
    /// this test's start rather than against zero.
    /// </summary>
    private readonly int m_errors = FrameLoop.Errors.Count;

    public override void Dispose()
    {
        Me.transform.position = Vector3.zero;
        Me.m_health = 100f;
        base.Dispose();
        ClearEffects();
        Assert.Equal(m_errors, FrameLoop.Errors.Count);
    }

    /// <summary>
    /// Calls Spawned only to destroy leftover clones of these effects and discards the counts, so
    /// the counts a later test reads start from zero.
    /// </summary>
    internal static void ClearEffects() =>
        Array.ForEach(new[] { "sfx_guardstone_activate", "sfx_guardstone_deactivate", "vfx_Place_workbench" }, e => Spawned(e));

    internal static string Hover(GameObject go) => go.GetComponent<Hoverable>().GetHoverText();

    internal static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

    internal static GameObject Child(GameObject go, string name) =>
        go.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    // Counts the copies of an effect prefab standing loose in the world, and clears them away.
    internal static int Spawned(string prefab)
    {
        // Only root objects count, so an effect parented under a piece is neither counted nor
        // destroyed. Because found clones are destroyed as they are counted, a second call sees
        // only effects spawned since the first.
        GameObject[] found = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
            .Where(g => g.name == prefab + "(Clone)" && !g.transform.parent).ToArray();
        foreach (GameObject go in found)
        {
            Object.DestroyImmediate(go);
        }
        return found.Length;
    }

    // Steps frames until the condition holds, for at most 3 s.
    private static void RunUntil(Func<bool> done)
    {
        // 150 steps of 20 ms each make the 3 s. The final assert fails the test if the condition
        // never held.
        for (int i = 0; i < 150 && !done(); i++)
        {
            FrameLoop.Step();
        }
        Assert.True(done());
    }

    // A trap switched on by a controller beside it, with the player well away.
    private static GameObject PlaceTrap(string prefab, Vector3 at, float yaw = 0f)
    {
        // The controller goes 10 m along -x, and half a second passes before the trap is placed so
        // the controller is already active. The 0.6 s after placing gives the trap time to find
        // it.
        AddOn.Place("mm_corewood_trap_controller", at + new Vector3(-10f, 0f, 0f));
        FrameLoop.Run(0.5f);
        GameObject trap = AddOn.Place(prefab, at, yaw);
        FrameLoop.Run(0.6f);
        Assert.True(Zdo(trap).GetBool("cwf_trap_enabled"));
        return trap;
    }

    [Fact]
    public void TrapController_UseTogglesItOnAndOff()
    {
        GameObject controller = AddOn.Place("mm_corewood_trap_controller", Spot);
        FrameLoop.Run(0.5f);
        ZDO zdo = Zdo(controller);
        // A new controller starts active, with its _enabled child shown and _disabled hidden.
        Assert.True(zdo.GetBool("cwf_trap_active"));
        Assert.True(Child(controller, "_enabled").activeSelf);
        Assert.False(Child(controller, "_disabled").activeSelf);

        Assert.True(Me.Interact(controller, false, false));
        Assert.Equal("Traps turned off", Me.m_messages.Last().Text);
        Assert.True(zdo.GetBool("cwf_trap_turned_off"));
        Assert.False(zdo.GetBool("cwf_trap_active"));
        Assert.True(Child(controller, "_disabled").activeSelf);
        // Turning off plays the deactivate sound once. Spawned also clears that sound, so the
        // turn-on count below starts fresh.
        Assert.Equal(1, Spawned("sfx_guardstone_deactivate"));

        CircleProjector marker = controller.GetComponentInChildren<CircleProjector>(true);
        // While the radius setting is 40, the hover shows the off state. The range circle appears
        // with that radius on the next frame and hides itself again within 0.6 s.
        using (AddOn.Set(MainConfig.trapControllerRadius, 40f))
        {
            Assert.StartsWith("Trap Controller (Off)", Hover(controller));
            FrameLoop.Step();
            Assert.True(marker.gameObject.activeSelf);
            Assert.Equal(40f, marker.m_radius);
            FrameLoop.Run(0.6f);
            Assert.False(marker.gameObject.activeSelf);
        }

        Me.Interact(controller, false, false);
        Assert.Equal("Traps turned on", Me.m_messages.Last().Text);
        Assert.True(zdo.GetBool("cwf_trap_active"));
        Assert.Equal(1, Spawned("sfx_guardstone_activate"));

        // A player without access to the ward standing there is refused.
        GameObject ward = AddOn.Place("guard_stone", Spot + new Vector3(5f, 0f, 0f));
        // The ward has a creator id other than the local player's and is switched on, so the
        // controller stands inside an area the player has no access to.
        ward.GetComponent<Piece>().SetCreator(42L);
        Zdo(ward).Set(ZDOVars.s_enabled, true);
        int messages = Me.m_messages.Count;
        Me.Interact(controller, false, false);
        // A refused use adds no message and leaves the controller active, and the hover ends with
        // the no-access token.
        Assert.Equal(messages, Me.m_messages.Count);
        Assert.True(zdo.GetBool("cwf_trap_active"));
        Assert.EndsWith("$piece_noaccess", Hover(controller));
    }

    [Fact]
    public void TrapEnabler_SwitchesWithAControllerInRange()
    {
        string[] traps = { "mm_corewood_flame_trap", "mm_corewood_saw_wall", "mm_corewood_spike_floor",
            "mm_corewood_floor_blades", "mm_corewood_fortified_entrance_trap", "mm_corewood_ground_trap" };
        GameObject controller = AddOn.Place("mm_corewood_trap_controller", Spot);
        FrameLoop.Run(0.5f);
        // Six traps stand 6 m apart from x -15 to +15, 20 m ahead of the controller. The outermost
        // lie 25 m flat from it (15 across, 20 ahead), inside the range checked below.
        GameObject[] placed = traps.Select((t, i) => AddOn.Place(t, Spot + new Vector3(6f * i - 15f, 0f, 20f))).ToArray();
        FrameLoop.Run(0.6f);
        Assert.All(placed, t => Assert.True(Zdo(t).GetBool("cwf_trap_enabled")));
        // Being enabled at placement spawns no workbench effect. Only a later switch spawns one,
        // once per trap, as the count of six after turning off shows.
        Assert.Equal(0, Spawned("vfx_Place_workbench"));
        Assert.EndsWith("($piece_guardstone_active)", Hover(placed[0]));

        Me.Interact(controller, false, false);
        FrameLoop.Run(0.6f);
        Assert.All(placed, t => Assert.False(Zdo(t).GetBool("cwf_trap_enabled")));
        Assert.Equal(traps.Length, Spawned("vfx_Place_workbench"));
        Assert.EndsWith("($piece_guardstone_inactive)", Hover(placed[0]));
        Me.Interact(controller, false, false);
        FrameLoop.Run(0.6f);
        Assert.True(Zdo(placed[0]).GetBool("cwf_trap_enabled"));

        // Measured flat: 29 m off and a metre below is in range, 31 m is not.
        controller.transform.position = placed[0].transform.position + new Vector3(-29f, -1f, 0f);
        // The traps pick up controller changes over time, so each move of the controller is
        // followed by 0.6 s of frames before the flag is read.
        FrameLoop.Run(0.6f);
        Assert.True(Zdo(placed[0]).GetBool("cwf_trap_enabled"));
        controller.transform.position += new Vector3(-2f, 0f, 0f);
        FrameLoop.Run(0.6f);
        Assert.False(Zdo(placed[0]).GetBool("cwf_trap_enabled"));
        ZNetScene.instance.Destroy(controller);
        // With no controller left in range, one frame is enough for the hover to name the missing
        // controller.
        FrameLoop.Step();
        Assert.EndsWith("Needs a Trap Controller nearby", Hover(placed[0]));

        // The placement ghost of a trap shows the circles of the controllers it is in range of.
        GameObject other = AddOn.Place("mm_corewood_trap_controller", Spot);
        CircleProjector marker = other.GetComponentInChildren<CircleProjector>(true);
        // The player stands 5 m from the new controller and the camera is pitched 60° down, so the
        // ghost lands near the controller. The original camera rotation is restored afterwards.
        Quaternion look = GameCamera.instance.transform.rotation;
        Me.transform.position = Spot + new Vector3(5f, 0f, 0f);
        GameCamera.instance.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
        Me.SetupPlacementGhost(placed[0].GetComponent<Piece>());
        FrameLoop.Run(0.1f);
        Assert.True(marker.gameObject.activeSelf);
        // Clearing the ghost leaves no placement mode active for later tests.
        Me.SetupPlacementGhost(null);
        GameCamera.instance.transform.rotation = look;
    }

    [Fact]
    public void TrapProximity_WakesTheTrapWhileACharacterIsNear()
    {
        GameObject trap = PlaceTrap("mm_corewood_saw_wall", Spot);
        GameObject parts = Child(trap, "_enabled");
        Animator saws = trap.GetComponentInChildren<Animator>();
        SphereCollider trigger = Child(trap, "Trigger").GetComponent<SphereCollider>();
        // At scale 1 the trigger radius is the default 8, and the parts stay hidden while the
        // player is far away.
        Assert.Equal(8f, trigger.radius);
        Assert.False(parts.activeSelf);

        // Standing exactly 8 m away, on the sphere's edge, wakes the trap on the next frame and
        // sets the saws' Enabled animator flag.
        Me.transform.position = trap.transform.position + new Vector3(0f, 0f, 8f);
        FrameLoop.Step();
        Assert.True(parts.activeSelf);
        Assert.True(saws.GetBool("Enabled"));

        // Live setting changes, divided by the piece's largest scale.
        trap.transform.localScale = new Vector3(1f, 2f, 1f);
        using (AddOn.Set(MainConfig.sawWallTriggerRadius, 3f))
        {
            // The largest scale is 2, so the setting 3 gives 3 / 2 = 1.5. After the setting
            // reverts, the default 8 becomes 8 / 2 = 4.
            Assert.Equal(1.5f, trigger.radius);
            // The player now stands outside the shrunken sphere, yet the parts stay awake for 1.9
            // s and are off by 2.6 s. Sleep therefore comes only after a delay once no character
            // is near.
            FrameLoop.Run(1.9f);
            Assert.True(parts.activeSelf);
            FrameLoop.Run(0.7f);
            Assert.False(parts.activeSelf);
            Assert.False(saws.GetBool("Enabled"));
        }
        Assert.Equal(4f, trigger.radius);
    }

    [Fact]
    public void TrapDamage_ScalesEveryHitAreaToTheSetting()
    {
        GameObject trap = AddOn.Place("mm_corewood_flame_trap", Spot);
        Aoe aoe = trap.GetComponentInChildren<Aoe>(true);
        // The flame trap's total damage is 100 by default. The 250 setting lands in the fire
        // component, and leaving the scope restores the total.
        Assert.Equal(100f, aoe.m_damage.GetTotalDamage(), 3);
        using (AddOn.Set(MainConfig.flameTrapDamage, 250f))
        {
            Assert.Equal(250f, aoe.m_damage.m_fire, 3);
        }
        Assert.Equal(100f, aoe.m_damage.GetTotalDamage(), 3);
    }

    [Fact]
    public void Sounds_LoopWhileRunningAndStabOnStrike()
    {
        GameObject blades = PlaceTrap("mm_corewood_floor_blades", Spot);
        AudioSource loop = Child(blades, "trap_loop_sound").GetComponent<AudioSource>();
        // The loop sound is silent while the trap sleeps, before the player has come near.
        Assert.False(loop.isPlaying);
        Me.transform.position = blades.transform.position;
        using (AddOn.Set(MainConfig.floorBladesSoundVolume, 0.5f))
        {
            FrameLoop.Step();
            Assert.True(loop.isPlaying);
            // With the volume setting at 0.5, the running loop plays at pitch 1.5 and volume 0.4.
            Assert.Equal(1.5f, loop.pitch);
            Assert.Equal(0.4f, loop.volume, 3);
            Me.transform.position = Vector3.zero;
            RunUntil(() => !Child(blades, "_enabled").activeSelf);
            // After the trap falls asleep, the loop still plays one frame later at a volume
            // between full and silent, so it fades out; it has stopped within 0.3 s.
            FrameLoop.Step();
            Assert.True(loop.isPlaying);
            Assert.InRange(loop.volume, 0.01f, 0.39f);
            FrameLoop.Run(0.3f);
            Assert.False(loop.isPlaying);
        }

        GameObject spikes = PlaceTrap("mm_corewood_spike_floor", Spot + new Vector3(20f, 0f, 0f));
        GameObject hitArea = spikes.GetComponentInChildren<Aoe>(true).gameObject;
        Me.transform.position = spikes.transform.position;
        // The spikes strike within 0.04 s of the player stepping on them, and the strike plays one
        // spike sound.
        FrameLoop.Run(0.04f);
        Assert.Equal(1, Spawned("sfx_spikes_cwf"));
        // Its animation pulls the spikes back (a sound too) and strikes again.
        hitArea.SetActive(false);
        FrameLoop.Step();
        hitArea.SetActive(true);
        FrameLoop.Step();
        Assert.Equal(2, Spawned("sfx_spikes_cwf"));
    }

    [Fact]
    public void MovingParts_SpinWhileRunning()
    {
        GameObject blades = PlaceTrap("mm_corewood_floor_blades", Spot);
        Transform part = Child(blades, "floor_blades").transform;
        Me.transform.position = blades.transform.position;
        // After 0.4 s the blades are running. One 0.02 s step then turns them 21.6°, which is
        // 1080° a second, or three turns.
        FrameLoop.Run(0.4f);
        float before = part.localEulerAngles.y;
        FrameLoop.Step(0.02f);
        Assert.Equal(21.6f, Mathf.DeltaAngle(before, part.localEulerAngles.y), 2);

        GameObject gate = PlaceTrap("mm_corewood_fortified_entrance_trap", Spot + new Vector3(20f, 0f, 0f));
        // The gate has two spike pivots, and the first starts at x -1.5.
        Transform[] pivots = gate.GetComponentsInChildren<Transform>(true).Where(t => t.name == "_spikes_pivot").ToArray();
        Assert.Equal(new Vector3(-1.5f, 1.5f, 0f), pivots[0].localPosition);
        Me.transform.position = gate.transform.position;
        FrameLoop.Run(1.9f);
        // After 1.9 s with the player at the gate, the pivots have moved inward to x -0.225 and
        // +0.225, mirrored, with mirrored y rotations. 1.5 s after the gate sleeps, the first is
        // back at -1.5.
        Assert.Equal(-0.225f, pivots[0].localPosition.x, 3);
        Assert.Equal(0.225f, pivots[1].localPosition.x, 3);
        Assert.Equal(-pivots[0].localEulerAngles.y, Mathf.DeltaAngle(0f, pivots[1].localEulerAngles.y), 1);
        Me.transform.position = Vector3.zero;
        RunUntil(() => !Child(gate, "_enabled").activeSelf);
        FrameLoop.Run(1.5f);
        Assert.Equal(-1.5f, pivots[0].localPosition.x, 3);
    }

    [Fact]
    public void GroundTrap_DigsAPitAndOpensForCharactersOnIt()
    {
        // Placed at a 45° yaw, so the pit's shape is checked in world coordinates.
        GameObject trap = PlaceTrap("mm_corewood_ground_trap", Spot, 45f);
        Heightmap ground = Heightmap.FindHeightmap(Spot);
        // Reads the height offset of the heightmap vertex under a world point. The heights array
        // is row-major with width + 1 vertices per row, so vertex (vx, vz) sits at vz * (width +
        // 1) + vx.
        float Height(float x, float z)
        {
            ground.WorldToVertex(Spot + new Vector3(x, 0f, z), out int vx, out int vz);
            return ground.m_heights[vz * (ground.m_width + 1) + vx];
        }
        // The centre and the point 1 m along x are lowered by 1 m, while (1, 1) stays at 0, and
        // the dug ground is painted as dirt.
        Assert.Equal(-1f, Height(0f, 0f), 3);
        Assert.Equal(-1f, Height(1f, 0f), 3);
        Assert.Equal(0f, Height(1f, 1f));
        Assert.Equal(TerrainModifier.PaintType.Dirt, trap.GetComponent<TerrainModifier>().m_paintType);

        GameObject cover = Child(trap, "ground_trap_ground");
        // At 1.3 m along both axes the player is off the cover, so it stays shut. At the centre it
        // also stays shut while the ignore-players setting is on, and it opens one frame after the
        // setting reverts.
        Me.transform.position = Spot + new Vector3(1.3f, 0f, 1.3f);
        FrameLoop.Step();
        Assert.True(cover.activeSelf);
        using (AddOn.Set(MainConfig.groundTrapIgnoresPlayers, true))
        {
            Me.transform.position = Spot;
            FrameLoop.Step();
            Assert.True(cover.activeSelf);
        }
        FrameLoop.Step();
        Assert.False(cover.activeSelf);

        // Grass of the kinds that grow there: at the cover's top on its square, hidden with it; at
        // the frame's top on the ring round it, kept while the trap runs; off with the setting.
        InstanceRenderer[] grass = trap.GetComponentsInChildren<InstanceRenderer>(true);
        // One grass renderer is a child of the cover and one a child of the frame top; at this
        // spot the cover grass is the meadows grass kind.
        InstanceRenderer onCover = grass.Single(g => g.transform.parent == cover.transform);
        InstanceRenderer onFrame = grass.Single(g => g.transform.parent == Child(trap, "ground_trap_top").transform);
        Assert.Equal("cwf_grass_meadows_grass", onCover.name);
        // Checks that a renderer has instances and that each one, in the trap's space, sits at the
        // given height with the larger of |x| and |z| inside the range. The ranges thus describe
        // square rings: the cover square reaches out to 1.601, and the frame ring runs from 1.601
        // to 1.801.
        void Sits(InstanceRenderer renderer, float top, float from, float to)
        {
            Assert.NotEmpty(renderer.m_instances);
            Assert.All(renderer.m_instances.Select(i => trap.transform.InverseTransformPoint(i.Position)), p =>
            {
                Assert.Equal(top, p.y, 3);
                Assert.InRange(Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)), from, to);
            });
        }
        Sits(onCover, 0.05f, 0f, 1.601f);
        Sits(onFrame, 0.1f, 1.601f, 1.801f);
        // The frame grass stays visible in the hierarchy while the opened, inactive cover hides
        // its own grass.
        Assert.True(onFrame.gameObject.activeInHierarchy);
        using (AddOn.Set(MainConfig.groundTrapGrass, false))
        {
            // Turning grass off deactivates every renderer. Turning it back on re-activates the
            // cover's grass object itself.
            Assert.All(grass, g => Assert.False(g.gameObject.activeSelf));
        }
        Assert.True(onCover.gameObject.activeSelf);

        // Destroying the trap restores the terrain height at the centre within 0.1 s.
        ZNetScene.instance.Destroy(trap);
        FrameLoop.Run(0.1f);
        Assert.Equal(0f, Height(0f, 0f));
    }
}
