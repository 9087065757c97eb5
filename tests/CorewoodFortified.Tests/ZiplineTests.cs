/*
 * Exercises zipline posts through a stepped game loop with the local player. The alternate use at
 * a post takes a rope, the player carries it, and the same use at a second post ties it, which
 * creates a rope object whose ZDO holds both endpoints and a sag. A plain use at a post, or
 * falling onto a rope, attaches the player to a carrier that slides along the rope. The tests
 * check hover texts, player messages, rope and trolley geometry, synced ride values, sound, the
 * logout position and how moved or destroyed posts affect ropes. Dispose releases input, detaches
 * the player, stops carrying, destroys every rope and resets the player so the tests stay
 * independent.
 */
namespace CorewoodFortified.Tests;

public class ZiplineTests : GameTest
{
    private const string Post = "mm_corewood_zipline_post";
    /// <summary>
    /// A and B are 30 m apart along x at the same height, which the hover reports as a 30 m level
    /// line.
    /// </summary>
    private static readonly Vector3 A = new Vector3(20f, 0f, 100f), B = new Vector3(50f, 0f, 100f);
    /// <summary>
    /// The error count at this test's start; NoErrors fails on any frame error logged after it.
    /// </summary>
    private readonly int m_errors = FrameLoop.Errors.Count;

    private static Player Me => Player.m_localPlayer;
    /// <summary>
    /// The text of the latest player message, or an empty string when there is none.
    /// </summary>
    private static string Said => Me.m_messages.Count > 0 ? Me.m_messages[^1].Text : "";
    private static ZiplineAnchor Anchor(GameObject post) => post.GetComponent<ZiplineAnchor>();

    private static void Walk(Vector3 to)
    {
        Me.transform.position = to;
        FrameLoop.Step();
    }

    /// <summary>
    /// Sets only the movement direction and passes false for every other control flag.
    /// </summary>
    private static void Move(Vector3 dir) => Me.SetControls(dir, false, false, false, false, false, false, false, false, false, false);

    /// <summary>
    /// Holds and releases the use key over two frames, which is how a rider lets go of the rope.
    /// </summary>
    private static void PressUse()
    {
        Input.SetKey(KeyCode.E, true);
        FrameLoop.Step();
        Input.SetKey(KeyCode.E, false);
        FrameLoop.Step();
    }

    private static GameObject[] Posts(Vector3 b)
    {
        GameObject[] posts = { AddOn.Place(Post, A), AddOn.Place(Post, b) };
        FrameLoop.Step();
        return posts;
    }

    // Takes a rope at the first post and ties it at the second, as the player does.
    private static ZiplineRope Tie(GameObject from, GameObject to)
    {
        // Stands 1 m off each post and uses it with the alternate flag true: at the first post
        // this takes a rope, and at the second it ties it. Returns the newest rope, or null when
        // no rope exists.
        Walk(from.transform.position + new Vector3(1f, 0f, -1f));
        Me.Interact(from, false, true);
        Walk(to.transform.position + new Vector3(-1f, 0f, -1f));
        Me.Interact(to, false, true);
        FrameLoop.Step();
        return ZiplineRope.All.LastOrDefault();
    }

    /// <summary>
    /// Ties A to B, then rides from A with a plain use, and returns both posts.
    /// </summary>
    private static GameObject[] RideFromA()
    {
        GameObject[] posts = Posts(B);
        Tie(posts[0], posts[1]);
        Walk(A + new Vector3(1f, 0f, -1f));
        Me.Interact(posts[0], false, false);
        FrameLoop.Step();
        return posts;
    }

    private void NoErrors() => Assert.Empty(FrameLoop.Errors.Skip(m_errors));

    public override void Dispose()
    {
        Input.SetKey(KeyCode.E, false);
        Move(Vector3.zero);
        // Stops doodad control only when one is active, then detaches the player and stops any
        // rope carry.
        if (Me.GetDoodadController() != null)
        {
            Me.StopDoodadControl();
        }
        Me.AttachStop();
        RopeCarry.Stop();
        // The loop runs over a ToList copy, so destroying ropes cannot disturb the iteration,
        // whatever All does on destroy.
        foreach (ZiplineRope rope in ZiplineRope.All.ToList())
        {
            ZNetScene.instance.Destroy(rope.gameObject);
        }
        // Resets every child rotation of the player to undo any pose left by riding.
        foreach (Transform part in Me.GetComponentsInChildren<Transform>())
        {
            part.localRotation = Quaternion.identity;
        }
        Me.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        Me.m_body.linearVelocity = Vector3.zero;
        Me.m_stamina = Me.m_maxStamina;
        base.Dispose();
    }

    [Fact]
    public void PostIsPreparedAndNamesItsRopes()
    {
        GameObject[] p = Posts(B);
        GameObject post = p[0];
        // The post is persistent and gives no structural support. It has a 4.5 m tall collider,
        // and its rope point sits 4.4 m up and 0.25 m forward in its own space.
        Assert.True(post.GetComponent<ZNetView>().m_persistent);
        Assert.False(post.GetComponent<WearNTear>().m_supports);
        Assert.Equal(4.5f, post.GetComponent<CapsuleCollider>().height, 3);
        Assert.Equal(new Vector3(0f, 4.4f, 0.25f), Anchor(post).m_localRopePoint);
        // The icon name is a fixed prefix followed by the prefab name.
        Assert.Equal("CWChain_icon_" + Post, post.GetComponent<Piece>().m_icon.name);
        Assert.Contains("Take a rope to another post", Anchor(post).GetHoverText());

        Tie(p[0], p[1]);
        Assert.Contains("Ride the zipline (30 m, level)", Anchor(post).GetHoverText());
        // With the limit at one rope per post, the already tied post reports its slot as used.
        using (AddOn.Set(MainConfig.ziplineMaxRopesPerPost, 1))
        {
            Assert.Contains("The rope slot is used", Anchor(post).GetHoverText());
        }
        using (AddOn.Set(MainConfig.enableZiplines, false))
        {
            Assert.EndsWith("Ziplines are disabled", Anchor(post).GetHoverText());
            Me.Interact(post, false, false);
            Me.Interact(post, false, true);
            Assert.Null(ZiplineRider.Current);
            Assert.False(RopeCarry.Active);
        }
        NoErrors();
    }

    [Fact]
    public void CarryRopeAndTieIt()
    {
        using var all = AddOn.Set(MainConfig.ziplineMessages, ZiplineMessages.Level.All);
        GameObject[] p = Posts(B);
        ZiplineAnchor a = Anchor(p[0]);
        Walk(A + new Vector3(1f, 0f, -1f));
        Me.Interact(p[0], false, true);
        Assert.True(RopeCarry.Active);
        FrameLoop.Run(0.5f);
        Walk(A + new Vector3(8f, 0f, -6f));
        FrameLoop.Run(0.1f);
        // The carried rope mesh is built from rings of 9 vertices, and Ring averages the first 8
        // of ring i to find its centre. Ring 0 must sit at the post's rope point and ring 19 at
        // the right hand.
        Vector3[] carried = Object.FindObjectsByType<RopeCarry>(FindObjectsSortMode.None)[0].transform
            .Find("mm_zipline_carried_rope").GetComponent<MeshFilter>().sharedMesh.vertices;
        Vector3 Ring(int i) => carried.Skip(i * 9).Take(8).Aggregate(Vector3.zero, (s, v) => s + v) / 8f;
        Assert.True(Vector3.Distance(a.RopePoint, Ring(0)) < 0.01f);
        Assert.True(Vector3.Distance(Me.GetComponent<VisEquipment>().m_rightHand.position, Ring(19)) < 0.01f);
        Transform gear = p[0].transform.Find("zipline_gear");
        // The gear at the post turns toward the carrier. From the rope point (0, 4.4, 0.25) to the
        // player at (8, 0, -6), the flat direction is (8, -6.25); once the rope is tied, the gear
        // faces B, which is +x.
        Assert.True(Vector3.Angle(gear.forward, new Vector3(8f, 0f, -6.25f)) < 1f);

        Walk(B + new Vector3(-1f, 0f, -1f));
        Me.Interact(p[1], false, true);
        FrameLoop.Step();
        ZiplineRope rope = ZiplineRope.All.Single();
        ZDO zdo = rope.GetComponent<ZNetView>().GetZDO();
        // The rope's ZDO stores both rope points and the sag fraction 0.02.
        Assert.Equal(a.RopePoint, zdo.GetVec3(ZiplineRope.KeyA, Vector3.zero));
        Assert.Equal(Anchor(p[1]).RopePoint, zdo.GetVec3(ZiplineRope.KeyB, Vector3.zero));
        Assert.Equal(0.02f, zdo.GetFloat(ZiplineRope.KeySag, 0f));
        Assert.Equal("Zipline ready: 30 m. Press $KEY_Use at either post to ride.", Said);
        Mesh tube = rope.transform.Find("rope").GetComponent<MeshFilter>().sharedMesh;
        // The tube has 40 rings of 9 vertices. Its lowest vertex is -0.625 in its own space, which
        // fits a dip of 0.02 × 30 m = 0.6 m plus 0.025.
        Assert.Equal(40 * 9, tube.vertices.Length);
        Assert.Equal(-0.6f - 0.025f, tube.bounds.min.y, 2);
        FrameLoop.Run(0.6f);
        Assert.True(Vector3.Angle(gear.forward, Vector3.right) < 1f);

        // Using the post twice takes a new rope and puts it straight back.
        Me.Interact(p[0], false, true);
        Me.Interact(p[0], false, true);
        Assert.False(RopeCarry.Active);
        Assert.Equal("You put the rope back", Said);

        Me.Interact(p[0], false, true);
        Walk(A + new Vector3(5f, 0f, -3f));
        // Holding use for 1.1 s while carrying drops the rope, which slips back to the post.
        Input.SetKey(KeyCode.E, true);
        FrameLoop.Run(1.1f);
        Input.SetKey(KeyCode.E, false);
        Assert.False(RopeCarry.Active);
        Assert.Equal("You let go of the rope and it slipped back to the post", Said);

        // With a 10 m limit, walking 12 m from the post snaps the rope back at once, with a
        // message naming the limit.
        using (AddOn.Set(MainConfig.ziplineMaxRopeLength, 10f))
        {
            Me.Interact(p[0], false, true);
            Walk(A + new Vector3(12f, 0f, 0f));
            Assert.False(RopeCarry.Active);
            Assert.Equal("The rope ran out (10 m) and slipped back to the post", Said);
        }

        Me.Interact(p[0], false, true);
        // After 0.62 s of carrying, moving the source post 2 m makes the player drop the rope
        // within half a second.
        FrameLoop.Run(0.62f);
        p[0].transform.position += new Vector3(0f, 0f, 2f);
        FrameLoop.Run(0.5f);
        Assert.False(RopeCarry.Active);
        Assert.Equal("The post you took the rope from moved, so you dropped the rope", Said);
        NoErrors();
    }

    [Fact]
    public void TieRefusedForLength()
    {
        using var max = AddOn.Set(MainConfig.ziplineMaxRopeLength, 20f);
        // The posts are 24 m apart against a 20 m limit, so the tie is refused with both lengths
        // in the message and no rope is made.
        GameObject[] p = Posts(A + new Vector3(24f, 0f, 0f));
        Walk(A + new Vector3(1f, 0f, -1f));
        Me.Interact(p[0], false, true);
        Walk(A + new Vector3(20f, 0f, 0f));
        Me.Interact(p[1], false, true);
        Assert.Equal("Too far: 24 m (the rope is 20 m long)", Said);
        Assert.Empty(ZiplineRope.All);
        NoErrors();
    }

    [Fact]
    public void TieRefusedForSlope()
    {
        // The second post is 10 m across and 20 m up. atan(20 / 10) ≈ 63.4°, shown as 63°, which
        // is over the 60° limit.
        GameObject[] p = Posts(A + new Vector3(10f, 20f, 0f));
        Walk(A + new Vector3(1f, 0f, -1f));
        Me.Interact(p[0], false, true);
        Walk(A + new Vector3(9f, 20f, -1f));
        Me.Interact(p[1], false, true);
        Assert.Equal("Too steep (63°, max 60°)", Said);
        Assert.Empty(ZiplineRope.All);
        NoErrors();
    }

    [Fact]
    public void RideFromPostAlongTheRope()
    {
        using var all = AddOn.Set(MainConfig.ziplineMessages, ZiplineMessages.Level.All);
        using var top = AddOn.Set(MainConfig.ziplineMaxSpeed, 4f);
        RideFromA();
        Assert.True(Me.IsAttached());
        Assert.StartsWith("Zipline: hold", Said);
        RopePath path = ZiplineRope.All[0].Path;
        Vector3 feet = Me.transform.position;
        // The rope point closest to 2.3 m above the feet lies exactly 2.3 m above them, so the
        // rider hangs that far below the line.
        Assert.Equal(2.3f, path.PointT(path.ClosestT(feet + Vector3.up * 2.3f)).y - feet.y, 2);

        Move(Vector3.forward);
        // Pushing forward for a second brings the carrier to exactly the 4 m/s top speed, and
        // riding costs stamina.
        FrameLoop.Run(1f);
        Rigidbody carrier = ZiplineRider.Current.GetComponent<Rigidbody>();
        Assert.Equal(4f, carrier.linearVelocity.magnitude, 3);
        Assert.True(Me.GetStamina() < Me.GetMaxStamina());

        // Holding back stops the carrier on the level rope: after half a second the position no
        // longer changes.
        Move(Vector3.back);
        FrameLoop.Run(0.5f);
        float x = Me.transform.position.x;
        FrameLoop.Run(0.5f);
        Assert.Equal(x, Me.transform.position.x, 3);

        Move(Vector3.forward);
        // Riding on to the far end detaches the player past B with no vertical speed and an x
        // speed between 2.9 and 3.
        FrameLoop.Run(10f);
        Assert.False(Me.IsAttached());
        Assert.Null(ZiplineRider.Current);
        Assert.True(Me.transform.position.x > B.x - 1f);
        Assert.Equal(0f, Me.GetVelocity().y);
        Assert.InRange(Me.GetVelocity().x, 2.9f, 3f);
        NoErrors();
    }

    [Fact]
    public void SlidingBackIntoTheStartPostPushesTheRiderBack()
    {
        // The second post is 10 m higher, so the rider slides back down to A and is pushed off
        // there. The rider leaves moving along -x at the carrier's speed, between 1 and 3 m/s,
        // with no vertical speed.
        GameObject[] p = Posts(B + new Vector3(0f, 10f, 0f));
        Tie(p[0], p[1]);
        Walk(A + new Vector3(1f, 0f, -1f));
        Me.Interact(p[0], false, false);
        Rigidbody carrier = ZiplineRider.Current.GetComponent<Rigidbody>();
        for (int i = 0; i < 200 && Me.IsAttached(); i++)
        {
            FrameLoop.Step();
        }
        Assert.False(Me.IsAttached());
        float v = carrier.linearVelocity.magnitude;
        Assert.InRange(v, 1f, 3f);
        Assert.Equal(0f, Me.GetVelocity().y);
        Assert.Equal(-v, Me.GetVelocity().x, 3);
        NoErrors();
    }

    [Fact]
    public void GrabRopeInMidAir()
    {
        GameObject[] p = Posts(B);
        Tie(p[0], p[1]);
        FrameLoop.Run(1.6f);
        // The player falls at (-4, -3) onto the rope's line, in line with its 0.25 m forward
        // offset, 1.6 s after tying, and grabs it within one frame. The slide keeps the -x motion,
        // and letting go keeps more than 1 m/s of it.
        Me.transform.position = new Vector3(35f, 2f, 100.25f);
        Me.m_body.linearVelocity = new Vector3(-4f, -3f, 0f);
        FrameLoop.Step();
        Assert.NotNull(ZiplineRider.Current);
        Assert.True(Me.IsAttached());
        float x = Me.transform.position.x;
        FrameLoop.Run(0.5f);
        Assert.True(Me.transform.position.x < x - 1f);

        PressUse();
        Assert.False(Me.IsAttached());
        Assert.True(Me.GetVelocity().x < -1f);
        NoErrors();
    }

    [Fact]
    public void OthersSeeTheTrolleyAboveTheRider()
    {
        RideFromA();
        ZDO zdo = Me.GetComponent<ZNetView>().GetZDO();
        // The player's ZDO publishes the riding flag, the rope axis (+x here), the 2.3 m hang and
        // a hands flag; the trolley's placement is checked against these.
        Assert.True(zdo.GetBool(RideVisuals.KeyRiding));
        Assert.Equal(Vector3.right, zdo.GetVec3(RideVisuals.KeyAxis, Vector3.zero));
        Assert.Equal(2.3f, zdo.GetFloat(RideVisuals.KeyHang, 0f), 3);
        Assert.True(zdo.GetBool(RideVisuals.KeyHands));
        GameObject trolley = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "Zipline_Trolley(Clone)");
        // The trolley sits 2.3 m above the feet. The bar hangs below the strap by the strap's y
        // scale, and the left hand is held 0.21 m to the left of the bar.
        Assert.True(Vector3.Distance(Me.transform.position + Vector3.up * 2.3f, trolley.transform.position) < 0.001f);
        Transform bar = trolley.transform.Find("bar"), strap = trolley.transform.Find("strap");
        Assert.Equal(bar.position.y, strap.position.y - strap.localScale.y, 3);
        Transform hand = Me.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.LeftHand);
        Assert.True(Vector3.Distance(bar.position - Me.transform.right * 0.21f, hand.position) < 0.01f);

        PressUse();
        Assert.False(zdo.GetBool(RideVisuals.KeyRiding));
        // Dismounting clears the riding flag and destroys the trolley, which Unity's overloaded
        // bool conversion then reports as false.
        Assert.False(trolley);
        NoErrors();
    }

    [Fact]
    public void RideSoundFollowsSpeedAndVolume()
    {
        GameObject[] p;
        using (AddOn.Set(MainConfig.ziplineSoundVolume, 0.5f))
        {
            p = RideFromA();
            FrameLoop.Run(0.5f);
            AudioSource audio = ZiplineRider.Current.GetComponentInChildren<AudioSource>();
            // Speed is divided by 20 to get a ratio. Pitch is 0.75 + 0.6 × ratio and volume is
            // setting × (0.25 + ratio); at 10 m/s the ratio is 0.5, giving pitch 1.05 and volume
            // 0.5 × 0.75 = 0.375.
            float ratio = ZiplineRider.Current.GetComponent<Rigidbody>().linearVelocity.magnitude / 20f;
            Assert.Equal("sfx_grappling_pull(Clone)", audio.name);
            Assert.True(audio.isPlaying && audio.loop);
            Assert.Equal(0.75f + 0.6f * ratio, audio.pitch, 3);
            Assert.Equal(0.5f * (0.25f + ratio), audio.volume, 3);
            PressUse();
        }
        using (AddOn.Set(MainConfig.ziplineSoundVolume, 0f))
        {
            Walk(A + new Vector3(1f, 0f, -1f));
            Me.Interact(p[0], false, false);
            FrameLoop.Step();
            Assert.NotNull(ZiplineRider.Current);
            // At volume 0 the carrier has no audio source at all.
            Assert.Null(ZiplineRider.Current.GetComponentInChildren<AudioSource>());
        }
        NoErrors();
    }

    [Fact]
    public void LogoutMidRideSavesGroundSpotByNearerPost()
    {
        GameObject[] p = RideFromA();
        PlayerProfile profile = new PlayerProfile();
        // While riding, SaveLogoutPoint stores a ground spot at height 0, 1.2 m flat from the rope
        // point of the nearer post, here A. With the setting off it stores the rider's position
        // unchanged.
        profile.SaveLogoutPoint();
        Vector3 post = Anchor(p[0]).RopePoint;
        Assert.Equal(0f, profile.m_logoutPoint.y);
        Assert.Equal(1.2f, new Vector2(profile.m_logoutPoint.x - post.x, profile.m_logoutPoint.z - post.z).magnitude, 3);
        using (AddOn.Set(MainConfig.ziplineGroundAfterLogout, false))
        {
            profile.SaveLogoutPoint();
            Assert.Equal(Me.transform.position, profile.m_logoutPoint);
        }
        NoErrors();
    }

    [Fact]
    public void MovedAndDestroyedPostsCarryOrDropTheirRopes()
    {
        GameObject[] p = Posts(B);
        ZiplineRope rope = Tie(p[0], p[1]);
        // Moving a post 1 m keeps the rope and updates its stored endpoint within 0.6 s. Moving it
        // to 3 m from the other post takes the rope down with a message.
        p[1].transform.position += new Vector3(0f, 0f, 1f);
        FrameLoop.Run(0.6f);
        Assert.Equal(Anchor(p[1]).RopePoint, rope.GetComponent<ZNetView>().GetZDO().GetVec3(ZiplineRope.KeyB, Vector3.zero));

        p[1].transform.position = A + new Vector3(3f, 0f, 0f);
        FrameLoop.Run(0.6f);
        Assert.False(rope);
        Assert.Equal("Rope taken down: Too close to the other post", Said);

        p[1].transform.position = B;
        FrameLoop.Run(0.6f);
        rope = Tie(p[0], p[1]);
        // A post removed through WearNTear.Remove drops its rope on the next frame.
        p[0].GetComponent<WearNTear>().Remove();
        FrameLoop.Step();
        Assert.False(rope);

        GameObject c = AddOn.Place(Post, B + new Vector3(0f, 0f, 30f));
        FrameLoop.Step();
        rope = Tie(p[1], c);
        // A post destroyed directly through the scene leaves its rope for a while: the rope is
        // still there after 11.5 s and gone by 13.5 s.
        ZNetScene.instance.Destroy(c);
        FrameLoop.Run(11.5f, 0.1f);
        Assert.True(rope);
        FrameLoop.Run(2f, 0.1f);
        Assert.False(rope);
        NoErrors();
    }
}
