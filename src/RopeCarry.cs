/*
 * Lets the local player carry a rope from one zipline post and tie it to another, keeping all of
 * that state in statics shared by the whole client. AltInteract starts a carry through Begin, puts
 * the rope back at its source, or runs CanTieTo and spawns a ZiplineRope before calling Stop.
 * Every frame Update builds a Snapshot with Observe and lets Judge decide; any verdict but Keep
 * stops the carry with a matching message. A kept rope gets a running-out warning and is drawn to
 * the hand. SourceDestroyed and SourceUnloaded are called from outside to tell a destroyed post
 * from an unloaded one.
 */
using System;
using UnityEngine;

namespace CorewoodFortified
{
    public class RopeCarry : MonoBehaviour
    {
        internal static bool Active;
        /// <summary>
        /// From is the post object and may be null while its area is unloaded; FromPoint, set at
        /// Begin, stays the reference for distances, the new rope's end and finding the post again.
        /// </summary>
        internal static ZiplineAnchor From;
        internal static Vector3 FromPoint;

        // Slack allowed on top of the straight-line distance, absorbing
        // movement, cave geometry and the rope's own sag.
        private const float SlackMetres = 1f;

        // How long the use key must be held to let the rope go, so a quick
        // press can still pick something up without dropping the rope.
        private const float LetGoHoldSeconds = 1f;

        // How often the anchor behind a held rope is looked for again once it
        // is out of loaded range.
        private const float SourceCheckInterval = 0.25f;

        // After this many unexpected internal failures in a row, the rope is
        // dropped instead of checked again every frame.
        private const int FailuresBeforeDrop = 30;

        private static RopeTube s_tube;
        /// <summary>
        /// Cache for CanTieTo: the last target, when it was checked, and its result, reused for 0.3
        /// s.
        /// </summary>
        private static ZiplineAnchor s_checkedTarget;
        private static float s_checkedTime;
        private static bool s_checkedOk;
        private static float s_checkedLength;
        private static string s_checkedProblem;
        private static float s_warnTime;
        /// <summary>
        /// Set only through SourceDestroyed; once true, tying fails and Judge drops the rope as
        /// SourceGone.
        /// </summary>
        private static bool s_sourceDestroyed;
        /// <summary>
        /// Consecutive post checks that found the area ready but no post at FromPoint; reset to 0
        /// whenever the post is found or the area is not ready.
        /// </summary>
        private static int s_misses;
        /// <summary>
        /// Network id of the source, kept when the object unloads so SourceRemoved can tell whether
        /// its ZDO still exists.
        /// </summary>
        private static ZDOID s_fromId = ZDOID.None;
        /// <summary>
        /// Reused point buffer for the drawn rope, 20 points from the post to the hand.
        /// </summary>
        private static readonly Vector3[] s_points = new Vector3[20];
        /// <summary>
        /// -1 means the layer mask has not been built yet; CheckClearance fills it on first use.
        /// </summary>
        private static int s_clearanceMask = -1;
        private static float s_nextSourceCheck;
        /// <summary>
        /// False from Begin until the use key is seen up, so the press that picked up the rope
        /// cannot count as a hold to let it go.
        /// </summary>
        private static bool s_useReleased;
        private static float s_holdTime;
        private static int s_failures;
        private static bool s_failureLogged;
        private static bool s_lineFailureLogged;
        /// <summary>
        /// Per-frame flags for Update: whether any check failed this frame and whether the timed
        /// post check ran.
        /// </summary>
        private static bool s_frameFailed;
        private static bool s_postCheckRan;

        private void Awake()
        {
            // The single tube, parented under this object, starts hidden; Stop and an inactive
            // Update hide it again.
            s_tube = new RopeTube("mm_zipline_carried_rope", transform);
            s_tube.Visible = false;
        }

        /// <summary>Whether this post is the one the carried rope is held at.</summary>
        internal static bool IsSource(ZiplineAnchor anchor)
        {
            if (!Active || anchor == null)
            {
                return false;
            }
            if (From != null && anchor == From)
            {
                return true;
            }
            // The position check lets a reloaded object of the same post, at FromPoint within
            // EndTolerance, count as the source.
            return (anchor.RopePoint - FromPoint).sqrMagnitude <= ZiplineRope.EndTolerance * ZiplineRope.EndTolerance;
        }

        /// <summary>Use is pressed on a looped post: start a carried rope, or
        /// tie the carried rope here.</summary>
        internal static bool AltInteract(ZiplineAnchor anchor, Player player)
        {
            if (!Active)
            {
                // Starting a carry is refused while riding a zipline, while attached to something,
                // without access to the post's area, or when the post already holds the configured
                // maximum of ropes.
                if (ZiplineRider.Current != null)
                {
                    return false;
                }
                if (player.IsAttached())
                {
                    ZiplineMessages.Say(player, "$text_zipline_get_up", "$text_zipline_get_up_short");
                    return false;
                }
                if (!PrivateArea.CheckAccess(anchor.transform.position))
                {
                    return false;
                }
                int max = MainConfig.ziplineMaxRopesPerPost.Value;
                if (anchor.RopeCount() >= max)
                {
                    ZiplineMessages.Say(player,
                        max == 1
                            ? LocalisedText.Get("text_zipline_post_holds_one")
                            : LocalisedText.Get("text_zipline_post_holds_many", max.ToString()),
                        "$text_zipline_post_full");
                    return false;
                }
                Begin(anchor);
                string maxLength = MainConfig.ziplineMaxRopeLength.Value.ToString("0");
                ZiplineMessages.Say(player,
                    LocalisedText.Get("text_zipline_rope_in_hand", maxLength),
                    LocalisedText.Get("text_zipline_rope_in_hand_short", maxLength));
                return true;
            }

            // Using the source post again cancels the carry without spawning anything.
            if (IsSource(anchor))
            {
                Stop();
                ZiplineMessages.Say(player, "$text_zipline_put_rope_back", "$text_zipline_put_rope_back_short");
                return true;
            }

            // Fresh answer for this moment, in case the hover preview asked a
            // moment ago.
            s_checkedTarget = null;
            float length;
            string problem;
            if (!CanTieTo(anchor, out length, out problem))
            {
                ZiplineMessages.Say(player, problem, problem);
                return false;
            }
            // Access at the target is checked only after the rope itself passed every rule.
            if (!PrivateArea.CheckAccess(anchor.transform.position))
            {
                return false;
            }
            if (ZiplineRope.Spawn(FromPoint, anchor.RopePoint) == null)
            {
                ZiplineMessages.Say(player, "$text_zipline_not_tied", "$text_zipline_not_tied_short");
                return false;
            }
            // Stop runs only after the spawn succeeded, so a failed spawn leaves the rope in hand
            // for another try.
            Stop();
            string made = length.ToString("0");
            ZiplineMessages.Say(player,
                LocalisedText.Get("text_zipline_ready", made),
                LocalisedText.Get("text_zipline_ready_short", made));
            return true;
        }

        private static void Begin(ZiplineAnchor anchor)
        {
            // Resets all carry state, including the hold and warning timers that Stop leaves
            // alone; s_useReleased starts false.
            Active = true;
            From = anchor;
            FromPoint = anchor.RopePoint;
            s_fromId = anchor.ZdoId;
            s_misses = 0;
            s_checkedTarget = null;
            s_sourceDestroyed = false;
            s_nextSourceCheck = 0f;
            s_useReleased = false;
            s_holdTime = 0f;
            s_failures = 0;
            s_warnTime = 0f;
        }

        internal static void Stop()
        {
            // Clears the source identity and the check cache but leaves FromPoint as it was; Begin
            // overwrites it.
            Active = false;
            From = null;
            s_fromId = ZDOID.None;
            s_misses = 0;
            s_checkedTarget = null;
            s_sourceDestroyed = false;
            s_holdTime = 0f;
            s_failures = 0;
            if (s_tube != null)
            {
                s_tube.Visible = false;
            }
        }

        internal static void SourceDestroyed(ZiplineAnchor anchor)
        {
            // Only the current source is affected; clearing From keeps later checks from reading
            // the destroyed object.
            if (IsSource(anchor))
            {
                s_sourceDestroyed = true;
                From = null;
            }
        }

        /// <summary>The post left loaded range. Forget the post object,
        /// but do not call it destroyed.</summary>
        internal static void SourceUnloaded(ZiplineAnchor anchor)
        {
            // Only that exact object is forgotten, and setting the next check time to 0 makes the
            // next Observe look for the post again at once.
            if (Active && From == anchor)
            {
                From = null;
            }
            s_nextSourceCheck = 0f;
        }

        // Whether the stored ZDO is gone, separating destroyed from unloaded.
        private static bool SourceRemoved()
        {
            // Needs a stored id and a ZDO manager; without either it reports false.
            return !s_fromId.IsNone()
                && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(s_fromId) == null;
        }

        /// <summary>Quick answer for the hover prompt, reusing the check
        /// done for the same target a moment ago.</summary>
        internal static bool CanTieTo(ZiplineAnchor target, out float length, out string problem)
        {
            // The cache is keyed by the target object alone and lasts 0.3 s, so a hover prompt
            // asking every frame runs the full check about three times a second.
            if (s_checkedTarget == target && Time.time - s_checkedTime < 0.3f)
            {
                length = s_checkedLength;
                problem = s_checkedProblem;
                return s_checkedOk;
            }
            bool ok = Check(target, out length, out problem);
            s_checkedTarget = target;
            s_checkedTime = Time.time;
            s_checkedOk = ok;
            s_checkedLength = length;
            s_checkedProblem = problem;
            return ok;
        }

        private static bool Check(ZiplineAnchor target, out float length, out string problem)
        {
            // Rules run in a fixed order and only the first failing one is reported: source gone,
            // under 4 m, over the configured length, too steep, either post full, already
            // connected, then clearance.
            problem = null;
            Vector3 from = FromPoint;
            Vector3 to = target.RopePoint;
            // Length is the straight distance between rope points, not the length of the sagging
            // curve.
            length = Vector3.Distance(from, to);

            // Once a held source is gone, a remembered post id is not enough
            // for the same place to get a fresh chance. Require either the old
            // post object itself, or a second miss after its area loads again.
            if (s_sourceDestroyed || SourceRemoved()
                || (From == null && s_misses >= 2))
            {
                problem = LocalisedText.Get("text_zipline_source_gone");
                return false;
            }
            if (length < 4f)
            {
                problem = LocalisedText.Get("text_zipline_too_close");
                return false;
            }
            float max = MainConfig.ziplineMaxRopeLength.Value;
            if (length > max)
            {
                problem = LocalisedText.Get("text_zipline_too_far", length.ToString("0"), max.ToString("0"));
                return false;
            }

            // Slope is the angle from horizontal of the straight line. Example: 20 m with a 6 m
            // rise gives asin(0.3), about 17 degrees; Clamp01 keeps rounding from pushing the
            // ratio above 1.
            float slope = Mathf.Asin(Mathf.Clamp01(Mathf.Abs(to.y - from.y) / length))
                        * Mathf.Rad2Deg;
            if (slope > MainConfig.ziplineMaxSlope.Value)
            {
                problem = LocalisedText.Get("text_zipline_too_steep", slope.ToString("0"), MainConfig.ziplineMaxSlope.Value.ToString("0"));
                return false;
            }

            int slots = MainConfig.ziplineMaxRopesPerPost.Value;
            if (target.RopeCount() >= slots)
            {
                problem = LocalisedText.Get("text_zipline_no_slots");
                return false;
            }
            // The source's slots are checked only while its object is loaded.
            if (From != null && From.RopeCount() >= slots)
            {
                problem = LocalisedText.Get("text_zipline_source_no_slots");
                return false;
            }
            if (ZiplineRope.Connects(from, to))
            {
                problem = LocalisedText.Get("text_zipline_connected");
                return false;
            }

            if (MainConfig.ziplineRequireClearance.Value
                && !CheckClearance(new RopePath(from, to, MainConfig.ziplineRopeSag.Value), out problem))
            {
                return false;
            }
            return true;
        }

        /// <summary>Samples the line with a player-sized space and returns
        /// a reason when something is in the way.</summary>
        internal static bool CheckClearance(RopePath path, out string problem)
        {
            problem = null;
            // The body hangs at whichever hang height is larger, the configured one or the rider's
            // clearance value.
            float hang = Mathf.Max(MainConfig.ziplineHangHeight.Value, ZiplineRider.ClearanceHang);
            float length = path.Length;
            // Clear zone near each post: 20% of the length, at most 3 m. A 10 m rope is checked
            // only from 2 m to 8 m along it.
            float clear = Mathf.Min(3f, length * 0.2f);
            // About one sample every 1.5 m and at least 4; a 10 m rope gets 7 steps, so 8 points.
            int samples = Mathf.Max(4, Mathf.CeilToInt(length / 1.5f));
            // Without a ZoneSystem a water level of 30 is assumed.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            if (s_clearanceMask == -1)
            {
                s_clearanceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            Vector3 prev = Vector3.zero;
            bool havePrev = false;
            for (int i = 0; i <= samples; i++)
            {
                float s = length * i / samples;
                Vector3 hangPoint = path.PointAt(s) + Vector3.down * hang;
                // The swept sphere follows a point 1 m above the hanging point.
                Vector3 body = hangPoint + Vector3.up;

                // Only the stretch away from the two posts is checked.
                if (s >= clear && s <= length - clear)
                {
                    // Ground and water must stay at least 0.3 m below the hanging point.
                    if (Heightmap.GetHeight(hangPoint, out float ground) && hangPoint.y < ground + 0.3f)
                    {
                        problem = LocalisedText.Get("text_zipline_hits_ground", s.ToString("0"));
                        return false;
                    }
                    if (hangPoint.y < water + 0.3f)
                    {
                        problem = LocalisedText.Get("text_zipline_hits_water", s.ToString("0"));
                        return false;
                    }
                    if (havePrev)
                    {
                        // Each step sweeps a 0.35 m sphere from the previous sample's body point
                        // to this one; posts and characters hit on the way are ignored.
                        Vector3 step = body - prev;
                        float stepLen = step.magnitude;
                        if (stepLen > 0.01f
                            && Physics.SphereCast(prev, 0.35f, step / stepLen,
                                    out RaycastHit hit, stepLen, s_clearanceMask, QueryTriggerInteraction.Ignore)
                            && hit.collider != null
                            && hit.collider.GetComponentInParent<ZiplineAnchor>() == null
                            && hit.collider.GetComponentInParent<Character>() == null)
                        {
                            problem = LocalisedText.Get("text_zipline_blocked", Describe(hit.collider), s.ToString("0"));
                            return false;
                        }
                    }
                }
                // prev is updated on unchecked samples too, so the first checked step starts its
                // sweep from the last sample inside the clear zone.
                prev = body;
                havePrev = true;
            }
            return true;
        }

        private static string Describe(Collider collider)
        {
            Transform root = collider.transform.root;
            string name = root != null ? root.name : collider.name;
            // Cuts the name at "(Clone)" when it appears after the first character; a name that
            // starts with it is kept whole.
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone > 0)
            {
                name = name.Substring(0, clone);
            }
            // Building pieces and terrain get a descriptive phrase; anything else is named by its
            // root object.
            if (collider.GetComponentInParent<Piece>() != null)
            {
                return LocalisedText.Get("text_zipline_building_piece", name.Trim());
            }
            if (collider.gameObject.layer == LayerMask.NameToLayer("terrain"))
            {
                return LocalisedText.Get("text_zipline_the_ground");
            }
            return name.Trim();
        }

        // Once each frame for the carried rope: drop it when the situation
        // went wrong, warn when running out, and follow the player's hand.
        // A carried rope is thrown only when the source or the player changed,
        // not because Valheim briefly reports one scene transition as unloaded.
        internal enum Verdict
        {
            Keep,
            NoPlayer,
            Dead,
            Teleported,
            SourceGone,
            TooFar,
            Attached,
            LetGo,
            SourceMoved,
        }

        /// <summary>
        /// Filled by Observe once per frame. Source fields mean something only when SourceChecked
        /// is true, since the post check runs at most every 0.25 s.
        /// </summary>
        private struct Snapshot
        {
            public bool HasPlayer;
            public bool Dead;
            public bool Teleporting;
            public bool Attached;
            public float Distance;
            public float MaxLength;
            public bool SourceDestroyed;
            public bool SourceChecked;
            public bool SourceRemoved;
            public bool SourceLoaded;
            public bool SourceMoved;
            public bool AreaReady;
            public int MissesInARow;
            public bool LetGo;
        }

        // Pure decision: the order matters, because a portal or
        // a fall while the rope is held is not an attach at a post.
        private static Verdict Judge(Snapshot s)
        {
            // Example: a player who walked past the length limit and then sat down is dropped as
            // TooFar, not with the let-go message.
            if (!s.HasPlayer)
            {
                return Verdict.NoPlayer;
            }
            if (s.Dead)
            {
                return Verdict.Dead;
            }
            if (s.Teleporting)
            {
                return Verdict.Teleported;
            }
            if (s.SourceDestroyed || s.SourceRemoved)
            {
                return Verdict.SourceGone;
            }
            if (s.Distance > s.MaxLength + SlackMetres)
            {
                return Verdict.TooFar;
            }
            if (s.Attached)
            {
                return Verdict.Attached;
            }
            if (s.LetGo)
            {
                return Verdict.LetGo;
            }
            // Between post checks the source rules are skipped and the rope is kept. An unloaded
            // post counts as gone only once its area is ready and two checks in a row missed it.
            if (s.SourceChecked)
            {
                if (s.SourceLoaded && s.SourceMoved)
                {
                    return Verdict.SourceMoved;
                }
                if (!s.SourceLoaded && s.AreaReady && s.MissesInARow >= 2)
                {
                    return Verdict.SourceGone;
                }
            }
            return Verdict.Keep;
        }

        private static string BriefDropMessage(Verdict verdict, float maxLength)
        {
            // Brief messages exist only for teleporting, a gone or moved post and running out;
            // other verdicts give null.
            switch (verdict)
            {
                case Verdict.Teleported: return "$text_zipline_portal_short";
                case Verdict.SourceGone: return "$text_zipline_post_gone_short";
                case Verdict.TooFar: return LocalisedText.Get("text_zipline_ran_out_short", maxLength.ToString("0"));
                case Verdict.SourceMoved: return "$text_zipline_post_moved_short";
                default: return null;
            }
        }

        private static string DropMessage(Verdict verdict, float maxLength)
        {
            switch (verdict)
            {
                case Verdict.Teleported: return "$text_zipline_portal";
                case Verdict.SourceGone: return "$text_zipline_post_gone";
                case Verdict.TooFar: return LocalisedText.Get("text_zipline_ran_out", maxLength.ToString("0"));
                // Attaching to something and holding use both count as letting the rope go and
                // share one message.
                case Verdict.Attached:
                case Verdict.LetGo: return "$text_zipline_let_go";
                case Verdict.SourceMoved: return "$text_zipline_post_moved";
                default: return null;
            }
        }

        private static Snapshot Observe(Player player)
        {
            // Without a player only HasPlayer is set and every other field keeps its default.
            Snapshot s = new Snapshot { HasPlayer = player != null };
            if (!s.HasPlayer)
            {
                return s;
            }
            s.MaxLength = MainConfig.ziplineMaxRopeLength.Value;
            s.Distance = Vector3.Distance(player.transform.position, FromPoint);
            s.SourceDestroyed = s_sourceDestroyed;
            try
            {
                s.Dead = player.IsDead();
                s.Teleporting = player.IsTeleporting();
                s.Attached = player.IsAttached() || ZiplineRider.Current != null;
                s.LetGo = HeldUseToLetGo(player);
            }
            catch (Exception ex)
            {
                Failed("player check", ex);
            }

            // The post check runs at most every 0.25 s; SourceUnloaded sets the next time to 0 to
            // force it.
            if (Time.time >= s_nextSourceCheck)
            {
                s_nextSourceCheck = Time.time + SourceCheckInterval;
                s_postCheckRan = true;
                try
                {
                    // A stale or invalid post object is dropped and the post is looked up again at
                    // FromPoint, which may find a reloaded copy.
                    if (From != null && !From.IsValid)
                    {
                        From = null;
                    }
                    if (From == null)
                    {
                        From = ZiplineAnchor.FindAt(FromPoint, ZiplineRope.EndTolerance);
                    }
                    s.SourceLoaded = From != null;
                    s.SourceRemoved = SourceRemoved();
                    if (s.SourceLoaded)
                    {
                        s.SourceMoved = (From.RopePoint - FromPoint).sqrMagnitude > ZiplineRope.EndTolerance * ZiplineRope.EndTolerance;
                        s_misses = 0;
                    }
                    else
                    {
                        s.AreaReady = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(FromPoint);
                        // Misses count only while the area is ready; an area still loading resets
                        // the count to 0.
                        s_misses = s.AreaReady ? s_misses + 1 : 0;
                    }
                    s.MissesInARow = s_misses;
                    s.SourceChecked = true;
                }
                catch (Exception ex)
                {
                    Failed("post check", ex);
                }
            }
            return s;
        }

        /// <summary>Holding the use key for a moment lets the rope go.
        /// Releasing it, or looking at something usable, resets the hold,
        /// so picking something up still works.</summary>
        private static bool HeldUseToLetGo(Player player)
        {
            bool useHeld = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            if (!useHeld)
            {
                s_useReleased = true;
                s_holdTime = 0f;
                return false;
            }
            // The hold counts only after a release since Begin, and while the player takes input,
            // is not placing, has no radial or piece menu open and is not looking at something
            // usable; any of these resets it.
            if (!s_useReleased || !player.TakeInput() || player.InPlaceMode()
                || Hud.InRadial() || Hud.IsPieceSelectionVisible()
                || LookingAtSomethingUsable(player))
            {
                s_holdTime = 0f;
                return false;
            }
            // Example: holding for 1 s of accumulated frame time returns true; letting go at 0.8 s
            // starts the count over.
            s_holdTime += Time.deltaTime;
            return s_holdTime >= LetGoHoldSeconds;
        }

        private static bool LookingAtSomethingUsable(Player player)
        {
            GameObject hover = player.GetHoverObject();
            if (hover == null)
            {
                return false;
            }
            // An Interactable or Hoverable on the hovered object or a parent counts as usable.
            return hover.GetComponentInParent<Interactable>() != null
                || hover.GetComponentInParent<Hoverable>() != null;
        }

        // Things that never happen must not make the rope ungrabbable forever.
        private static void Failed(string what, Exception ex)
        {
            // Only the first failure is logged; s_failureLogged is not cleared by Begin or Stop.
            s_frameFailed = true;
            if (!s_failureLogged)
            {
                s_failureLogged = true;
                ZiplineMessages.LogWarning("Carried rope " + what + " failed (reported once): " + ex);
            }
        }

        private void Update()
        {
            // Keeps the tube hidden while no rope is carried.
            if (!Active)
            {
                if (s_tube != null && s_tube.Visible)
                {
                    s_tube.Visible = false;
                }
                return;
            }
            // Turning ziplines off in the config drops a carried rope on the next frame.
            if (!MainConfig.enableZiplines.Value)
            {
                Stop();
                ZiplineMessages.Say(Player.m_localPlayer, "$text_zipline_turned_off", "$text_zipline_turned_off_short");
                return;
            }

            Player player = null;
            // Flags reset each frame so the failure count below sees only this frame.
            s_frameFailed = false;
            s_postCheckRan = false;
            try
            {
                player = Player.m_localPlayer;
                Snapshot snapshot = Observe(player);
                Verdict verdict = Judge(snapshot);
                if (verdict != Verdict.Keep)
                {
                    float maxLength = MainConfig.ziplineMaxRopeLength.Value;
                    Stop();
                    ZiplineMessages.Say(player, DropMessage(verdict, maxLength), BriefDropMessage(verdict, maxLength));
                    return;
                }
            }
            catch (Exception ex)
            {
                Failed("update", ex);
            }

            // A component or Unity change must not make this run as a
            // silent half-check every frame.
            if (s_frameFailed)
            {
                // Counts frames with a failure; after 30 such frames the rope is dropped.
                if (++s_failures >= FailuresBeforeDrop)
                {
                    ZiplineMessages.LogWarning("The carried rope's checks kept failing, so the rope was dropped.");
                    Stop();
                    ZiplineMessages.Say(player, "$text_zipline_went_wrong", "$text_zipline_went_wrong_short");
                    return;
                }
            }
            else if (s_postCheckRan)
            {
                // The count resets only on a frame where the post check ran without failure;
                // frames between checks leave it unchanged.
                s_failures = 0;
            }

            if (player == null)
            {
                return;
            }
            try
            {
                float distance = Vector3.Distance(player.transform.position, FromPoint);
                float max = MainConfig.ziplineMaxRopeLength.Value;
                // The warning starts within 10 m of the limit and repeats every 3 s at message
                // level All, otherwise once per carry since Begin resets s_warnTime. Example: a 60
                // m limit at 52 m away shows 8.
                if (distance > max - 10f && Time.time >= s_warnTime)
                {
                    s_warnTime = MainConfig.ziplineMessages.Value == ZiplineMessages.Level.All
                        ? Time.time + 3f : float.MaxValue;
                    string warning = LocalisedText.Get("text_zipline_almost_out", Mathf.Max(0f, max - distance).ToString("0"));
                    ZiplineMessages.Say(player, warning, warning, MessageHud.MessageType.TopLeft);
                }

                DrawCarriedRope(player, distance);
            }
            catch (Exception ex)
            {
                // Drawing failures are logged once and never drop the rope.
                if (!s_lineFailureLogged)
                {
                    s_lineFailureLogged = true;
                    ZiplineMessages.LogWarning("Drawing the carried rope failed (reported once): " + ex);
                }
            }
        }

        /// <summary>Draws the carried rope from the post to the player's hand,
        /// sagging more the farther the player is.</summary>
        private static void DrawCarriedRope(Player player, float distance)
        {
            if (s_tube == null)
            {
                return;
            }
            // Default hand position, 1.2 m up and 0.25 m forward, used when no right-hand
            // transform is available.
            Vector3 hand = player.transform.position + Vector3.up * 1.2f
                         + player.transform.forward * 0.25f;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis != null && vis.m_rightHand != null)
            {
                hand = vis.m_rightHand.position;
            }

            // Sag grows by 0.08 per metre, clamped between 0.2 and 4 m: at 20 m it is 1.6 m. The
            // term 4·sag·t·(1−t) reaches that full depth at the middle, t = 0.5.
            float sag = Mathf.Clamp(distance * 0.08f, 0.2f, 4f);
            int last = s_points.Length - 1;
            for (int i = 0; i <= last; i++)
            {
                float t = (float)i / last;
                s_points[i] = Vector3.Lerp(FromPoint, hand, t) + Vector3.down * (4f * sag * t * (1f - t));
            }
            s_tube.Build(s_points, MainConfig.ziplineRopeWidth.Value);
        }
    }
}
