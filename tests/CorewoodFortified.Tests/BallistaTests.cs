using BepInEx.Bootstrap;
using EasyRelocate;

namespace CorewoodFortified.Tests;

public class BallistaTests : GameTest
{
    private const string Ballista = "mm_corewood_fortified_turret";
    private readonly List<GameObject> m_made = new List<GameObject>();
    private readonly Transform m_camera;
    private readonly Quaternion m_cameraRotation;
    /// <summary>
    /// A field initializer runs before the base constructor, so this count is taken before
    /// AddOn.Start; Dispose compares against it, and any error reported afterwards, during start-up
    /// or the test, fails the test.
    /// </summary>
    private readonly int m_errors = FrameLoop.Errors.Count;

    public BallistaTests()
    {
        // GameCamera exists here because the GameTest constructor has already started the game;
        // its rotation is saved because Look changes it.
        m_camera = GameCamera.instance.transform;
        m_cameraRotation = m_camera.rotation;
    }

    public override void Dispose()
    {
        // The player and camera are reset first so every test starts from the same view, then the
        // test's own objects go, then the placed pieces in base.Dispose.
        Me.transform.position = Vector3.zero;
        m_camera.rotation = m_cameraRotation;
        m_made.ForEach(go => { if (go) ZNetScene.instance.Destroy(go); });
        base.Dispose();
        // Lets 0.6 s of frames run after the clean-up so anything they report is caught by the
        // error count check below.
        FrameLoop.Run(0.6f);
        Assert.Equal(m_errors, FrameLoop.Errors.Count);
    }

    private static Player Me => Player.m_localPlayer;

    private static ItemDrop.ItemData Item(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>().m_itemData;

    private static Turret Place(Vector3 at, int ammo = 0)
    {
        Turret turret = AddOn.Place(Ballista, at).GetComponent<Turret>();
        // Writing ammo and type straight into the ZDO gives the turret ammo bolts of TurretBolt
        // without the player loading it.
        turret.m_nview.GetZDO().Set(ZDOVars.s_ammo, ammo);
        turret.m_nview.GetZDO().Set(ZDOVars.s_ammoType, "TurretBolt");
        return turret;
    }

    private Character Creature(Vector3 at, Vector3 velocity)
    {
        // The character layer and a capsule from the feet up to 1.8 m (centre 0.9, radius 0.4)
        // give the turret a body to aim at; the given velocity is set on the Rigidbody.
        GameObject go = new GameObject("Boar") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().linearVelocity = velocity;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        (body.center, body.height, body.radius) = (new Vector3(0f, 0.9f, 0f), 1.8f, 0.4f);
        m_made.Add(go);
        return go.AddComponent<Character>();
    }

    // A chest built by the local player, holding count of the item.
    private Inventory Chest(Vector3 at, string item, int count)
    {
        GameObject go = new GameObject("chest");
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
        m_made.Add(go);
        ItemDrop.ItemData stack = Item(item).Clone();
        stack.m_stack = count;
        Inventory inventory = go.AddComponent<Container>().GetInventory();
        inventory.AddItem(stack);
        return inventory;
    }

    private static GameObject RunUntilShot(Turret turret, GameObject previous = null)
    {
        // Steps at most 400 frames until the last projectile exists and differs from previous;
        // passing the earlier bolt makes it wait for the next shot instead of returning the old
        // one at once.
        for (int i = 0; i < 400 && (!turret.m_lastProjectile || turret.m_lastProjectile == previous); i++)
        {
            FrameLoop.Step();
        }
        Assert.True(turret.m_lastProjectile && turret.m_lastProjectile != previous);
        return turret.m_lastProjectile;
    }

    // Stands the player at a spot (the camera follows its eye) and looks at a point.
    private void StandAndLook(Vector3 stand, Vector3 look)
    {
        Me.transform.position = stand;
        // One frame passes before looking so the camera has followed the player to the new eye
        // position that Look aims from.
        FrameLoop.Step();
        Look(look);
    }

    private void Look(Vector3 point)
    {
        // Aims from where the camera is now, then steps a frame so the new view is in effect
        // before the caller checks anything.
        m_camera.rotation = Quaternion.LookRotation(point - m_camera.position);
        FrameLoop.Step();
    }

    private static void Press(KeyCode key)
    {
        // Held for one frame and released on the next, so both the key going down and coming up
        // are seen.
        Input.SetKey(key, true);
        FrameLoop.Step();
        Input.SetKey(key, false);
        FrameLoop.Step();
    }

    /// <summary>
    /// Passes the flag to six controls and false to the last four; tests then read m_attack and
    /// m_block to see whether the input got through.
    /// </summary>
    private static void Controls(bool on) => Me.SetControls(Vector3.zero, on, on, on, on, on, on, false, false, false, false);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.InRange(Vector3.Distance(expected, actual), 0f, 0.01f);

    private static string Localize(string text) => Localization.instance.Localize(text);

    /// <summary>
    /// Throws if the player has no messages, as Last does on an empty sequence.
    /// </summary>
    private static string LastMessage => Me.m_messages.Last().Text;

    /// <summary>
    /// Finds the move ghost by name among all GameObjects; null when none exists, as after a move
    /// ends or is cancelled.
    /// </summary>
    private static GameObject Ghost => Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == "cwf_turret_ghost");

    [Fact]
    public void SettingsApplyToPrefabAndPlacedBallistas()
    {
        Turret turret = Place(new Vector3(95f, 0f, 35f));
        Turret prefab = ZNetScene.instance.GetPrefab(Ballista).GetComponent<Turret>();

        // m_horizontalAngle is expected to be half of turretScanArc, so an arc of 90 would give
        // 45.
        Assert.Equal((MainConfig.turretScanArc.Value / 2f, MainConfig.turretSweepTime.Value, (float)MainConfig.turretTurnRate.Value),
            (turret.m_horizontalAngle, turret.m_noTargetScanRate, turret.m_turnRate));
        // These fixed look values belong to the default settings; the block below shows they no
        // longer hold once turretFastTurning is false.
        Assert.Equal((8f, 8f, 0.01f), (turret.m_lookAcceleration, turret.m_lookDeacceleration, turret.m_lookMinDegreesDelta));
        Assert.Equal((MainConfig.turretRange.Value, (float)MainConfig.turretRange.Value), (turret.m_viewDistance, turret.m_marker.m_radius));
        Assert.Equal((false, false, true), (turret.m_targetPlayers, turret.m_targetTamed, turret.m_targetEnemies));
        Assert.Equal((MainConfig.turretMaxTrophies.Value, MainConfig.turretMaxAmmo.Value), (turret.m_maxConfigTargets, turret.m_maxAmmo));
        // The three overrides are undone in reverse order when the blocks end; both the turret
        // already placed and the prefab must take the new values without being placed again.
        using (AddOn.Set(MainConfig.turretRange, 20))
        using (AddOn.Set(MainConfig.turretFastTurning, false))
        using (AddOn.Set(MainConfig.turretTargetTamed, true))
        {
            foreach (Turret t in new[] { turret, prefab })
            {
                Assert.Equal((20f, 20f, true), (t.m_viewDistance, t.m_marker.m_radius, t.m_targetTamed));
                Assert.NotEqual(8f, t.m_lookAcceleration);
            }
        }
        // After the blocks the placed turret is back on the configured range, the 8 look
        // acceleration and no tamed targets.
        Assert.Equal((MainConfig.turretRange.Value, 8f, false), (turret.m_viewDistance, turret.m_lookAcceleration, turret.m_targetTamed));
    }

    [Fact]
    public void BallistaLeadsMovingTargetAndShootsHomingBolts()
    {
        Turret turret = Place(new Vector3(110f, 0f, -30f), ammo: 5);
        Character boar = Creature(new Vector3(110f, 0f, -10f), new Vector3(5f, 0f, 0f));

        GameObject bolt = RunUntilShot(turret);

        // Aimed ahead of the boar: 20 m at 100 m/s is 0.2 s, in which it runs 1 m, about 2.9 degrees.
        Vector3 toBoar = boar.GetCenterPoint() - turret.m_eye.transform.position;
        Vector3 aim = turret.m_turretBody.transform.forward;
        // Only horizontal parts are compared; with toBoar along +z, Cross gives +up when the aim
        // turns toward +x, so a positive angle means leading the way the boar runs, and 2.2 to 3.6
        // brackets the 2.9 degrees above.
        Assert.InRange(Vector3.SignedAngle(new Vector3(toBoar.x, 0f, toBoar.z), new Vector3(aim.x, 0f, aim.z), Vector3.up), 2.2f, 3.6f);
        // One shot uses one of the five bolts.
        Assert.Equal(4, turret.GetAmmo());
        Assert.NotNull(bolt.GetComponent<FortifiedBolt>());
        HomingBolt homing = bolt.GetComponent<HomingBolt>();
        Assert.NotNull(homing);

        Projectile projectile = bolt.GetComponent<Projectile>();
        // Velocity is taken before and after one frame: the turn must be at least 0.5 degrees and
        // at most 65 * 0.02 + 0.05 = 1.35 degrees, and it must bring the heading closer to the
        // boar.
        Vector3 before = projectile.m_vel;
        float offBefore = Vector3.Angle(before, boar.GetCenterPoint() - bolt.transform.position);
        FrameLoop.Step();
        Assert.InRange(Vector3.Angle(before, projectile.m_vel), 0.5f, 65f * 0.02f + 0.05f);
        Assert.True(Vector3.Angle(projectile.m_vel, boar.GetCenterPoint() - bolt.transform.position) < offBefore);

        // Once the boar is behind the bolt, the bolt flies on unsteered.
        boar.transform.position = bolt.transform.position - projectile.m_vel.normalized * 3f;
        FrameLoop.Step();
        Assert.False(homing.enabled);
    }

    [Fact]
    public void BoltsSpareBuildingsButHitCreatures()
    {
        Turret turret = Place(new Vector3(130f, 0f, -30f), ammo: 5);
        Character boar = Creature(new Vector3(130f, 0f, -10f), Vector3.zero);
        // A second ballista piece at z = -15, between the turret at -30 and the boar at -10, is
        // the building in the line of fire.
        WearNTear wall = AddOn.Place(Ballista, new Vector3(130f, 0f, -15f)).GetComponent<WearNTear>();

        Projectile bolt = RunUntilShot(turret).GetComponent<Projectile>();
        // Steps up to 50 frames, stopping early once the bolt is gone.
        for (int i = 0; i < 50 && bolt; i++)
        {
            FrameLoop.Step();
        }
        // The bolt ends within 0.1 m of z = -16, short of the piece at -15, yet that piece still
        // has 100 health although the bolt carries 60 pierce.
        Assert.InRange(bolt.transform.position.z, -16.1f, -15.9f);
        Assert.Equal(100f, wall.GetHealth());
        Assert.Equal(60f, bolt.m_damage.m_pierce);

        ZNetScene.instance.Destroy(wall.gameObject);
        // With the piece gone, waits for a new bolt and gives it 0.5 s to reach the boar, which
        // must then be down to 40 health.
        RunUntilShot(turret, bolt.gameObject);
        FrameLoop.Run(0.5f);
        Assert.Equal(40f, boar.m_health);
    }

    [Fact]
    public void ScanSoundLoopsWhileSweepingAndFadesWhenStopped()
    {
        Turret turret = Place(new Vector3(100f, 0f, 0f), ammo: 5);
        FrameLoop.Run(1f);
        AudioSource sound = turret.m_turretBody.transform.Find("turret_scan_sound").GetComponent<AudioSource>();
        Assert.True(sound.isPlaying);
        // The loop plays at 0.6 times turretSoundVolume; with the setting at 1 it reads 0.6 after
        // a single frame, so the volume follows the setting from frame to frame.
        Assert.Equal(0.6f * MainConfig.turretSoundVolume.Value, sound.volume, 3);
        using (AddOn.Set(MainConfig.turretSoundVolume, 1f))
        {
            FrameLoop.Step();
            Assert.Equal(0.6f, sound.volume, 3);
        }

        // Out of bolts it turns to rest and stops; the sound then fades over 0.3 s.
        turret.m_nview.GetZDO().Set(ZDOVars.s_ammo, 0);
        List<float> volumes = new List<float>();
        // Records the volume each frame until the sound stops, for at most 300 frames; a value
        // between 0.05 and 0.25 shows a fade rather than a sudden cut.
        for (int i = 0; i < 300 && sound.isPlaying; i++)
        {
            FrameLoop.Step();
            volumes.Add(sound.volume);
        }
        Assert.False(sound.isPlaying);
        Assert.Contains(volumes, v => v > 0.05f && v < 0.25f);
    }

    [Fact]
    public void AutoReloadTakesBoltsFromNearestOpenableChestInRange()
    {
        Turret turret = Place(new Vector3(130f, 0f, 30f));
        // The wood chest is 2 m away but holds no bolts, and the bolt chest 15 m away is out of
        // reach, so 6 s pass with nothing loaded.
        Inventory wood = Chest(new Vector3(132f, 0f, 30f), "Wood", 30);
        Inventory farBolts = Chest(new Vector3(145f, 0f, 30f), "TurretBolt", 50);
        FrameLoop.Run(6f);
        Assert.Equal(0, turret.GetAmmo());

        // This bolt chest 4 m away is in range, but while InventoryGui shows it the turret must
        // leave it alone: after 6 s all 50 bolts are still there.
        Inventory nearBolts = Chest(new Vector3(130f, 0f, 26f), "TurretBolt", 50);
        try
        {
            InventoryGui.Show(m_made.Last().GetComponent<Container>());
            FrameLoop.Run(6f);
            Assert.Equal((0, 50), (turret.GetAmmo(), nearBolts.CountItems("$item_turretbolt")));
        }
        finally
        {
            // Hides the GUI even when an assertion fails, so the open chest does not carry over
            // into other tests.
            InventoryGui.Hide();
        }

        FrameLoop.Run(5f);
        // Once the chest is closed the turret takes 40 bolts from it, leaving 10, and the far bolt
        // chest and the wood chest stay untouched.
        Assert.Equal((40, "TurretBolt"), (turret.GetAmmo(), turret.GetAmmoType()));
        Assert.Equal((10, 50, 30), (nearBolts.CountItems("$item_turretbolt"), farBolts.CountItems("$item_turretbolt"), wood.CountItems("$item_wood")));
    }

    [Fact]
    public void MoveKeyMovesBallistaToAimedSpot()
    {
        Turret turret = Place(new Vector3(140f, 0f, 20f));
        // Standing 4 m south and looking at 0.75 m on the turret makes it the hovered piece, so
        // its hover text ends with the move key line.
        StandAndLook(new Vector3(140f, 0f, 16f), new Vector3(140f, 0.75f, 20f));
        Assert.EndsWith("\n[<color=yellow><b>U</b></color>] " + Localize("$text_turret_move"), turret.GetHoverText());

        // U starts the move and shows the help text with {key} filled in as U.
        Press(KeyCode.U);
        Assert.Equal(Localize("$text_turret_move_help").Replace("{key}", "U"), LastMessage);
        Look(new Vector3(145f, 0f, 16f));
        // During the move a scroll of 0.1 is taken by the mover: the game then reads 0, and the
        // ghost has turned to 22.5 degrees.
        ZInput.s_mouseScrollWheel = 0.1f;
        FrameLoop.Step();
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        ZInput.s_mouseScrollWheel = 0f;
        Near(new Vector3(145f, 0f, 16f), Ghost.transform.position);
        Assert.Equal(22.5f, Ghost.transform.eulerAngles.y, 3);
        // While the move runs, controls passed in do not reach attack or block.
        Controls(true);
        Assert.False(Me.m_attack || Me.m_attackHold || Me.m_secondaryAttack || Me.m_block || Me.m_blockHold);

        // A left click puts the turret at the aimed spot, writes the position and the 22.5 degree
        // turn into the ZDO as well, and removes the ghost.
        Press(KeyCode.Mouse0);
        Assert.Equal(Localize("$text_turret_moved"), LastMessage);
        Near(new Vector3(145f, 0f, 16f), turret.transform.position);
        Near(new Vector3(145f, 0f, 16f), turret.m_nview.GetZDO().GetPosition());
        Assert.Equal(22.5f, turret.m_nview.GetZDO().GetRotation().eulerAngles.y, 3);
        Assert.Null(Ghost);
        // Combat input is still blocked right after the move; only after 0.6 s more do attack and
        // block get through.
        Controls(true);
        Assert.False(Me.m_attack);
        FrameLoop.Run(0.6f);
        Controls(true);
        Assert.True(Me.m_attack && Me.m_block);
        // Releases the controls so they do not carry into later tests.
        Controls(false);
    }

    [Fact]
    public void MoveToInvalidSpotIsRefused()
    {
        Turret turret = Place(new Vector3(140f, 0f, -20f));
        StandAndLook(new Vector3(140f, 0f, -24f), new Vector3(140f, 0.75f, -20f));
        Press(KeyCode.U);

        // 15 m from the player, beyond the 12 m it may be put down at.
        Look(new Vector3(140f, 0f, -39f));
        // The ghost's _Color is set to this reddish tint while the spot is not allowed.
        Assert.Equal(new Color(0.95f, 0.25f, 0.2f), MaterialMan.instance.m_values[Ghost][Shader.PropertyToID("_Color")]);
        // A left click is refused, a right click cancels, and the turret stays where it was with
        // the ghost removed.
        Press(KeyCode.Mouse0);
        Assert.Equal(Localize("$msg_invalidplacement"), LastMessage);
        Press(KeyCode.Mouse1);
        Assert.Equal(Localize("$text_turret_move_cancelled"), LastMessage);
        Near(new Vector3(140f, 0f, -20f), turret.transform.position);
        Assert.Null(Ghost);
    }

    [Fact]
    public void DisabledBallistaDoesNotRunOrTakeBolts()
    {
        Turret turret = Place(new Vector3(100f, 0f, -35f), ammo: 5);
        ItemDrop.ItemData bolts = Item("TurretBolt");
        using (AddOn.Set(MainConfig.enableTurrets, false))
        {
            // With turrets disabled the body must not turn at all during 1 s.
            Quaternion rest = turret.m_turretBody.transform.rotation;
            FrameLoop.Run(1f);
            Assert.Equal(rest, turret.m_turretBody.transform.rotation);

            string refused = Localize("$text_turrets_disabled");
            // Loading bolts is refused with a message and the five bolts stay; clearing the
            // messages makes the next check see only the message from Interact.
            Assert.False(Me.UseItem(turret.gameObject, bolts));
            Assert.Equal((refused, 5), (LastMessage, turret.GetAmmo()));
            Me.m_messages.Clear();
            Assert.False(Me.Interact(turret.gameObject, false, false));
            Assert.Equal(refused, LastMessage);
            // The hover text holds only the name and the refusal, with no move key line.
            Assert.Equal(Localize(turret.m_name) + "\n" + refused, turret.GetHoverText());
        }
    }

    [Fact]
    public void EasyRelocateAndTurretMoveDoNotStartTogether()
    {
        // The EasyRelocate controller is taken from the loaded plug-in by its GUID.
        RelocateController relocate = ((EasyRelocatePlugin)Chainloader.PluginInfos[EasyRelocateCompat.Guid].Instance).Controller;
        Place(new Vector3(120f, 0f, 0f));
        StandAndLook(new Vector3(120f, 0f, -4f), new Vector3(120f, 0.75f, 0f));
        Press(KeyCode.U);
        Assert.True(TurretMover.Active);
        // While the turret move is active, EasyRelocate cannot begin a relocation.
        Assert.False(relocate.TryBeginRelocate());
        Assert.False(relocate.Relocating);
        // A second U ends the move; the 0.6 s wait lets the input block after a move run out, as
        // in the move test.
        Press(KeyCode.U);
        Assert.False(TurretMover.Active);
        FrameLoop.Run(0.6f);

        // The flag is static, so it is reset in finally; while it is set, U must not start a
        // turret move.
        RelocateController.ShouldSuppressCombatInput = true;
        try
        {
            Press(KeyCode.U);
            Assert.False(TurretMover.Active);
        }
        finally
        {
            RelocateController.ShouldSuppressCombatInput = false;
        }
    }
}
