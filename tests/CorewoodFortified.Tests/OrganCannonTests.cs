/*
 * Exercises the organ cannon, a Turret piece whose timing and effects are checked against the
 * game's turret. The tests cover its model layout, muzzle positions, cannon ball item and
 * projectile, volley firing, settings, rolling wheels, enable switch, auto reload from chests, and
 * moving with a key. Each test places the cannon at one spot, loads it through the player's own
 * use, advances frames, and reads the Turret component and its transforms. Dispose destroys the
 * objects the tests made and the turret fire effects left in the scene, then removes the player's
 * cannon balls so the next test starts without ammo.
 */
using BepInEx;

namespace CorewoodFortified.Tests;

// The organ cannon, placed in x -150..-90, z -40..40.
public class OrganCannonTests : GameTest
{
    private const string Cannon = "mm_corewood_organ_cannon";
    private static readonly Vector3 At = new Vector3(-120f, 0f, 0f);
    /// <summary>
    /// Objects the test builds, such as the target and the chest, for Dispose to remove through
    /// ZNetScene.
    /// </summary>
    private readonly List<GameObject> m_made = new List<GameObject>();

    public override void Dispose()
    {
        // Fire effects are found by their clone name at disposal, since the shots create them
        // during the test.
        m_made.AddRange(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.name == "vfx_turret_fire(Clone)"));
        m_made.ForEach(g => { if (g) ZNetScene.instance.Destroy(g); });
        // 999 is an upper bound well above the few balls any test gives the player.
        Player.m_localPlayer.GetInventory().RemoveItem("$item_mm_cannonball", 999);
        base.Dispose();
    }

    private static ItemDrop.ItemData Balls(int count)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(CannonBall.PrefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        item.m_dropPrefab = prefab;
        return item;
    }

    // Loads the cannon as the player does, one ball a use.
    private static void Load(GameObject cannon, int count)
    {
        Player.m_localPlayer.GetInventory().AddItem(Balls(count));
        // Each use must succeed, so a refused load fails the test at once.
        for (int i = 0; i < count; i++)
            Assert.True(Player.m_localPlayer.Interact(cannon, false, false));
    }

    /// <summary>
    /// Positions count as equal within 0.01 world units, and the message prints both vectors.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{expected} != {actual}");

    [Fact]
    public void SetupTurnsTheModelAndBuildsTheTurret()
    {
        GameObject cannon = AddOn.Place(Cannon, At);
        Turret turret = cannon.GetComponent<Turret>();
        Turret vanilla = ZNetScene.instance.GetPrefab("piece_turret").GetComponent<Turret>();
        Transform root = cannon.transform, neck = root.Find("_cannon_neck"), body = root.Find("_cannon_body");
        Transform barrels = Utils.FindChild(root, "barrels"), left = Utils.FindChild(root, "wheel_left"), right = Utils.FindChild(root, "wheel_right");

        Near(root.forward, barrels.forward);
        Assert.All(new[] { barrels, left, right, Utils.FindChild(root, "carriage") }, t => Assert.True(t.IsChildOf(neck)));
        // The neck sits on the ground between the wheels. The (1, 0, 1) scale keeps the x and z of
        // the wheels' midpoint and sets y to 0, which matches because the cannon is placed at
        // height 0.
        Near(Vector3.Scale((left.position + right.position) / 2f, new Vector3(1f, 0f, 1f)), neck.position);
        // The body shares the neck's x and z and the barrels' height.
        Near(new Vector3(neck.position.x, barrels.position.y, neck.position.z), body.position);
        Assert.Equal(("_cannon_neck", "_cannon_body", "_cannon_armed", "_cannon_unarmed"),
            (turret.m_turretNeck.name, turret.m_turretBody.name, turret.m_turretBodyArmed.name, turret.m_turretBodyUnarmed.name));
        Assert.Same(root.Find("_cannon_marker").GetComponent<CircleProjector>(), turret.m_marker);
        Assert.Equal(MainConfig.cannonRange.Value, turret.m_marker.m_radius);

        // One muzzle per barrel, left to right, 0.2 in front of each barrel's mouth; the eye at their centre.
        List<Vector3> muzzles = cannon.GetComponent<OrganCannon>().m_muzzles;
        Assert.Equal(13, muzzles.Count);
        for (int i = 0; i < 13; i++)
        {
            Transform barrel = barrels.Find($"barrel_{i + 1:00}");
            // Muzzles are stored in the neck's local space, so they are turned back into world
            // points through the neck. barrel_01 to barrel_13 map to indexes 0 to 12, and 1.1
            // along a barrel's local z is its mouth.
            Near(barrel.TransformPoint(new Vector3(0f, 0f, 1.1f)) + root.forward * 0.2f, neck.TransformPoint(muzzles[i]));
        }
        // Index 6 is the middle of the thirteen barrels, where the eye is expected.
        Near(neck.TransformPoint(muzzles[6]), turret.m_eye.transform.position);
        Assert.Equal(("_cannon_eye", body), (turret.m_eye.name, turret.m_eye.transform.parent));

        // Timing, targets and effects from the game's turret; the cannon ball is the only ammo.
        Assert.Equal((vanilla.m_attackWarmup, vanilla.m_hitNoise, vanilla.m_shootWhenAimDiff, vanilla.m_maxConfigTargets),
            (turret.m_attackWarmup, turret.m_hitNoise, turret.m_shootWhenAimDiff, turret.m_maxConfigTargets));
        Assert.Equal("sfx_turret_addammo", turret.m_addAmmoEffect.m_effectPrefabs.Single().m_prefab.name);
        Assert.Equal(CannonBall.PrefabName, turret.m_allowedAmmo.Single().m_ammo.name);
        Assert.Equal(("$ammo_mm_cannonball", null), (turret.m_ammoType, turret.m_defaultAmmo));
    }

    [Fact]
    public void CannonBallIsAForgedItemWithItsOwnProjectile()
    {
        ItemDrop.ItemData.SharedData shared = Balls(1).m_shared;
        Assert.Equal((ItemDrop.ItemData.ItemType.AmmoNonEquipable, "$ammo_mm_cannonball"), (shared.m_itemType, shared.m_ammoType));
        // Blunt damage follows the setting on the shared item data, and changing the setting
        // changes it in place.
        Assert.Equal(MainConfig.cannonBallDamage.Value, shared.m_damages.m_blunt);
        using (AddOn.Set(MainConfig.cannonBallDamage, 120f))
        {
            Assert.Equal(120f, shared.m_damages.m_blunt);
        }

        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == CannonBall.PrefabName);
        Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
        Assert.Equal(("Iron", 1), (recipe.m_resources.Single().m_resItem.name, recipe.m_resources.Single().m_amount));

        GameObject projectile = ZNetScene.instance.GetPrefab("mm_cannon_ball_projectile");
        Assert.Same(projectile, shared.m_attack.m_attackProjectile);
        Projectile script = projectile.GetComponent<Projectile>();
        // The projectile falls with gravity 5. Its inherited "visual" renderer is off, and the
        // ball model is the part hidden on hit.
        Assert.Equal(5f, script.m_gravity);
        Assert.False(projectile.transform.Find("visual").GetComponent<MeshRenderer>().enabled);
        Transform visual = projectile.transform.Find("cannon_ball_visual");
        Assert.Same(visual.gameObject, script.m_hideOnHit);
        // The ball's model is centred on the projectile.
        MeshFilter mesh = visual.GetComponentInChildren<MeshFilter>(true);
        Near(projectile.transform.position, mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center));
    }

    [Fact]
    public void VolleyFiresBallsFromTheMuzzlesInTurn()
    {
        // Volley size 3 with 5 balls loaded means one volley leaves 5 - 3 = 2. The loop below
        // steps until the ammo first changes, for at most 500 frames.
        using (AddOn.Set(MainConfig.cannonVolleySize, 3))
        {
            GameObject cannon = AddOn.Place(Cannon, At);
            // A wall 8 m ahead stands between the cannon and a bare Character 20 m ahead, which
            // serves as its target.
            GameObject wall = AddOn.Place("mm_corewood_fortified_wall", At + new Vector3(0f, 0f, 8f));
            m_made.Add(new GameObject("enemy"));
            m_made[0].transform.position = At + new Vector3(0f, 0f, 20f);
            m_made[0].AddComponent<Character>();
            Turret turret = cannon.GetComponent<Turret>();
            Load(cannon, 5);

            for (int i = 0; i < 500 && turret.GetAmmo() == 5; i++)
                FrameLoop.Step();

            Assert.Equal(2, turret.GetAmmo());
            // With the balls sorted by instance ID, the i-th ball is expected at muzzle i, so a
            // volley starts from the first barrel.
            Projectile[] balls = Object.FindObjectsByType<CannonBallShot>(FindObjectsSortMode.InstanceID).Select(b => b.GetComponent<Projectile>()).ToArray();
            Assert.Equal(3, balls.Length);
            List<Vector3> muzzles = cannon.GetComponent<OrganCannon>().m_muzzles;
            for (int i = 0; i < 3; i++)
            {
                Near(turret.m_turretNeck.transform.TransformPoint(muzzles[i]), balls[i].transform.position);
                Assert.Equal(MainConfig.cannonBallDamage.Value, balls[i].m_damage.m_blunt);
            }
            Assert.Equal(new[] { "sfx_cannon_shot_cwf", "vfx_turret_fire" }, turret.m_shootEffect.m_effectPrefabs.Select(e => e.m_prefab.name));
            // The shot sound is the add-on's own, played along with the game's turret fire effect.
            Assert.Contains(Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None), s => s.name == "sfx_cannon_shot_cwf(Clone)");

            // The balls hit the wall in the way, which Spare Buildings keeps whole.
            FrameLoop.Run(1f);
            Assert.Empty(Object.FindObjectsByType<CannonBallShot>(FindObjectsSortMode.None));
            Assert.True(wall);
            Assert.Equal(100f, wall.GetComponent<WearNTear>().GetHealth());
            Assert.Empty(FrameLoop.Errors);
        }
    }

    [Fact]
    public void OrganCannonSettingsApplyToPrefabAndPlacedCannons()
    {
        Turret placed = AddOn.Place(Cannon, At).GetComponent<Turret>();
        Turret prefab = ZNetScene.instance.GetPrefab(Cannon).GetComponent<Turret>();
        // The settings change after the cannon is placed, so both the prefab and the placed turret
        // must pick them up.
        using (AddOn.Set(MainConfig.cannonRange, 50))
        using (AddOn.Set(MainConfig.cannonFireArc, 100))
        using (AddOn.Set(MainConfig.cannonReloadTime, 9f))
        using (AddOn.Set(MainConfig.cannonMaxAmmo, 26))
        using (AddOn.Set(MainConfig.cannonTargetPlayers, true))
        using (AddOn.Set(MainConfig.cannonTargetTamed, true))
        using (AddOn.Set(MainConfig.cannonTargetEnemies, false))
        {
            foreach (Turret t in new[] { prefab, placed })
            {
                // Range 50 sets both the view distance and the marker radius. The 100 arc shows up
                // as 50 in m_horizontalAngle, and the reload time becomes the attack cooldown.
                Assert.Equal((50f, 50f, 9f, 26, 50f), (t.m_viewDistance, t.m_horizontalAngle, t.m_attackCooldown, t.m_maxAmmo, t.m_marker.m_radius));
                Assert.Equal((true, true, false), (t.m_targetPlayers, t.m_targetTamed, t.m_targetEnemies));
            }
        }
        // Once the settings are disposed, the placed cannon is back to a 40 view distance, a 30
        // horizontal angle, and not targeting players.
        Assert.Equal((40f, 30f, false), (placed.m_viewDistance, placed.m_horizontalAngle, placed.m_targetPlayers));
    }

    [Fact]
    public void WheelsRollAsTheNeckTurns()
    {
        GameObject cannon = AddOn.Place(Cannon, At);
        Transform neck = cannon.GetComponent<Turret>().m_turretNeck.transform;
        Transform left = Utils.FindChild(cannon.transform, "wheel_left").parent, right = Utils.FindChild(cannon.transform, "wheel_right").parent;
        Assert.Equal(("_wheel_pivot", "_wheel_pivot"), (left.name, right.name));

        // Loaded and with nothing to shoot at, the cannon sweeps its arc.
        Load(cannon, 1);
        FrameLoop.Run(1f);

        // DeltaAngle maps the neck's local yaw into -180..180, so a small left turn reads negative
        // rather than near 360. More than 5 degrees shows the sweep has moved.
        float yaw = Mathf.DeltaAngle(0f, neck.localEulerAngles.y);
        Assert.True(Mathf.Abs(yaw) > 5f, $"yaw {yaw}");
        // Ratio: the wheel's side offset over its radius, 1.1 / 0.5, the sign by its side.
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(yaw * 2.2f, Vector3.right), left.localRotation) < 0.1f);
        // For example, a 10 degree neck yaw turns the left pivot 22 degrees about its x axis and
        // the right pivot -22, with 0.1 degree of error allowed.
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(yaw * -2.2f, Vector3.right), right.localRotation) < 0.1f);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void HoverAndUseFollowTheOrganCannonSwitch()
    {
        GameObject cannon = AddOn.Place(Cannon, At);
        Turret turret = cannon.GetComponent<Turret>();
        Player player = Player.m_localPlayer;
        Localization loc = Localization.instance;
        Assert.Contains(loc.Localize("$text_cannon_add_ammo"), turret.GetHoverText());
        // The hover offers the add-on's own add-ammo text in place of the game turret's.
        Assert.DoesNotContain(loc.Localize("$piece_turret_addammo"), turret.GetHoverText());

        using (AddOn.Set(MainConfig.enableOrganCannon, false))
        {
            Assert.Equal(loc.Localize("$piece_mm_corewood_organ_cannon\n$text_organ_cannons_disabled"), turret.GetHoverText());
            player.GetInventory().AddItem(Balls(1));
            // The use is refused with a message and nothing is loaded, so the ball stays in the
            // inventory.
            Assert.False(player.Interact(cannon, false, false));
            Assert.Equal(loc.Localize("$text_organ_cannons_disabled"), player.m_messages.Last().Text);
            Assert.Equal(0, turret.GetAmmo());

            // A disabled cannon does not run: it does not even lower its empty barrels.
            Quaternion pose = turret.m_turretBody.transform.rotation;
            FrameLoop.Run(0.5f);
            Assert.Equal(pose, turret.m_turretBody.transform.rotation);
        }
        // The same ball loads once the switch is back on.
        Assert.True(player.Interact(cannon, false, false));
        Assert.Equal(1, turret.GetAmmo());
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void AutoReloadTakesCannonBallsFromChests()
    {
        GameObject cannon = AddOn.Place(Cannon, At);
        Turret turret = cannon.GetComponent<Turret>();
        // The chest is built by hand 4 m from the cannon, with a ZNetView, a Piece made by the
        // local player, and a Container holding 20 cannon balls.
        GameObject chestObject = new GameObject("piece_chest");
        m_made.Add(chestObject);
        chestObject.transform.position = At + new Vector3(4f, 0f, 0f);
        chestObject.AddComponent<ZNetView>();
        chestObject.AddComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
        Container chest = chestObject.AddComponent<Container>();
        chest.GetInventory().AddItem(Balls(20));

        using (AddOn.Set(MainConfig.cannonAutoReload, false))
        {
            FrameLoop.Run(6f);
            Assert.Equal(0, turret.GetAmmo());
        }
        FrameLoop.Run(6f);
        // Once auto reload is back on, the cannon takes all 20 balls from the chest within 6 s and
        // reports the cannon ball as its ammo type.
        Assert.Equal((20, CannonBall.PrefabName), (turret.GetAmmo(), turret.GetAmmoType()));
        Assert.Equal(0, chest.GetInventory().CountItems("$item_mm_cannonball"));
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void MovingFollowsTheOrganCannonAllowMoving()
    {
        GameObject cannon = AddOn.Place(Cannon, At);
        Player player = Player.m_localPlayer;
        Transform view = GameCamera.instance.transform;
        (Vector3 home, Quaternion look) = (player.transform.position, view.rotation);
        Vector3 to = At + new Vector3(4f, 0f, 0f);
        try
        {
            player.transform.position = At + new Vector3(0f, 0f, -4f);
            // The player stands 4 m south of the cannon, looking at a point 0.7 above its base,
            // and one step runs before any key is pressed.
            view.rotation = Quaternion.LookRotation(At + new Vector3(0f, 0.7f, 0f) - player.m_eye.position);
            FrameLoop.Step();
            using (AddOn.Set(MainConfig.cannonAllowMoving, false))
            {
                Press(KeyCode.U);
                Assert.False(TurretMover.Active);
            }
            Press(KeyCode.U);
            Assert.True(TurretMover.Active);

            // Aiming at the spot 4 m east and clicking ends the move there, updating both the
            // transform and the ZDO position.
            view.rotation = Quaternion.LookRotation(to - player.m_eye.position);
            FrameLoop.Step();
            Press(KeyCode.Mouse0);
            Assert.False(TurretMover.Active);
            Near(to, cannon.transform.position);
            Near(to, cannon.GetComponent<ZNetView>().GetZDO().GetPosition());
            Assert.Equal(Localization.instance.Localize("$text_turret_moved"), player.m_messages.Last().Text);
            Assert.Empty(FrameLoop.Errors);
        }
        finally
        {
            player.transform.position = home;
            view.rotation = look;
            FrameLoop.Step();
        }
    }

    private static void Press(KeyCode key)
    {
        // Holds the key for one frame and releases it on the next, so the press is seen as one
        // down and one up.
        UnityInput.Current.SetKey(key, true);
        FrameLoop.Step();
        UnityInput.Current.SetKey(key, false);
        FrameLoop.Step();
    }
}
