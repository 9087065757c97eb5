/*
 * Drives elevator pieces and stairs through the local player. Each elevator is placed and stepped
 * one frame before its platform, switches and lever handle are used. Trips live in the piece's ZDO
 * as a position, a target, a speed, start ticks and a reverse flag, and the target reads -1 once a
 * trip ends. Checks then follow the platform, its riders and its sound over simulated time, and
 * the stairs' auto jump. The constructor clears the shared error list so that each test can
 * require it to stay empty, and Dispose resets the player and destroys the objects a test made.
 */
namespace CorewoodFortified.Tests;

public class ElevatorTests : GameTest
{
    /// <summary>
    /// Objects a test creates itself, such as the crate, are destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> m_made = new List<GameObject>();

    public ElevatorTests() => FrameLoop.Errors.Clear();

    public override void Dispose()
    {
        Player player = Player.m_localPlayer;
        player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        // The stairs test sets running and may leave velocity on the body, so both are reset here.
        player.m_running = false;
        player.m_body.linearVelocity = Vector3.zero;
        m_made.ForEach(Object.Destroy);
        base.Dispose();
    }

    private static int Key(string name) => name.GetStableHashCode();

    private static void Use(Transform part) => Player.m_localPlayer.Interact(part.gameObject, false, false);

    /// <summary>
    /// Positions are compared within 1 mm.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

    // A placed elevator after its first frame, with its platform and ZDO.
    private static (GameObject Piece, Transform Platform, ZDO Zdo) Elevator(string prefab, Vector3 position)
    {
        GameObject piece = AddOn.Place(prefab, position);
        // One frame runs first, so the platform and ZDO lookups below are made on a placed piece.
        FrameLoop.Step();
        return (piece, piece.transform.Find("platform"), piece.GetComponent<ZNetView>().GetZDO());
    }

    [Fact]
    public void ElevatorTripMovesThePlatformToTheNextStopOrTheSwitchStop()
    {
        var (piece, platform, zdo) = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-140f, 0f, -140f));
        Elevator elevator = platform.GetComponent<Elevator>();
        // The platform carries ParentPlatform, TriggerPlatform and ElevatorSwitch, and the last
        // two point at the same Elevator.
        Assert.NotNull(platform.GetComponent<ParentPlatform>());
        Assert.Same(elevator, platform.GetComponent<TriggerPlatform>().m_platform);
        Assert.Same(elevator, platform.GetComponent<ElevatorSwitch>().m_elevator);
        Assert.Equal(new[] { "point_0", "point_1" }, elevator.m_points.Select(p => p.name));

        using (AddOn.Set(MainConfig.elevatorSpeed, 4f))
        {
            Use(platform);
        }
        Assert.Equal(new[] { 0, 1 }, new[] { zdo.GetInt(Key("elevatorPosition")), zdo.GetInt(Key("elevatorTarget")) });
        Assert.Equal(4f, zdo.GetFloat(Key("elevatorSpeed")));
        Assert.Equal(ZNet.instance.GetTime().Ticks, zdo.GetLong(Key("elevatorStart")));
        Assert.False(zdo.GetBool(Key("elevatorReverse")));

        // The setting is back at 2 m/s; the trip keeps the 4 m/s stored with it.
        FrameLoop.Run(0.5f);
        // After 0.5 s at 4 m/s the platform has risen 2 m from 0.1. The stops are 4 m apart, so
        // the trip takes 1 s and has ended by 1.1 s.
        Assert.Equal(0.1f + 2f, platform.position.y, 0.01f);
        FrameLoop.Run(0.6f);
        Near(elevator.m_points[1].position, platform.position);
        Assert.Equal(new[] { 1, -1 }, new[] { zdo.GetInt(Key("elevatorPosition")), zdo.GetInt(Key("elevatorTarget")) });

        // Calling back with switch_0 sets the reverse flag. The 4 m trip at 2 m/s then takes 2 s,
        // which the 2.1 s run covers.
        Use(piece.transform.Find("switch_0"));
        Assert.Equal(0, zdo.GetInt(Key("elevatorTarget")));
        Assert.True(zdo.GetBool(Key("elevatorReverse")));
        FrameLoop.Run(2.1f);
        Near(elevator.m_points[0].position, platform.position);
        Assert.Equal(new[] { 0, -1 }, new[] { zdo.GetInt(Key("elevatorPosition")), zdo.GetInt(Key("elevatorTarget")) });
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ElevatorUseIsRefusedDuringATripOrWhenElevatorsAreOff()
    {
        var (piece, platform, zdo) = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-140f, 0f, -120f));
        using (AddOn.Set(MainConfig.enableElevators, false))
        {
            Use(platform);
            FrameLoop.Run(0.5f);
        }
        // With elevators off, no target is written and the platform stays at its 0.1 rest height.
        Assert.Equal(-1, zdo.GetInt(Key("elevatorTarget"), -1));
        Assert.Equal(0.1f, platform.position.y, 0.001f);

        Use(platform);
        long start = zdo.GetLong(Key("elevatorStart"));
        FrameLoop.Run(0.5f);
        // A switch used mid-trip changes neither the target nor the start time.
        Use(piece.transform.Find("switch_0"));
        Assert.Equal(1, zdo.GetInt(Key("elevatorTarget")));
        Assert.Equal(start, zdo.GetLong(Key("elevatorStart")));
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ElevatorLeverHandleSendsThePlatformAndSwings()
    {
        var (piece, platform, zdo) = Elevator("mm_corewood_fortified_corner_tower", new Vector3(-120f, 0f, -140f));
        Elevator elevator = platform.GetComponent<Elevator>();
        Transform lever = piece.transform.Find("elevator_handle_2/Lever");
        Assert.Equal(new[] { "point_0", "point_1", "point_2" }, elevator.m_points.Select(p => p.name));

        // Using the handle sends the platform to stop 2 and records that stop and the current
        // time.
        Use(lever.parent);
        Assert.Equal(2, zdo.GetInt(Key("elevatorTarget")));
        Assert.Equal(2, zdo.GetInt(Key("elevatorHandleStop")));
        Assert.Equal(ZNet.instance.GetTime().Ticks, zdo.GetLong(Key("elevatorHandleTime")));
        FrameLoop.Run(0.1f);
        // The lever turns about 200 degrees per second up to 40 degrees, then returns to rest by
        // 1.1 s.
        Assert.Equal(20f, lever.localEulerAngles.x, 0.5f);
        FrameLoop.Run(0.3f);
        Assert.Equal(40f, lever.localEulerAngles.x, 0.01f);
        FrameLoop.Run(0.7f);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, lever.localRotation), 0.01f);
        FrameLoop.Run(3f);
        Near(elevator.m_points[2].position, platform.position);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ElevatorAutoTriggerStartsATripWhenThePlayerStepsOn()
    {
        var (_, platform, zdo) = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-120f, 0f, -120f));
        Transform player = Player.m_localPlayer.transform;
        FrameLoop.Run(1f);
        void StepOnAndOff()
        {
            player.position = platform.position + Vector3.up * 0.2f;
            FrameLoop.Step();
            player.position = Vector3.zero;
            FrameLoop.Step();
        }

        // With auto triggers off, stepping on and off does nothing.
        using (AddOn.Set(MainConfig.autoTriggers, false))
        {
            StepOnAndOff();
            FrameLoop.Run(0.5f);
        }
        Assert.Equal(-1, zdo.GetInt(Key("elevatorTarget"), -1));
        Assert.Equal(0.1f, platform.position.y, 0.001f);

        StepOnAndOff();
        // Standing on the platform for a single frame is enough to set the target.
        Assert.Equal(1, zdo.GetInt(Key("elevatorTarget")));
        FrameLoop.Run(0.5f);
        Assert.True(platform.position.y > 1f);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ElevatorRidersMoveWithThePlatformAndAreReleased()
    {
        var (piece, platform, _) = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-100f, 0f, -140f));
        // The platform is scaled so the check below can show that the riders holder cancels that
        // scale.
        platform.localScale = new Vector3(2f, 1f, 2f);
        var crate = new GameObject("crate");
        m_made.Add(crate);
        Rigidbody body = crate.AddComponent<Rigidbody>();
        crate.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        crate.transform.position = platform.position + Vector3.up * 0.3f;
        FrameLoop.Step();

        // A crate resting on the platform is moved under the platform's "riders" child. Its
        // interpolation is turned off, and the piece cannot be removed while it carries the crate.
        Assert.Equal("riders", crate.transform.parent.name);
        Assert.Same(platform, crate.transform.parent.parent);
        Near(Vector3.one, crate.transform.parent.lossyScale);
        Assert.Equal(RigidbodyInterpolation.None, body.interpolation);
        Assert.False(piece.GetComponent<Piece>().m_canBeRemoved);
        Use(platform);
        FrameLoop.Run(2.5f);
        // At the default 2 m/s the 4 m trip takes 2 s, and the crate keeps its 0.3 m offset.
        Assert.Equal(4.1f, platform.position.y, 0.001f);
        Near(platform.position + Vector3.up * 0.3f, crate.transform.position);

        // Moving the crate 5 m off releases it and restores interpolation and removal.
        crate.transform.position += Vector3.right * 5f;
        FrameLoop.Step();
        Assert.Null(crate.transform.parent);
        Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);
        Assert.True(piece.GetComponent<Piece>().m_canBeRemoved);

        // Riding again when the piece goes: the rider is let go before the view's ZDO is reset.
        crate.transform.position = platform.position + Vector3.up * 0.3f;
        FrameLoop.Step();
        Assert.NotNull(crate.transform.parent);
        ZNetScene.instance.Destroy(piece);
        FrameLoop.Step();
        Assert.Null(crate.transform.parent);
        // The crate itself survives when the piece is destroyed.
        Assert.True(crate);

        // Over from one platform to the next and off that one: the rider goes back to the world.
        Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-80f, 0f, -140f));
        Transform second = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-78f, 0f, -140f)).Platform;
        // The crate is walked across two platforms 2 m apart and ends up under the second one's
        // riders.
        foreach (float x in new[] { -80.5f, -79f, -78f })
        {
            crate.transform.position = new Vector3(x, 0.4f, -139.5f);
            FrameLoop.Step();
        }
        Assert.Same(second, crate.transform.parent.parent);
        crate.transform.position += Vector3.right * 5f;
        FrameLoop.Step();
        Assert.Null(crate.transform.parent);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void ElevatorSoundLoopsWhileMovingAtItsVolumeAndFadesOut()
    {
        // using var holds the volume until the test ends.
        using var volume = AddOn.Set(MainConfig.elevatorSoundVolume, 0.25f);
        var (_, platform, _) = Elevator("mm_corewood_fortified_wall_elevator", new Vector3(-100f, 0f, -120f));
        AudioSource sound = platform.Find("elevator_sound").GetComponent<AudioSource>();
        Assert.True(sound.loop);
        Assert.Equal("elevator", sound.clip.name);
        Assert.False(sound.isPlaying);

        Use(platform);
        FrameLoop.Run(1f);
        Assert.True(sound.isPlaying);
        // The prefab's AudioSource volume 1 times its ZSFX's maximum 0.8, times the setting.
        Assert.Equal(0.8f * 0.25f, sound.volume, 0.0001f);
        // The 2 s trip has ended by 2.1 s, and the sound is fading. By 2.4 s it has stopped.
        FrameLoop.Run(1.1f);
        Assert.True(sound.isPlaying);
        Assert.InRange(sound.volume, 0.01f, 0.19f);
        FrameLoop.Run(0.3f);
        Assert.False(sound.isPlaying);
        Assert.Empty(FrameLoop.Errors);
    }

    [Fact]
    public void StairsAutoJumpLiftsACharacterFacingTheLedgeOncePerStep()
    {
        // Two stairs side by side, the player touching both ledges, facing within 12 degrees of them.
        GameObject[] stairs =
        {
            AddOn.Place("mm_corewood_fortified_wall_stairs", new Vector3(-120f, 0f, -100f), 90f),
            AddOn.Place("mm_corewood_fortified_wall_stairs_alt_roofed", new Vector3(-120f, 0f, -101f), 90f),
        };
        Player player = Player.m_localPlayer;
        Transform t = player.transform;
        // Yaw 95 is 5 degrees off the stairs' yaw of 90.
        t.SetPositionAndRotation(new Vector3(-119f, 0.1f, -100.5f), Quaternion.Euler(0f, 95f, 0f));
        FrameLoop.Step();
        Vector3 before = t.position;

        FrameLoop.Step();
        // The player touches both ledges but is lifted only once: 0.06 m up walking and 0.08 m up
        // running, with 0.08 m forward each time.
        Near(before + Vector3.up * 0.06f + t.forward * 0.08f, t.position);
        player.m_running = true;
        before = t.position;
        FrameLoop.Step();
        Near(before + Vector3.up * 0.08f + t.forward * 0.08f, t.position);
        // At yaw 110 the player is 20 degrees off, beyond the 12-degree window, so nothing moves
        // and the velocity stays zero.
        t.rotation = Quaternion.Euler(0f, 110f, 0f);
        before = t.position;
        FrameLoop.Step();
        Near(before, t.position);
        Near(Vector3.zero, player.m_body.linearVelocity);

        // Stairs set to use the game's own ledge handling.
        foreach (GameObject stair in stairs)
        {
            stair.GetComponent<ZNetView>().GetZDO().Set(LadderManager.IsEligibleOverrideHash, LadderManager.IsEligibleOverrideUseVanilla);
        }
        t.rotation = Quaternion.Euler(0f, 95f, 0f);
        FrameLoop.Step();
        Near(before, t.position);
        // With the vanilla override the position is left alone, and the velocity becomes (1, 1, 0)
        // instead.
        Near(new Vector3(1f, 1f, 0f), player.m_body.linearVelocity);
        Assert.Empty(FrameLoop.Errors);
    }
}
