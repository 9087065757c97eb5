using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Carries a player along a placed zipline (a sagging rope).
///
/// Stepped in FixedUpdate. The rider itself has no collider; the player hangs under it.
/// </summary>
public class ZiplineRider : MonoBehaviour, IDoodadController
{
    internal static ZiplineRider Current;

    internal const float ClearanceHang = 2.3f;

    // Rope distance from the starting post where a ride from the post begins and where it is held.
    private const float StartOffset = 0.9f;
    private const float EndMargin = 0.9f;

    // An attach animation name that no animation has, so the attach does not change the pose.
    private const string NoAnimation = "mm_zipline_none";

    // Stops a grab again immediately after letting go, so the use key that ends the ride cannot
    // grab the rope again.
    internal static float NoGrabUntil;

    // Heard this run, so the controls line goes from a full explanation to the short form after the first ride.
    private static bool s_toldControls;

    // Safe-spot writes done this run: logging stops after the first handful, because a player can
    // log out far more often than that in one session.
    private static int s_logoutLogged;

    private Player m_player;
    private RopePath m_path;
    private bool m_fromB;
    private float m_length;
    private float m_s;     // rope distance from the starting post
    private float m_v;     // current speed along the rope, toward the far post is positive
    private bool m_ending;

    private Vector3 m_input;
    private bool m_block;
    private Vector3 m_look;
    private float m_pinnedAtStart;
    private bool m_resting;
    private bool m_toldHeavy;

    private Vector3 m_farEnd;
    private bool m_farEndIgnored;
    private float m_nextScan;
    private float m_nextRopeCheck;

    private CapsuleCollider m_playerCollider;
    private Rigidbody m_rigidbody;
    private GameObject m_soundObject;
    private AudioSource m_audio;
    private ZSFX m_sfx;

    private Quaternion m_bodyRotation = Quaternion.identity;
    private Vector3 m_tangent = Vector3.forward;
    private readonly List<Collider> m_ignored = new List<Collider>();

    /// <summary>Hooks the player to a zipline rope placed between the far post and the given one.</summary>
    internal static bool TryStart(Player player, ZiplineAnchor anchor, ZiplineRope rope, out string error)
    {
        error = null;
        if (Current != null) { error = "$text_zipline_already_riding"; return false; }
        if (RopeCarry.Active)
        {
            error = "$text_zipline_rope_in_hand_first";
            return false;
        }
        if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
        if (player.IsAttached() || player.GetDoodadController() != null)
        {
            error = "$text_zipline_holding_something";
            return false;
        }
        if (player.IsSwimming())
        {
            error = "$text_zipline_swimming";
            return false;
        }
        if (IsPullingCart(player))
        {
            error = "$text_zipline_cart";
            return false;
        }

        RopePath path = rope.Path;
        if (path == null || path.Length < 3.6f)
        {
            error = "$text_zipline_too_short";
            return false;
        }

        Vector3 ropePoint = anchor.RopePoint;
        // The ride starts from whichever rope end is nearer the used post; on a tie it counts as
        // starting from A.
        bool fromB = (path.B - ropePoint).sqrMagnitude < (path.A - ropePoint).sqrMagnitude;
        Vector3 farEnd = fromB ? path.A : path.B;

        // A loaded far end with no post at it means the connection is already gone, so the ride does
        // not start at all. An unloaded far post cannot be checked, so the ride goes ahead.
        if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(farEnd)
            && ZiplineAnchor.FindAt(farEnd, ZiplineRope.EndTolerance) == null)
        {
            error = "$text_zipline_not_tied_far";
            return false;
        }

        var go = new GameObject("mm_zipline_rider");
        var ride = go.AddComponent<ZiplineRider>();
        // The start speed is at least 2.5 m/s even when the crawl speed is set lower or to zero,
        // so a ride from the post always gets moving.
        if (!ride.Begin(player, path, fromB, farEnd, anchor.gameObject, StartOffset, Mathf.Max(2.5f, MainConfig.ziplineCrawlSpeed.Value)))
        {
            error = "$text_zipline_no_grab";
            return false;
        }
        return true;
    }

    internal static bool TryGrab(Player player, ZiplineRope rope, float fromA, Vector3 velocity)
    {
        if (Current != null) return false;
        if (RopeCarry.Active) return false; // letting go without dropping the rope would put the rope in two places
        if (rope == null) return false;
        if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsSwimming()) return false;
        if (player.IsAttached() || player.GetDoodadController() != null) return false;
        if (IsPullingCart(player)) return false;

        RopePath path = rope.Path;
        if (path == null || path.Length < 4.6f) return false;

        Vector3 tangent = path.TangentAt(fromA);
        float forward = Vector3.Dot(velocity, tangent);

        // The way they are already headed decides. A grab they barely move for is read from the
        // body's heading instead.
        bool toB;
        // The rope tangent points from A toward B, so a negative component along it means the
        // player is moving toward A. That end becomes the far post, and it is stored as toB.
        if (Mathf.Abs(forward) > 0.5f)
            toB = forward < 0f;
        else
        {
            Vector3 facing = player.transform.forward;
            toB = Vector3.Dot(new Vector3(facing.x, 0f, facing.z), new Vector3(tangent.x, 0f, tangent.z)) < 0f;
        }

        // Converts the grab point into distance from the starting post. The clamp keeps it at
        // least 1 m from the start and 0.1 m short of the arrival line, so a grab never counts as
        // arrived on its first step. On a 4.6 m rope the range is 1 to 3.6.
        float startS = Mathf.Clamp(toB ? path.Length - fromA : fromA, 1f, path.Length - EndMargin - 0.1f);
        // Only the speed along the rope carries over, and only its size, capped at the configured
        // top speed.
        float startV = Mathf.Min(Mathf.Abs(forward), MainConfig.ziplineMaxSpeed.Value);

        var go = new GameObject("mm_zipline_rider");
        var ride = go.AddComponent<ZiplineRider>();
        return ride.Begin(player, path, toB, toB ? path.A : path.B, rope.gameObject, startS, startV);
    }

    private bool Begin(Player player, RopePath path, bool fromB, Vector3 farEnd, GameObject start, float startS, float startV)
    {
        // Current is set first so that the failure path below can clear it again in one place.
        Current = this;
        m_player = player;
        m_path = path;
        m_fromB = fromB;
        m_farEnd = farEnd;
        m_length = path.Length;
        m_s = startS;
        m_v = startV;

        // The body faces along the rope, toward the far post.
        Vector3 toward = fromB ? path.A - path.B : path.B - path.A;
        toward.y = 0f;
        m_bodyRotation = toward.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(toward.normalized, Vector3.up)
            : player.transform.rotation;

        // The rider will do all of the movement, so gravity and collisions off.
        m_rigidbody = gameObject.AddComponent<Rigidbody>();
        m_rigidbody.useGravity = false;
        // The body stays non-kinematic so the velocity written each step is used, but with
        // collisions off it never pushes against anything.
        m_rigidbody.isKinematic = false;
        m_rigidbody.detectCollisions = false;
        m_rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
        m_rigidbody.interpolation = RigidbodyInterpolation.None;

        PlaceAttachPoint();

        m_playerCollider = player.m_collider;
        IgnoreCollidersOf(start);

        player.StartDoodadControl(this);
        string animation = MainConfig.ziplineRideAnimation.Value;
        bool hanging = string.IsNullOrEmpty(animation) || animation == "hang";
        // "hang", "none" or an empty setting all use the missing animation name, so the current
        // pose is kept. Only "hang" and empty keep the hands on the rope, through hands.
        if (hanging || animation == "none") animation = NoAnimation;
        player.AttachStart(transform, start, hideWeapons: true, isBed: false, onShip: false, animation,
            Vector3.zero, null);

        // The player's attach state is checked after the call, not assumed, and anything other
        // than being attached to this transform counts as a rejection.
        if (!player.IsAttached() || player.m_attachPoint != transform)
        {
            // The attach was rejected, usually because something else is attaching the player.
            m_ending = true;
            if (player.GetDoodadController() == this) player.StopDoodadControl();
            RestoreCollisions();
            Current = null;
            Object.Destroy(gameObject);
            return false;
        }

        // This is always the A-to-B direction, whichever way the ride goes. It falls back to the
        // player's facing when the posts stand directly above each other.
        Vector3 axis = path.B - path.A;
        axis.y = 0f;
        RideVisuals.MarkRiding(player, true, axis.sqrMagnitude > 0.0001f ? axis.normalized : player.transform.forward,
            MainConfig.ziplineHangHeight.Value, hands: hanging);
        StartSound();

        ZiplineMessages.Say(player, "$text_zipline_controls",
            s_toldControls ? null : "$text_zipline_controls_short", MessageHud.MessageType.TopLeft);
        // The short form is only switched to once messages are on, so a player who turned them off
        // still gets the full text later.
        if (MainConfig.ziplineMessages.Value != ZiplineMessages.Level.Off) s_toldControls = true;
        return true;
    }

    private static bool IsPullingCart(Player player)
    {
        foreach (Vagon cart in Vagon.m_instances)
            if (cart != null && cart.IsAttached(player)) return true;
        return false;
    }

    /// <summary>Rope distance from A, whichever way the player is moving.</summary>
    private float RopeDistance()
    {
        // m_s always runs from the starting post. Example: on a 20 m rope, starting from B with
        // m_s = 5 gives 15 from A.
        return m_fromB ? m_length - m_s : m_s;
    }

    private void PlaceAttachPoint()
    {
        float d = RopeDistance();
        Vector3 ropePoint = m_path.PointAt(d);
        Vector3 tangent = m_path.TangentAt(d);
        if (m_fromB) tangent = -tangent;
        m_tangent = tangent;

        Vector3 flat = new Vector3(m_look.x, 0f, m_look.z);
        // Turning is capped at 540 degrees per second, so a snap of the camera turns the body over
        // several steps.
        if (flat.sqrMagnitude > 0.0001f)
            m_bodyRotation = Quaternion.RotateTowards(m_bodyRotation, Quaternion.LookRotation(flat.normalized, Vector3.up), 540f * Time.fixedDeltaTime);

        // The rider hangs the configured height below the rope, and the player is attached to that
        // point.
        Vector3 pos = ropePoint + Vector3.down * MainConfig.ziplineHangHeight.Value;
        transform.SetPositionAndRotation(pos, m_bodyRotation);
        if (m_rigidbody != null)
        {
            m_rigidbody.position = pos;
            m_rigidbody.rotation = m_bodyRotation;
            m_rigidbody.linearVelocity = tangent * m_v; // the carry only: nothing swings independently
            m_rigidbody.angularVelocity = Vector3.zero;
        }
    }

    private void FixedUpdate()
    {
        if (m_ending) return;
        try
        {
            // The holding check runs before any motion, so a player who was detached elsewhere is
            // never carried for one more step.
            if (!StillHolding()) { End(EndReason.Interrupted); return; }

            bool slowed = Step(Time.fixedDeltaTime);
            PlaceAttachPoint();

            // Arrival is measured as distance from the post, so a rope with no margin left still stops cleanly.
            if (m_s >= m_length - EndMargin) End(EndReason.Arrived);
            else if (slowed) End(EndReason.ArrivedBack);
        }
        catch (System.Exception ex)
        {
            ZiplineMessages.LogWarning("Zipline ride failed, letting go: " + ex);
            End(EndReason.Interrupted);
        }
    }

    /// <summary>One step of motion. Returns true when the player got off at the start of the rope.</summary>
    private bool Step(float dt)
    {
        // ziplineGravity scales standard gravity; at 1 it is 9.81 m/s².
        float gravity = 9.81f * MainConfig.ziplineGravity.Value;

        // Gravity along the rope.
        float along = -gravity * m_tangent.y;
        float accel = along;

        // A little rolling drag whenever moving, so the speed settles.
        if (Mathf.Abs(m_v) > 0.05f) accel -= 0.2f * Mathf.Sign(m_v);
        // Air drag, so a sprint off the post does not end in the air at the far one.
        accel -= 0.0035f * m_v * Mathf.Abs(m_v);
        m_v += accel * dt;

        // Forwards and brake only add the surplus over gravity, so held keys change the speed instead
        // of pinning it.
        float gravityDelta = Mathf.Abs(along) * dt;
        if (m_input.z < -0.1f || m_block)
        {
            // Braking takes priority over pulling, and either back input or the block key brakes.
            m_v = Mathf.MoveTowards(m_v, 0f, MainConfig.ziplineBrakeStrength.Value * dt + gravityDelta);
        }
        else
        {
            float pull = MainConfig.ziplinePullSpeed.Value;
            bool forward = m_input.z > 0.1f;
            bool resisted = false;
            // Letting go of forward clears the resting state, so the next pull tries the stamina
            // again.
            if (!forward) m_resting = false;

            if (forward && m_v < pull)
            {
                float stamina = MainConfig.ziplinePullStamina.Value * dt;
                if (m_player.IsEncumbered())
                {
                    resisted = true;
                    if (!m_toldHeavy)
                    {
                        m_toldHeavy = true;
                        ZiplineMessages.Say(m_player, "$text_zipline_too_heavy", "$text_zipline_too_heavy_short", MessageHud.MessageType.Center);
                    }
                }
                else if (m_resting && stamina > 0f && m_player.GetStamina() < 0.3f * m_player.GetMaxStamina()) resisted = true;
                else if (stamina <= 0f || m_player.HaveStamina(stamina))
                {
                    m_resting = false;
                    if (stamina > 0f) m_player.UseStamina(stamina);
                    // The pull rate also covers any uphill gravity, so pulling can climb at a
                    // steady 6 m/s² added.
                    m_v = Mathf.MoveTowards(m_v, pull, 6f * dt + Mathf.Max(0f, -along) * dt);
                }
                else
                {
                    resisted = true;
                    if (!m_resting)
                    {
                        m_resting = true;
                        ZiplineMessages.Say(m_player, "$text_zipline_out_of_stamina", "$text_zipline_out_of_stamina_short", MessageHud.MessageType.Center);
                    }
                }
            }
            // A refused pull on an uphill stretch holds the rider nearly still instead of letting
            // them slide back.
            if (resisted && m_v < 0.5f && along < 0f)
                m_v = Mathf.MoveTowards(m_v, 0f, 6f * dt - along * dt);

            // Never slower than the configured crawl speed.
            float floor = MainConfig.ziplineCrawlSpeed.Value;
            // The crawl floor applies only when not braking, so braking can still bring the ride
            // to rest.
            if (floor > 0f && m_v < floor)
                m_v = Mathf.MoveTowards(m_v, floor, 4f * dt + Mathf.Max(0f, -along) * dt);
        }

        // Brakes toward the arrival speed once the stopping distance at 6 m/s², plus a metre, reaches
        // the far end.
        bool autoBrake = MainConfig.ziplineAutoBrake.Value;
        // The arrival speed is never below the crawl speed; otherwise braking would fight the
        // crawl floor every step.
        float arrive = Mathf.Max(MainConfig.ziplineArrivalSpeed.Value, MainConfig.ziplineCrawlSpeed.Value);
        // Stopping distance v² - a² over 2·6. Example: from 15 m/s down to 3 m/s it is (225 - 9) /
        // 12 = 18 m, so braking starts 19 m before the arrival line.
        float autoNeed = (m_v * m_v - arrive * arrive) / (2f * 6f);
        if (autoBrake && m_s + autoNeed + 1f >= m_length - EndMargin && m_v > arrive)
            m_v = Mathf.Max(arrive, m_v - 6f * dt - Mathf.Max(0f, along) * dt);

        float top = MainConfig.ziplineMaxSpeed.Value;
        m_v = Mathf.Clamp(m_v, -top, top);

        m_s += m_v * dt;

        // Past the start offset, any time held at the post is cleared.
        if (m_s > StartOffset) { m_pinnedAtStart = 0f; return false; }

        // Sliding back into the post faster than 0.3 m/s ends the ride at once, keeping the speed for
        // the push off. A slow drift back is held there instead.
        bool reversing = m_v < -0.3f;
        m_s = StartOffset;
        if (m_v < 0f && !reversing) m_v = 0f;
        // Held at the post: the rider comes off after half a second there without pulling forward.
        bool hangingAtPost = m_v <= 0.05f && m_input.z <= 0.1f && along < 0f;
        m_pinnedAtStart = hangingAtPost ? m_pinnedAtStart + dt : 0f;
        // Returns true when the step ends the ride at the start post. FixedUpdate then ends it as
        // ArrivedBack.
        return reversing || m_pinnedAtStart > 0.5f;
    }

    private bool StillHolding()
    {
        if (m_player == null || m_player.IsDead() || m_player.IsTeleporting()) return false;
        if (m_player.GetDoodadController() != this) return false;
        return m_player.IsAttached() && m_player.m_attachPoint == transform;
    }

    private void Update()
    {
        if (m_ending) return;

        try
        {
        if (!StillHolding()) { End(EndReason.Interrupted); return; }

        // The rope and far-post checks run every half second rather than every frame.
        if (Time.time >= m_nextRopeCheck)
        {
            m_nextRopeCheck = Time.time + 0.5f;
            if (!RopeStillThere()) { End(EndReason.Interrupted); ZiplineMessages.Say(m_player, "$text_zipline_came_down", "$text_zipline_came_down", MessageHud.MessageType.Center); return; }
        }

        if (!m_farEndIgnored && Time.time >= m_nextScan)
        {
            m_nextScan = Time.time + 0.5f;
            // The far post may be unloaded at the start, so it is searched for again until found.
            // Its colliders are then ignored so it cannot block the arrival.
            ZiplineAnchor far = ZiplineAnchor.FindAt(m_farEnd, ZiplineRope.EndTolerance);
            if (far != null)
            {
                IgnoreCollidersOf(far.gameObject);
                m_farEndIgnored = true;
            }
        }

        if (m_audio != null) UpdateSound();
        }
        catch (System.Exception ex)
        {
            // An error here only costs this frame's checks; FixedUpdate still carries and ends the ride.
            ZiplineMessages.LogDebug("Zipline update failed: " + ex.Message);
        }
    }

    /// <summary>True while a zipline rope still joins the two posts.</summary>
    private bool RopeStillThere()
    {
        if (ZiplineRope.Connects(m_path.A, m_path.B)) return true;

        // An area that is not loaded proves nothing: keep going until it comes back. Not found while
        // loaded - a post was removed or rebuilt, and the connection went with it.
        return ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady((m_path.A + m_path.B) * 0.5f);
    }

    private void End(EndReason reason)
    {
        // End can run from FixedUpdate, Update, OnUseStop and its own failure path. This flag
        // makes only the first call count.
        if (m_ending) return;
        m_ending = true;

        try
        {
        Player p = m_player;
        if (p == null) return;

        // On LetGo the game is already ending doodad control through OnUseStop, so it is not
        // stopped a second time here.
        if (reason != EndReason.LetGo && p.GetDoodadController() == this) p.StopDoodadControl();
        if (p.IsAttached() && p.m_attachPoint == transform) p.AttachStop();

        RestoreCollisions();

        Rigidbody body = p.m_body;
        if (body != null && !p.IsDead())
        {
            Vector3 along = new Vector3(m_tangent.x, 0f, m_tangent.z).normalized;
            switch (reason)
            {
                case EndReason.LetGo:
                    // Letting go keeps the full three-dimensional speed along the rope, capped at
                    // 18 m/s, so the player flies on.
                    body.linearVelocity = m_tangent * Mathf.Clamp(m_v, -18f, 18f);
                    break;
                case EndReason.Arrived:
                    // Arriving at either end leaves only a gentle level push off the rope, at most
                    // 3 m/s. Interrupted leaves the velocity unchanged.
                    body.linearVelocity = along * Mathf.Min(Mathf.Abs(m_v), 3f);
                    break;
                case EndReason.ArrivedBack:
                    body.linearVelocity = -along * Mathf.Min(Mathf.Abs(m_v), 3f);
                    break;
            }
        }
        }
        catch (System.Exception ex) { ZiplineMessages.LogWarning("Ending the zipline ride failed: " + ex.Message); }
        finally
        {
        // The finally block always runs: the grab lockout, clearing the visuals and sound, and
        // destroying this object happen even if the code above throws.
        NoGrabUntil = Time.time + 1.5f;
        RideVisuals.MarkRiding(m_player, false, Vector3.zero, 0f, false);
        StopSound();
        if (Current == this) Current = null;
        Object.Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // If End already ran, it has done this cleanup, so only an unexpected destroy repeats it
        // here.
        if (!m_ending)
        {
            // The object went away under us (scene change): still put the player back.
            m_ending = true;
            RestoreCollisions();
            RideVisuals.MarkRiding(m_player, false, Vector3.zero, 0f, false);
        }
        if (Current == this) Current = null;
    }

    // Where to come back to after a logout made during a ride.

    internal static void SaveSafeLogoutPoint(PlayerProfile profile)
    {
        ZiplineRider ride = Current;
        // Does nothing once the ride is ending or when the setting is off, so the normal logout
        // point is kept.
        if (ride == null || ride.m_ending || profile == null || ZNet.instance == null || !MainConfig.ziplineGroundAfterLogout.Value)
            return;
        // The profile belongs to whoever is browsing the character list too: only the live local
        // player's own profile gets a point, never another character's.
        Player rider = ride.m_player;
        if (rider == null || rider != Player.m_localPlayer || rider.IsDead()) return;

        try
        {
            string where;
            Vector3 spot = ride.SafeSpot(out where);
            profile.SetLogoutPoint(spot);
            if (s_logoutLogged < 5)
            {
                s_logoutLogged++;
                ZiplineMessages.LogInfo("Saved while riding a zipline: the next login starts on " + where
                    + " at " + spot.ToString("F1") + " instead of in the air.");
            }
        }
        catch (System.Exception ex)
        {
            ZiplineMessages.LogWarning("Saving a safe spot to come back to after a zipline ride failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The ground by the nearer post, else by the other one, else the ground under the rider.
    /// </summary>
    private Vector3 SafeSpot(out string where)
    {
        Vector3 a = m_fromB ? m_path.B : m_path.A;
        Vector3 b = m_fromB ? m_path.A : m_path.B;

        // Closest post first.
        bool nearStart = m_s <= m_length * 0.5f;

        if (ByPost(nearStart ? a : b, nearStart ? b : a, out Vector3 spot))
        {
            where = nearStart ? "the ground by the post you set off from" : "the ground by the post you were riding to";
            return spot;
        }

        // Then the other post.
        if (ByPost(nearStart ? b : a, nearStart ? a : b, out spot))
        {
            where = nearStart ? "the ground by the post you were riding to" : "the ground by the post you set off from";
            return spot;
        }

        where = "the ground under the rope (neither post is loaded)";
        // Half a metre below the rider, so the ground search starts under the hanging body.
        return GroundUnder(transform.position + Vector3.down * 0.5f);
    }

    /// <summary>
    /// A ground spot a step from a post. Returns false when no zipline anchor is found there (the area
    /// may not be loaded).
    /// </summary>
    private static bool ByPost(Vector3 end, Vector3 other, out Vector3 spot)
    {
        spot = end;
        ZiplineAnchor anchor = ZiplineAnchor.FindAt(end, ZiplineRope.EndTolerance);
        if (anchor == null || ZoneSystem.instance == null) return false;

        // The post's foot, from its colliders when there are any, else the post's own position.
        float top = float.MaxValue;
        foreach (Collider c in anchor.GetComponentsInChildren<Collider>())
            if (c != null && c.enabled && !c.isTrigger) top = Mathf.Min(top, c.bounds.min.y);
        // With no solid collider, the post's position stands in for its foot.
        if (top == float.MaxValue) top = anchor.transform.position.y;

        Vector3 axis = other - end;
        axis.y = 0f;
        axis = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.forward;
        // A horizontal direction at right angles to the rope.
        Vector3 across = new Vector3(axis.z, 0f, -axis.x);

        // Four probes a step from the post: along the rope both ways, then across it.
        bool foundSolid = false;
        float best = float.MinValue;
        foreach (Vector3 dir in new[] { axis, -axis, across, -across })
        {
            // Each probe starts 1.5 m above the foot of the post and 1.2 m out from it.
            Vector3 probe = new Vector3(end.x, top + 1.5f, end.z) + dir * 1.2f;
            if (!ZoneSystem.instance.GetSolidHeight(probe, out float h, 0)) continue;

            // Ground that sits by the post's foot and above the water.
            if (h >= top - 2.5f && h >= ZoneSystem.instance.m_waterLevel)
            {
                spot = new Vector3(probe.x, h, probe.z);
                return true;
            }
            // If no probe passes, the highest solid point found is used.
            if (h > best) { best = h; foundSolid = true; spot = new Vector3(probe.x, h, probe.z); }
        }
        // No solid point at all: a step from the post at the height of its foot.
        if (!foundSolid) spot = new Vector3(end.x, top, end.z) + axis * 1.2f;
        // Once the post is found, this always returns true, even when the spot is only an
        // estimate.
        return true;
    }

    private static Vector3 GroundUnder(Vector3 at)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return at;
        // When no solid height is found, the terrain height is used. Either way the spot is raised
        // to water level if it lies below it.
        at.y = zs.GetSolidHeight(at, out float groundY, 0) ? groundY : zs.GetGroundHeight(at);
        if (at.y < zs.m_waterLevel) at.y = zs.m_waterLevel;
        return at;
    }

    private void IgnoreCollidersOf(GameObject root)
    {
        if (root == null || m_playerCollider == null) return;
        foreach (Collider c in root.GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger) continue;
            Physics.IgnoreCollision(m_playerCollider, c, true);
            // Every collider ignored here is remembered, so RestoreCollisions can undo exactly
            // these pairs.
            m_ignored.Add(c);
        }
    }

    private void RestoreCollisions()
    {
        if (m_playerCollider != null)
            foreach (Collider c in m_ignored)
                if (c != null) Physics.IgnoreCollision(m_playerCollider, c, false);
        m_ignored.Clear();
    }

    private void StartSound()
    {
        try
        {
            if (MainConfig.ziplineSoundVolume.Value <= 0f) return;
            GameObject prefab = ZiplineVisuals.PullSoundPrefab;
            // Only a prefab without a ZNetView is spawned, so the sound stays local to this
            // client.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null) return; // local, unnetworked sound only

            m_soundObject = Object.Instantiate(prefab, transform.position + Vector3.up * MainConfig.ziplineHangHeight.Value,
                Quaternion.identity, transform);
            m_audio = m_soundObject.GetComponentInChildren<AudioSource>();
            if (m_audio == null) return;

            // Looping, and repitched as the ride speeds up.
            m_audio.loop = true;
            m_sfx = m_audio.GetComponent<ZSFX>();
            if (m_sfx != null)
            {
                UpdateSound();
                if (!m_sfx.m_playOnAwake) m_sfx.Play();
            }
            else
            {
                // Without ZSFX, the clip's own pitch and volume are kept as the base that the
                // speed scaling multiplies. A pitch of about zero falls back to 1.
                m_basePitch = m_audio.pitch > 0.01f ? m_audio.pitch : 1f;
                m_baseVolume = m_audio.volume;
                UpdateSound();
                if (!m_audio.isPlaying) m_audio.Play();
            }
        }
        catch (System.Exception ex)
        {
            // A missing sound clip is not worth a ride that never starts.
            ZiplineMessages.LogDebug("Zipline ride sound failed: " + ex.Message);
        }
    }

    private float m_basePitch = 1f;
    private float m_baseVolume = 1f;

    private void UpdateSound()
    {
        // The top speed is taken as at least 1 so the division is safe. For example, at 10 m/s
        // with a top of 20 the ratio is 0.5, giving pitch ×1.05 and volume ×0.75.
        float ratio = Mathf.Clamp01(Mathf.Abs(m_v) / Mathf.Max(1f, MainConfig.ziplineMaxSpeed.Value));
        float pitch = 0.75f + 0.6f * ratio;
        float vol = MainConfig.ziplineSoundVolume.Value * Mathf.Clamp01(0.25f + ratio);

        if (m_sfx != null)
        {
            m_sfx.SetPitchModifier(pitch);
            m_sfx.SetVolumeModifier(vol);
            return;
        }
        m_audio.pitch = m_basePitch * pitch;
        m_audio.volume = m_baseVolume * vol;
    }

    private void StopSound()
    {
        try
        {
            if (m_sfx != null) m_sfx.Stop();
        }
        catch (System.Exception ex)
        {
            ZiplineMessages.LogDebug("Stopping the zipline ride sound failed: " + ex.Message);
        }
        if (m_soundObject != null) Object.Destroy(m_soundObject);
        m_soundObject = null;
        m_audio = null;
        m_sfx = null;
    }

    // IDoodadController
    public void OnUseStop(Player player) { if (!m_ending) End(EndReason.LetGo); }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_input = moveDir;
        m_block = block;
        m_look = lookDir;
    }
    public Component GetControlledComponent() { return this; }
    public Vector3 GetPosition() { return transform.position; }
    /// <summary>
    /// The this != null test uses Unity's check for destroyed objects, so a destroyed rider reports
    /// itself as not valid.
    /// </summary>
    public bool IsValid() { return !m_ending && this != null; }

    private enum EndReason { Arrived, ArrivedBack, LetGo, Interrupted }
}
