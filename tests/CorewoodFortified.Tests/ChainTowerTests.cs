/*
 * Checks the chain tower pieces inside the running game: linking, refusals, the placement ghost
 * preview, the net between linked towers, the winch, damage, unlinking and sound. Helpers place
 * tower A at a fixed spot facing +x and tower B a chosen port gap away from it. Link and winch
 * state are read from ZDO values keyed by the stable hash of a string. Each test instance records
 * the shared error count and the camera rotation when it is built, so NoErrors only looks at
 * errors logged since then. Dispose puts the ghost, the player and the camera back.
 */
using TMPro;

namespace CorewoodFortified.Tests;

public class ChainTowerTests : GameTest
{
    private const string Small = "mm_corewood_chain_tower_small";
    // Tower A faces +x; a small tower's chain_attach port sits 1.6 m in front of it.
    private static readonly Vector3 A = new Vector3(-100f, 0f, 100f);
    private static Player Me => Player.m_localPlayer;

    private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    private static long Long(GameObject go, string key) => Zdo(go).GetLong(key.GetStableHashCode());
    private static float Float(GameObject go, string key) => Zdo(go).GetFloat(key.GetStableHashCode());
    /// <summary>
    /// Refusal reasons and use results are checked through the text of the player's newest message.
    /// </summary>
    private static string LastMessage => Me.m_messages.Last().Text;
    private static string Hover(GameObject go) => go.GetComponent<ChainTower>().GetHoverText();

    /// <summary>
    /// Yaw 90 turns A toward +x, as the comment on A describes.
    /// </summary>
    private static GameObject PlaceA() => AddOn.Place(Small, A, 90f);

    // A second tower whose port is `gap` metres from A's port.
    private static GameObject PlaceB(float gap, float yaw = 270f) => AddOn.Place(Small, A + Vector3.right * (gap + 3.2f), yaw);

    /// <summary>
    /// Runs one second of frames after placing, so the net already exists when B's ChainTower is
    /// asked for it.
    /// </summary>
    private static (GameObject A, GameObject B, ChainNet Net) Linked()
    {
        GameObject a = PlaceA();
        // Gap 10 puts B at x = -100 + 13.2 = -86.8, because each tower's port is 1.6 m in front of
        // it. B's default yaw of 270 turns it back toward A.
        GameObject b = PlaceB(10f);
        FrameLoop.Run(1f);
        return (a, b, b.GetComponent<ChainTower>().Net);
    }

    // Stands the player at `feet`, the camera looking at `at`.
    private static void LookFrom(Vector3 feet, Vector3 at)
    {
        Me.transform.position = feet;
        Transform eye = GameCamera.instance.transform;
        eye.position = Me.m_eye.position;
        eye.rotation = Quaternion.LookRotation(at - eye.position);
    }

    private readonly int m_errors;
    private readonly Quaternion m_look;

    public ChainTowerTests()
    {
        // FrameLoop.Errors is shared across tests, so only entries added after this count belong
        // to this test.
        m_errors = FrameLoop.Errors.Count;
        m_look = GameCamera.instance.transform.rotation;
    }

    private void NoErrors() => Assert.Empty(FrameLoop.Errors.Skip(m_errors));

    public override void Dispose()
    {
        // Clears the placement ghost and puts the player and camera back, so the next test starts
        // from the same view.
        Me.SetupPlacementGhost(null);
        Me.transform.position = Vector3.zero;
        GameCamera.instance.transform.SetPositionAndRotation(Me.m_eye.position, m_look);
        base.Dispose();
    }

    [Fact]
    public void RegistrationGivesTheTowersChainTowerAndARenderedIcon()
    {
        foreach (string size in new[] { "small", "medium", "large" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("mm_corewood_chain_tower_" + size);
            Assert.NotNull(prefab.GetComponent<ChainTower>());
            Sprite icon = prefab.GetComponent<Piece>().m_icon;
            Assert.Equal("CWChain_icon_mm_corewood_chain_tower_" + size, icon.name);
            Assert.All(icon.texture.GetPixels(), p => Assert.Equal(0f, p.a));
        }
    }

    [Fact]
    public void PlacingATowerFacingAnotherLinksThem()
    {
        GameObject a = PlaceA();
        GameObject b = PlaceB(10f);

        // No frames run between placement and these checks, so the link is written when B is
        // placed. B stores A's nonzero id as its partner and A's position as the partner position.
        Assert.Equal(Long(a, "CWChain_id"), Long(b, "CWChain_partner"));
        Assert.NotEqual(0L, Long(a, "CWChain_id"));
        Assert.Equal(a.transform.position, Zdo(b).GetVec3("CWChain_partnerPos", Vector3.zero));
    }

    /// <summary>
    /// 18 m is over the 15 m limit and 4 m is under the 6 m limit. Yaw 90 turns B the same way as
    /// A, so the two do not face each other.
    /// </summary>
    [Theory]
    [InlineData(18f, 270f, "Too far: 18 m (at most 15)")]
    [InlineData(4f, 270f, "Too close: 4 m (at least 6)")]
    [InlineData(10f, 90f, "The towers must face each other")]
    public void ALinkIsRefusedWithItsReason(float gap, float yaw, string message)
    {
        PlaceA();
        GameObject b = PlaceB(gap, yaw);

        // A refused link leaves B's partner at 0.
        Assert.Equal(0L, Long(b, "CWChain_partner"));
        Assert.Equal(message, LastMessage);
    }

    [Fact]
    public void TheGhostPreviewsTheSpanAndTheCardSaysIt()
    {
        GameObject a = PlaceA();
        // This is where B would stand for a 10 m port gap. The camera looks at it from 4 m to the
        // -z side, and the ghost is turned to yaw 270 to face A.
        Vector3 spot = A + Vector3.right * 13.2f;
        LookFrom(spot + new Vector3(0f, 0f, -4f), spot);
        Piece piece = ZNetScene.instance.GetPrefab(Small).GetComponent<Piece>();
        Me.SetupPlacementGhost(piece);
        GameObject ghost = Me.m_placementGhost;
        ghost.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
        FrameLoop.Run(0.1f);

        Transform arrow = ghost.transform.Find("chain_direction/CWChain_DirectionArrow");
        Assert.True(arrow.gameObject.activeInHierarchy);
        // The arrow points along -x, toward A.
        Assert.True(Vector3.Distance(Vector3.left, arrow.forward) < 1e-4f);
        LineRenderer line = Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Single(l => l.name == "CWChain_SpanPreview");
        // The preview's first point is the ghost's port at local (0, 2.4, 1.6), and point 15 is
        // A's port. The line therefore runs from port to port.
        Assert.Equal(ghost.transform.TransformPoint(new Vector3(0f, 2.4f, 1.6f)), line.GetPosition(0));
        Assert.Equal(a.transform.TransformPoint(new Vector3(0f, 2.4f, 1.6f)), line.GetPosition(15));
        Assert.Equal(1f, line.startColor.g);
        TextMeshProUGUI label = Hud.instance.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "CWChain_SpanLabel");
        Assert.Equal("10 m", label.text);
        // The piece card is rebuilt so that its last line shows the current span result.
        Hud.instance.SetupPieceInfo(piece);
        Assert.EndsWith("<color=#81c784>Links across 10 m</color>", Hud.instance.m_pieceDescription.text);

        ghost.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        FrameLoop.Run(0.1f);
        Assert.Equal(0.3f, line.startColor.g);
        Hud.instance.SetupPieceInfo(piece);
        Assert.EndsWith("<color=#ffb74d>The towers must face each other</color>", Hud.instance.m_pieceDescription.text);
        NoErrors();
    }

    [Fact]
    public void ATowerGhostStandsOnRockAsOnGround()
    {
        // The box is 1 m tall and centred at y 0.5, so its top is at y 1. The ray should land on
        // that top and still report the heightmap under that point.
        GameObject rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
        rock.transform.position = new Vector3(-60f, 0.5f, 120f);
        rock.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
        try
        {
            LookFrom(new Vector3(-60f, 0f, 116f), new Vector3(-60f, 1f, 120f));
            Me.SetupPlacementGhost(ZNetScene.instance.GetPrefab(Small).GetComponent<Piece>());

            Assert.True(Me.PieceRayTest(out Vector3 point, out _, out _, out Heightmap heightmap, out _, false));
            Assert.Equal(1f, point.y, 3);
            Assert.NotNull(heightmap);
            Assert.Same(Heightmap.FindHeightmap(point), heightmap);
        }
        finally
        {
            // The rock is removed even when an assertion fails.
            Object.Destroy(rock);
        }
    }

    [Fact]
    public void LinkedTowersBuildTheNetWhichFollowsThem()
    {
        (GameObject a, GameObject b, ChainNet net) = Linked();

        Assert.Equal("CWChain_Net", net.name);
        var near = net.transform.Find("links").GetComponent<SkinnedMeshRenderer>();
        Assert.Equal("CWChain_net", near.sharedMesh.name);
        Assert.Equal("CWChain_chain", near.sharedMaterial.name);
        // The bone count is twice the net's cells. The first half of the bones starts at "v0", and
        // the second half starts at "h0" at index Columns * Rows.
        Assert.Equal(net.Columns * net.Rows * 2, near.bones.Length);
        Assert.Equal(("v0", "h0"), (near.bones[0].name, near.bones[net.Columns * net.Rows].name));
        // The bottom wire lies 0.1 m above the ground mid-span.
        Assert.Equal(0.1f, near.bones[net.Columns / 2 * net.Rows].position.y, 3);
        // The camera is far away: the ribbon is drawn instead of the links.
        var far = net.transform.Find("links_far").GetComponent<SkinnedMeshRenderer>();
        Assert.Equal("CWChain_netfar", far.sharedMesh.name);
        Assert.True(far.enabled && !near.enabled);
        Transform box = net.transform.Find("barrier/box0");
        Assert.NotNull(box.parent.GetComponent<NetBarrier>());
        Assert.NotNull(box.GetComponent<BoxCollider>());
        Assert.NotNull(box.Find("hitbox").GetComponent<BoxCollider>());
        Assert.NotNull(box.Find("climb").GetComponent<BoxCollider>());
        // The net's Travel is also saved on B as CWChain_travel.
        Assert.Equal(net.Travel, Float(b, "CWChain_travel"));

        // Moving A by 0.5 m makes B drop the old net and build a new one. Unity's == null is true
        // for destroyed objects.
        a.transform.position += Vector3.forward * 0.5f;
        FrameLoop.Run(0.6f);
        ChainNet rebuilt = b.GetComponent<ChainTower>().Net;
        Assert.True(net == null && rebuilt != null);

        // The ZDO is kept while the GameObject is destroyed, so A only leaves the scene. The net
        // goes, and the ZDO is removed afterwards.
        ZDO unloaded = Zdo(a);
        Object.Destroy(a);
        FrameLoop.Run(0.6f);
        Assert.True(rebuilt == null && b.GetComponent<ChainTower>().Net == null);
        ZDOMan.instance.DestroyZDO(unloaded);
        NoErrors();
    }

    [Fact]
    public void UsingALinkedTowerRunsTheWinch()
    {
        GameObject a = PlaceA();
        // An unlinked tower still accepts the use, but it only reports "Not linked".
        Assert.EndsWith("(not linked)", Hover(a));
        Assert.True(Me.Interact(a, false, false));
        Assert.Equal("Not linked", LastMessage);
        GameObject b = PlaceB(10f);
        FrameLoop.Run(1f);
        ChainNet net = b.GetComponent<ChainTower>().Net;
        Transform barrier = net.transform.Find("barrier");
        Transform drum = b.transform.Find("New/drum");
        float low = barrier.position.y;
        Quaternion rest = drum.localRotation;
        Assert.Contains("(lowered)", Hover(a));

        // Using A writes the winch state into B's ZDO: target 1 from 0, the current time, and the
        // run length.
        Assert.True(Me.Interact(a, false, false));
        Assert.Equal((1f, 0f), (Float(b, "CWChain_target"), Float(b, "CWChain_from")));
        Assert.Equal(ZNet.instance.GetTime().Ticks, Zdo(b).GetLong("CWChain_since".GetStableHashCode()));
        float seconds = Float(b, "CWChain_seconds");
        // The run length is Travel / RaiseSpeed with a floor of 2 s. For example, a travel of 3 at
        // speed 1 gives 3 s, and a travel of 1 gives 2 s.
        Assert.Equal(Mathf.Max(2f, net.Travel / ChainSettings.RaiseSpeed), seconds, 3);
        FrameLoop.Run(1f);
        Assert.Matches(@"\(raising, \d s\)", Hover(a));
        // One extra second has already passed, so the raise has finished here.
        FrameLoop.Run(seconds);
        Assert.Equal(1f, net.ShownHeight);
        Assert.Contains("(raised)", Hover(b));
        Assert.True(barrier.position.y > low + 1f);
        Assert.NotEqual(rest, drum.localRotation);

        // Using B lowers the net again, which returns the barrier to its lowered height.
        Assert.True(Me.Interact(b, false, false));
        FrameLoop.Run(3f);
        Assert.Equal(0f, net.ShownHeight);
        Assert.Equal(low, barrier.position.y, 3);
        Assert.Contains("(lowered)", Hover(b));

        var ship = new GameObject("ship") { layer = LayerMask.NameToLayer("vehicle") };
        // x = -93.4 is the midpoint between A at -100 and B at -86.8.
        ship.transform.position = A + new Vector3(6.6f, 0f, 0f);
        ship.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        Me.Interact(a, false, false);
        FrameLoop.Run(1f);
        Assert.Equal(0f, net.ShownHeight);
        Assert.Contains("(a ship is in the way)", Hover(a));
        // Once the ship is gone, the raise goes ahead with no further use.
        Object.Destroy(ship);
        FrameLoop.Run(seconds + 1f);
        Assert.Equal(1f, net.ShownHeight);

        // The override lasts only for the using block.
        using (AddOn.Set(MainConfig.enableChainTowers, false))
        {
            Assert.EndsWith("Chain towers are disabled", Hover(a));
        }
        NoErrors();
    }

    [Fact]
    public void HitsOnTheNetReachBothTowersAtHalfAndShotsPassThrough()
    {
        (GameObject a, GameObject b, ChainNet net) = Linked();
        Collider hitbox = net.transform.Find("barrier/box0/hitbox").GetComponent<Collider>();

        var hit = new HitData();
        hit.m_damage.m_blunt = 40f;
        // The hit goes to the IDestructible above the net's hitbox, and both towers end at the
        // same health.
        hitbox.GetComponentInParent<IDestructible>().Damage(hit);
        Assert.Equal((80f, 80f), (a.GetComponent<WearNTear>().GetHealth(), b.GetComponent<WearNTear>().GetHealth()));

        var bolt = new GameObject("bolt").AddComponent<Projectile>();
        bolt.m_damage.m_pierce = 40f;
        // A projectile hitting the same hitbox leaves both healths unchanged.
        bolt.OnHit(hitbox, hitbox.bounds.center, false, Vector3.left);
        Assert.Equal((80f, 80f), (a.GetComponent<WearNTear>().GetHealth(), b.GetComponent<WearNTear>().GetHealth()));
        Object.Destroy(bolt.gameObject);
    }

    [Fact]
    public void DestroyingOrLosingATowerUnlinksItsPartner()
    {
        (GameObject a, GameObject b, ChainNet net) = Linked();

        var hit = new HitData();
        hit.m_damage.m_blunt = 500f;
        // 500 blunt damage destroys A, and a single frame later B has been unlinked and its net is
        // gone.
        a.GetComponent<WearNTear>().Damage(hit);
        FrameLoop.Step();
        Assert.Equal(0L, Long(b, "CWChain_partner"));
        Assert.True(net == null);

        GameObject c = PlaceA();
        // A new tower in A's spot links to B at once.
        Assert.Equal(Long(b, "CWChain_id"), Long(c, "CWChain_partner"));
        ZNetScene.instance.Destroy(b);
        // B's loss is not noticed at 10 s but is noticed by 16 s.
        FrameLoop.Run(10f);
        Assert.NotEqual(0L, Long(c, "CWChain_partner"));
        FrameLoop.Run(6f);
        Assert.Equal(0L, Long(c, "CWChain_partner"));
        NoErrors();
    }

    [Fact]
    public void TheLeadTowerPlaysTheWinchSoundWhileTheNetMoves()
    {
        // The level is reloaded so the quiet period after load starts again.
        FrameLoop.LoadLevel();
        (GameObject a, GameObject b, ChainNet net) = Linked();
        using (AddOn.Set(MainConfig.chainTowerSoundVolume, 0.8f))
        {
            // Silent in the first 5 s after load.
            Me.Interact(a, false, false);
            FrameLoop.Run(0.1f);
            Assert.Null(b.transform.Find("sfx_tower_chains_cwf(Clone)"));
            FrameLoop.Run(5f);

            // The first raise is over by now, so this use starts a new move.
            Me.Interact(a, false, false);
            FrameLoop.Run(0.1f);
            AudioSource loop = b.transform.Find("sfx_tower_chains_cwf(Clone)").GetComponent<AudioSource>();
            AudioSource start = b.transform.Find("sfx_frozenking_chainflurry_chain(Clone)").GetComponent<AudioSource>();
            Assert.True(loop.isPlaying && start.isPlaying);
            // The loop plays at the set volume and the start sound at half of it. Both sounds sit
            // on B, not A.
            Assert.Equal((0.8f, 0.4f), (loop.volume, start.volume));
            Assert.Null(a.transform.Find("sfx_tower_chains_cwf(Clone)"));

            // The loop is destroyed by the time the run has ended plus 1.5 s.
            FrameLoop.Run(Float(b, "CWChain_seconds") + 1.5f);
            Assert.True(loop == null);
        }
        NoErrors();
    }
}
