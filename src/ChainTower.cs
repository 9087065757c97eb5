using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CorewoodFortified
{
    /// <summary>
    /// One end of a winch chain. Every end is this same component: whichever one still
    /// remembers a partner drives the pair, so there is no master/slave type to keep
    /// apart, and a tower does not have to remember being one or the other to work.
    /// </summary>
    internal sealed class ChainTower : MonoBehaviour, Hoverable, Interactable, IPlaced
    {
        private ZNetView m_nview;
        private WearNTear m_wear;
        private Transform m_drum;
        private Quaternion m_drumRest;
        private Vector3 m_drumAxis;
        /// <summary>This chain's net while the pair is linked and both ends are loaded.</summary>
        private ChainNet m_net;
        private float m_checkTimer;
        /// <summary>
        /// How long the partner's place has been loaded without the partner in it.
        /// </summary>
        private float m_partnerMissingFor;

        // While a tower is being placed, shown between its ports.
        /// <summary>The line of the span being shaped, sagging between the two ports.</summary>
        private LineRenderer m_preview;
        /// <summary>Shown near the crosshair while the preview is.</summary>
        private static TextMeshProUGUI s_cursorLabel;

        // While one end is the ghost carried at the cursor.
        /// <summary>
        /// Shows which way the ghost is facing, drawn only on the ghost.
        /// </summary>
        private GameObject m_arrow;
        private static Mesh s_arrowMesh;
        /// <summary>Whether the drum is turning.</summary>
        private bool m_turning;
        /// <summary>
        /// The looping sound for as long as the drum is turning.
        /// </summary>
        private GameObject m_turningLoop;
        /// <summary>
        /// The last tower looked for running the winch, and the last height seen there. A
        /// turn is local, computed from what each client is shown rather than from the
        /// ZDO, so it cannot wait for a sync.
        /// </summary>
        private ChainTower m_lastHolder;
        private float m_lastHeight = -1f;
        private float m_lastTurned = -10f;
        private float m_lastStarted = -10f;
        private int m_ghostFrame = -1;

        /// <summary>
        /// Whether the candidate looked at during placement would link.
        /// </summary>
        public static bool PreviewLinks;

        /// <summary>
        /// The text describing the span being previewed, or why it would not link.
        /// </summary>
        public static string PreviewText = "";
        private static readonly MethodInfo s_getData =
            typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// How long a clip stays quiet before its first loud sample, cached per clip.
        /// </summary>
        internal static float QuietStart(AudioClip clip)
        {
            if (s_quietStarts.TryGetValue(clip, out float known))
                return known;
            float start = 0f;
            try
            {
                // Only clips decompressed on load have their sample data at hand; any other clip
                // starts at 0 and that 0 is cached too.
                if (clip.loadType == AudioClipLoadType.DecompressOnLoad && clip.samples > 0)
                {
                    float[] samples = new float[clip.samples * clip.channels];
                    if (s_getData != null && (bool)s_getData.Invoke(clip, new object[] { samples, 0 }))
                    {
                        float peak = 0f;
                        foreach (float v in samples) peak = Mathf.Max(peak, Mathf.Abs(v));
                        // Only samples at or above a tenth of the clip's peak count as loud, so
                        // faint noise before the attack is skipped; an all-silent clip gives -1
                        // and keeps a start of 0.
                        int first = peak > 0f
                            ? Array.FindIndex(samples, v => Mathf.Abs(v) >= peak * 0.1f)
                            : -1;
                        // Sample index to seconds: interleaved samples are divided by frequency
                        // times channels, so index 4410 in a 44100 Hz stereo clip is 0.05 s.
                        // Capped at a third of the clip so a quiet clip still plays most of
                        // itself.
                        if (first > 0)
                            start = Mathf.Min(
                                (float)first / (clip.frequency * clip.channels),
                                clip.length / 3f);
                    }
                }
            }
            catch (Exception e) { Logger.LogDebug($"{clip.name}: samples not read ({e.Message})"); }
            // Cached even when reading failed, so a clip is read and logged at most once.
            s_quietStarts[clip] = start;
            Logger.LogInfo($"sound {clip.name}: {clip.length:F1} s, quiet for its first {start:F2} s");
            return start;
        }

        /// <summary>
        /// ZDO state rather than RPCs, so a client that was not there when the
        /// winch was run - or not there when the tower was placed - picks it up from what
        /// the objects carry instead of missing it.
        /// </summary>
        public static readonly int IdKey      = StringExtensionMethods.GetStableHashCode("CWChain_id");
        public static readonly int PartnerKey = StringExtensionMethods.GetStableHashCode("CWChain_partner");
        public static readonly int PartnerPosKey = StringExtensionMethods.GetStableHashCode("CWChain_partnerPos");
        public static readonly int TargetKey  = StringExtensionMethods.GetStableHashCode("CWChain_target");
        public static readonly int FromKey    = StringExtensionMethods.GetStableHashCode("CWChain_from");
        public static readonly int SinceKey   = StringExtensionMethods.GetStableHashCode("CWChain_since");
        /// <summary>
        /// How long a whole run takes, written with the order rather than worked out by each
        /// client that reads it, so every client runs the chain for the same time.
        /// </summary>
        public static readonly int SecondsKey = StringExtensionMethods.GetStableHashCode("CWChain_seconds");
        /// <summary>
        /// The length of chain between the two, written by the owner when it changes.
        /// </summary>
        public static readonly int TravelKey  = StringExtensionMethods.GetStableHashCode("CWChain_travel");

        /// <summary>
        /// Every tower loaded, maintained in Awake/OnDestroy.
        /// </summary>
        public static readonly List<ChainTower> All =
            new List<ChainTower>();

        #region Properties

        private static readonly Dictionary<AudioClip, float> s_quietStarts =
            new Dictionary<AudioClip, float>();

        private const string WinchRpc  = "CWChain_Winch";
        private const string UnlinkRpc = "CWChain_Unlink";

        public const int Toggle = 0;
        public const int Raise  = 1;
        public const int Lower  = 2;

        /// <summary>
        /// One winch drum.
        /// </summary>
        private const float DrumCircumference = 0.72f * Mathf.PI;
        private const float UsualTravel = 7f;
        /// <summary>
        /// The shortest a run is left to take.
        /// </summary>
        private const float ShortestRun = 2f;

        public ZNetView NView => m_nview;
        public WearNTear Wear  => m_wear;
        public ChainNet  Net   => m_net;

        public bool Valid
        {
            get { return m_nview != null && m_nview.IsValid(); }
        }

        public long Id
        {
            get { return Valid ? m_nview.GetZDO().GetLong(IdKey, 0L) : 0L; }
        }
        public long PartnerId
        {
            get { return Valid ? m_nview.GetZDO().GetLong(PartnerKey, 0L) : 0L; }
        }
        /// <summary>
        /// Resolved in Awake.
        /// </summary>
        private Vector3 m_port;

        /// <summary>Where the chain enters the tower, in world space.</summary>
        public Vector3 Port { get { return transform.TransformPoint(m_port); } }
        /// <summary>
        /// The longest span to the other end for this tower's prefab.
        /// </summary>
        public float MaxSpan { get { return ChainSettings.MaxSpan(m_prefab); } }
        public float Target { get { return Valid ? m_nview.GetZDO().GetFloat(TargetKey, 0f) : 0f; } }
        /// <summary>
        /// How much chain there is from this tower to the other, or the usual travel
        /// while that is not known.
        /// </summary>
        public float Travel
        {
            get { float travel; return KnownTravel(out travel) ? travel : UsualTravel; }
        }

        /// <summary>The hash of the prefab name, which the span limits are looked up by.</summary>
        private int m_prefab;
        private string Name
        {
            get
            {
                var p = GetComponent<Piece>();
                return (p != null && !string.IsNullOrEmpty(p.m_name))
                    ? p.m_name : LocalisedText.Get("text_chain_tower");
            }
        }
        #endregion

        #region Lifecycle

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_wear  = GetComponent<WearNTear>();
            m_prefab = StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(gameObject));

            m_drum = transform.Find("New/drum");
            if (m_drum != null)
            {
                m_drumRest = m_drum.localRotation;
                // World axis to the drum's own space, so the turn follows the tower's
                // rotation rather than being stored as euler angles.
                m_drumAxis = m_drum.parent.InverseTransformDirection(transform.right).normalized;
            }
            else if (!Player.IsPlacementGhost(gameObject))
            {
                Logger.LogWarning($"[{nameof(CorewoodFortified)}] {Utils.GetPrefabName(gameObject)} has " +
                                  "no New/drum child, its winch drum will not turn.");
            }

            var attach = transform.Find("chain_attach");
            // Used when the prefab has no chain_attach child.
            m_port = attach != null
                ? attach.localPosition
                : new Vector3(0f, 2.15f, 1.28f);

            // A placement ghost has no ZDO; it stays out of All and registers nothing, so it can
            // never be found as a partner.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            All.Add(this);

            // Unregistered first so that registering again on the same view does not fail on a
            // name already taken.
            m_nview.Unregister(WinchRpc);
            m_nview.Unregister(UnlinkRpc);
            m_nview.Register<int>(WinchRpc,  RPC_Winch);
            m_nview.Register<long>(UnlinkRpc, RPC_Unlink);

            if (m_wear != null)
            {
                m_wear.m_onDestroyed += OnDestroyedByDamage;
            }

            // Only the owner writes the id; other clients read it once the ZDO syncs.
            if (m_nview.IsOwner() && Id == 0)
            {
                m_nview.GetZDO().Set(IdKey, NewId());
            }

            // A random first delay spreads the half-second link checks of many towers loaded at
            // once over different frames.
            m_checkTimer = UnityEngine.Random.Range(0f, 0.3f);
        }

        /// <summary>
        /// A placement ghost going away takes its span preview and label with it.
        /// </summary>
        private void OnDisable()
        {
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                PreviewText = "";
                HideCursorLabel();
                if (m_preview != null) m_preview.gameObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);

            DestroyNet();

            if (m_wear != null)
            {
                m_wear.m_onDestroyed -= OnDestroyedByDamage;
            }

            if (m_nview != null && m_nview.GetZDO() != null)
            {
                m_nview.Unregister(WinchRpc);
                m_nview.Unregister(UnlinkRpc);
            }

            if (m_preview != null)
            {
                UnityEngine.Object.Destroy(m_preview.gameObject);
                HideCursorLabel();
            }
        }

        #endregion

        #region Identity

        /// <summary>
        /// A random non-zero id.
        /// </summary>
        private static long NewId()
        {
            long id = 0;
            // Zero means "no id" and "no partner" everywhere, so it is never handed out.
            while (id == 0)
            {
                // Two random 32-bit halves make a 64-bit id; the low half goes through uint so its
                // sign bits do not spread over the high half.
                id = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32)
                   ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            }
            return id;
        }
        #endregion

        #region Linking

        public void OnPlaced()
        {
            if (!Valid)
            {
                return;
            }

            // OnPlaced can run before Awake's owner check has written an id, so the id is made
            // here too.
            if (Id == 0)
            {
                m_nview.GetZDO().Set(IdKey, NewId());
            }

            float span;
            string why;
            ChainTower partner = FindPartner(Port, transform.forward, this, MaxSpan, out span, out why);

            var player = Player.m_localPlayer;
            if (partner == null)
            {
                if (why.Length > 0 && player != null)
                {
                    player.Message(MessageHud.MessageType.Center, why);
                }
                Logger.LogInfo($"tower {Id:X} placed at {transform.position}, not linked: " +
                               $"{(why.Length > 0 ? why : "no free tower near")}");
                return;
            }

            var zdo = m_nview.GetZDO();
            // Only the new tower records the partner; the older one learns of the link through
            // Master(), which scans for a tower naming it.
            zdo.Set(PartnerKey, partner.Id);
            // Kept so that, while the partner is unloaded, CheckLink can tell whether its place is
            // loaded without it.
            zdo.Set(PartnerPosKey, partner.transform.position);
            zdo.Set(TargetKey, 0f);
            zdo.Set(FromKey, 0f);
            // Starts lowered and at rest: target and from both 0.
            zdo.Set(SinceKey, ZNet.instance.GetTime().Ticks);

            Logger.LogInfo($"tower {Id:X} placed at {transform.position}, " +
                           $"linked to {partner.Id:X} at {partner.transform.position}: span {span:F1} m");
            m_checkTimer = 0f;
        }

        /// <summary>
        /// The nearest free tower close enough to the port and facing it. `why` is what
        /// rejected the nearest one rather than left blank.
        /// </summary>
        public static ChainTower FindPartner(
            Vector3 port, Vector3 forward, ChainTower self,
            float maxSpan, out float span, out string why)
        {
            return FindPartner(port, forward, self, maxSpan, out span, out why, out _);
        }

        public static ChainTower FindPartner(
            Vector3 port, Vector3 forward, ChainTower self,
            float maxSpan, out float span, out string why, out ChainTower rejected)
        {
            ChainTower best = null;
            rejected = null;
            span = 0f;
            float facing = ChainSettings.FacingTolerance;
            float min = ChainSettings.MinSpan;
            why = "";
            float nearest = float.MaxValue;

            foreach (var other in All)
            {
                // A tower already in a pair from either end is skipped, so each tower belongs to
                // at most one chain.
                if (other == self || !other.Valid || other.IsLinked())
                {
                    continue;
                }

                var d = other.Port - port;
                var flat = new Vector3(d.x, 0f, d.z);
                float dist = flat.magnitude;
                // Either tower may be the limit, so that a wider one still links to a
                // narrower.
                float reach = Mathf.Min(maxSpan, other.MaxSpan);
                // Towers beyond one and a half times the reach are ignored outright rather than
                // reported as too far; under 0.5 m is taken as the same spot.
                if (dist > reach * 1.5f || dist < 0.5f)
                {
                    continue;
                }

                var otherForward = other.transform.forward;
                string reason = null;
                if (dist > reach)
                {
                    // Example: reach 20 m, a tower at 26 m is rejected with a reason, one at 31 m
                    // is not considered.
                    reason = LocalisedText.Get("text_chain_too_far", dist.ToString("F0"), reach.ToString("F0"));
                }
                else if (dist < min)
                {
                    reason = LocalisedText.Get("text_chain_too_close", dist.ToString("F0"), min.ToString("F0"));
                }
                else if (Vector3.Angle(new Vector3(forward.x, 0f, forward.z), flat) > facing
                      || Vector3.Angle(new Vector3(otherForward.x, 0f, otherForward.z), -flat) > facing)
                {
                    reason = LocalisedText.Get("text_chain_must_face");
                }

                if (reason != null)
                {
                    // Only the nearest rejected tower supplies the reason, so the message is about
                    // the tower most likely meant.
                    if (dist < nearest)
                    {
                        nearest = dist;
                        why = reason;
                        rejected = other;
                    }
                    continue;
                }

                // Of the towers that fit, the nearest rather than the first found.
                if (best == null || dist < span)
                {
                    best = other;
                    span = dist;
                }
            }

            if (best != null)
            {
                why = "";
                rejected = null;   // a buildable partner wins over the nearest thing turned down
            }
            return best;
        }

        /// <summary>Linked, from either end.</summary>
        public bool IsLinked()
        {
            // True for both ends: the one holding the partner id and the one named by it.
            return PartnerId != 0 || Master() != null;
        }
        /// <summary>
        /// The tower this one names as its partner, resolved by scanning the loaded towers.
        /// </summary>
        public ChainTower Partner()
        {
            long id = PartnerId;
            if (id == 0) return null;
            foreach (var tower in All)
                if (tower != this && tower.Valid && tower.Id == id)
                    return tower;
            return null;
        }
        /// <summary>
        /// The other tower that names this one as its partner.
        /// </summary>
        public ChainTower Master()
        {
            long id = Id;
            if (id == 0) return null;
            foreach (var tower in All)
                if (tower != this && tower.Valid && tower.PartnerId == id)
                    return tower;
            return null;
        }
        /// <summary>The tower whose ZDO holds the state, whichever way round the pair was made.</summary>
        public ChainTower StateHolder()
        {
            // Null when neither end is linked or the partner naming this one is not loaded.
            return PartnerId != 0 ? this : Master();
        }
        #endregion

        #region Movement

        /// <summary>
        /// Computed from the zdo's timestamps rather than read out of a float the drum keeps.
        /// </summary>
        public float Height()
        {
            if (!Valid) return 0f;
            var z = m_nview.GetZDO();
            float target = z.GetFloat(TargetKey, 0f);
            float from = z.GetFloat(FromKey, 0f);
            if (Mathf.Approximately(target, from))
                return target;

            // Ticks are 100 ns, so dividing by 1e7 gives seconds since the order.
            double elapsed = (ZNet.instance.GetTime().Ticks - z.GetLong(SinceKey, 0L)) / 1e7;
            // Height runs 0 to 1; the step is elapsed over a whole run's time, so going half way,
            // 0.5 to 1, of a 10 s run takes 5 s.
            return Mathf.MoveTowards(from, target, (float)(elapsed / Duration(target > from)));
        }

        /// <summary>Whether the winch is mid-swing.</summary>
        public bool Moving()
        {
            if (!Valid) return false;
            // What is shown first: it may still be reaching a height the ZDO already has.
            if (m_net != null && Mathf.Abs(m_net.ShownHeight - Height()) > 0.0001f)
                return true;

            var z = m_nview.GetZDO();
            float target = z.GetFloat(TargetKey, 0f);
            float from = z.GetFloat(FromKey, 0f);
            if (Mathf.Approximately(target, from))
                return false;
            // The time for the part of the run left, plus half a second of slack for the shown
            // chain to settle.
            return (ZNet.instance.GetTime().Ticks - z.GetLong(SinceKey, 0L)) / 1e7
                < Duration(target > from) * Mathf.Abs(target - from) + 0.5;
        }

        /// <summary>
        /// How long a whole run takes in this direction: the time written with the order
        /// when there is one for this direction, otherwise this client's own.
        /// </summary>
        public float Duration(bool raising)
        {
            if (Valid)
            {
                var z = m_nview.GetZDO();
                float seconds = z.GetFloat(SecondsKey, 0f);
                // The stored seconds belong to the direction of the last order; a target above 0.5
                // means raising, and the other direction falls back to local speeds.
                if (seconds > 0f && (z.GetFloat(TargetKey, 0f) > 0.5f) == raising)
                    return seconds;
            }
            // Not written for this direction.
            return RunSeconds(raising);
        }

        /// <summary>The run time from the travel and this client's configured speed.</summary>
        private float RunSeconds(bool raising)
        {
            // The speed floor keeps the division from blowing up on a zero or tiny configured
            // speed.
            float speed = Mathf.Max(0.05f, raising ? ChainSettings.RaiseSpeed : ChainSettings.LowerSpeed);
            // Example: 14 m travel at 2 m/s is 7 s; anything under 2 s is raised to 2.
            return Mathf.Max(ShortestRun, Travel / speed);
        }

        /// <summary>The length of chain, if it is known here.</summary>
        private bool KnownTravel(out float travel)
        {
            travel = m_net != null ? m_net.Travel
                   : Valid ? m_nview.GetZDO().GetFloat(TravelKey, 0f)
                   : 0f;
            return travel > 0f;
        }

        #endregion

        #region Winch

        /// <summary>
        /// Anyone can ask, the tower that holds the state decides.
        /// </summary>
        public bool Command(int order)
        {
            var lead = StateHolder();
            if (lead == null || !lead.Valid)
                return false;
            lead.m_nview.InvokeRPC(WinchRpc, order);
            return true;
        }

        private void RPC_Winch(long sender, int order)
        {
            // Only the owner of the tower holding the partner id writes the order; elsewhere the
            // call is ignored.
            if (!Valid || !m_nview.IsOwner() || PartnerId == 0)
                return;
            // From the chain as it is shown, so a run that is asked of mid-swing picks
            // up where the chain is.
            float from = m_net != null ? m_net.ShownHeight : Height();

            float target;
            if (order == Raise)
                target = 1f;
            else if (order == Lower)
                target = 0f;
            else
                target = Target > 0.5f ? 0f : 1f;
            bool raising = target > 0.5f;

            // Written with the order, so every client runs the chain for the same time.
            float seconds = KnownTravel(out _) ? RunSeconds(raising) : 0f;

            var zdo = m_nview.GetZDO();
            zdo.Set(FromKey, from);
            zdo.Set(TargetKey, target);
            zdo.Set(SinceKey, ZNet.instance.GetTime().Ticks);
            zdo.Set(SecondsKey, seconds);
            Logger.LogInfo($"winch on {Id:X}: {(raising ? "raising" : "lowering")} from {from:F2}, " +
                           $"{(seconds > 0f ? $"a whole run {seconds:F1} s for {Travel:F1} m" : "the travel not known here: each client times it")} (asked by {sender})");
        }

        private void RPC_Unlink(long sender, long partner)
        {
            if (!Valid || !m_nview.IsOwner())
                return;
            // Only if it is still this tower's partner being removed.
            if (PartnerId != partner)
                return;
            Unlink("the other tower is gone");
        }

        private void Unlink(string why)
        {
            Logger.LogInfo($"tower {Id:X} unlinked from {PartnerId:X}: {why}");
            m_nview.GetZDO().Set(PartnerKey, 0L);
            DestroyNet();
        }

        private void OnDestroyedByDamage()
        {
            var master = Master();
            if (master != null && master.Valid)
            {
                // Only the owner may write the partner key; otherwise the owner is asked by RPC.
                if (master.m_nview.IsOwner())
                    master.Unlink("the other tower was destroyed");
                else
                    master.m_nview.InvokeRPC(UnlinkRpc, Id);
            }
            DestroyNet();
        }
        #endregion

        #region Chain

        private void Update()
        {
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                if (Player.IsPlacementGhost(gameObject))
                    UpdateGhost();
                return;
            }
            if (!m_nview.IsValid()) return;

            m_checkTimer -= Time.deltaTime;
            if (m_checkTimer <= 0f)
            {
                // Linking is checked every half second, not every frame, since it scans all loaded
                // towers.
                m_checkTimer = 0.5f;
                CheckLink();
            }

            // The end with the net drives, or else the state holder, so both ends turn their drums
            // the same.
            var lead = m_net != null ? this : StateHolder();
            float height = lead != null
                ? (lead.m_net != null ? lead.m_net.ShownHeight : lead.Height())
                : 0f;
            // Revolutions per unit of height: the whole chain length over one drum's
            // circumference.
            float revPerRun = lead != null
                ? lead.Travel / DrumCircumference
                : 0f;
            if (m_drum != null)
            {
                // Negative angle times the rest rotation: the turn is applied about the axis
                // stored in Awake, on top of the modelled pose.
                m_drum.localRotation =
                    Quaternion.AngleAxis(-height * revPerRun * 360f, m_drumAxis) * m_drumRest;
            }

            // Turning, for the sound: the height shown is moving rather than asking where
            // it is supposed to be.
            if (lead != null && lead == m_lastHolder && m_lastHeight >= 0f
                && Mathf.Abs(height - m_lastHeight) > 0.00001f && lead.Moving())
                m_lastTurned = Time.time;
            m_lastHeight = height;
            m_lastHolder = lead;
            // Only the leading end plays the sound, so a pair is heard once; it keeps playing for
            // a second after the last movement seen.
            UpdateSound(this == lead && Time.time - m_lastTurned < 1f);
        }

        /// <summary>
        /// Whether the drum is turning - sound only, every client hears or not by itself.
        /// A chain sound as it starts and a loop for as long as the drum is turning.
        /// </summary>
        private void UpdateSound(bool turning)
        {
            // Sound changes only when turning starts or stops, not every frame.
            if (turning == m_turning) return;
            m_turning = turning;

            if (m_turningLoop != null) Destroy(m_turningLoop);
            m_turningLoop = null;
            Vector3 at = m_drum != null ? m_drum.position : transform.position;
            // For the first seconds after load, chains catching up to their state make no sound.
            bool settling = Time.timeSinceLevelLoad < 5f;
            if (!settling && turning)
            {
                // The start sound is skipped if the drum started within the last 3 s, so short
                // stop-start does not repeat it.
                if (Time.time - m_lastStarted > 3f)
                    Sound("sfx_frozenking_chainflurry_chain", at, 0.5f, false);
                m_lastStarted = Time.time;
                m_turningLoop = Sound("sfx_tower_chains_cwf", at, 1f, true)
                             ?? Sound("sfx_deepnorth_gate_close_loop", at, 0.45f, true);
            }
        }

        /// <summary>A local copy of a sound prefab, played at once and started past its quiet lead-in.</summary>
        private GameObject Sound(string prefab, Vector3 at, float volume, bool keep = false)
        {
            var found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (found == null) return null;
            // A local copy only, with no network view of its own.
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try { copy = Instantiate(found, at, Quaternion.identity, transform); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (var sfx in copy.GetComponentsInChildren<ZSFX>())
            {
                sfx.SetVolumeModifier(volume * MainConfig.chainTowerSoundVolume.Value);
                sfx.m_minDelay = sfx.m_maxDelay = 0f;
                sfx.m_fadeInDuration = Mathf.Min(sfx.m_fadeInDuration, 0.05f);
                sfx.m_playOnAwake = false;
                sfx.Play();
                var source = sfx.GetComponent<AudioSource>();
                if (source != null && source.clip != null && source.isPlaying)
                    source.time = QuietStart(source.clip);
            }
            // The prefab's own destruction timer is replaced, and a kept loop is not
            // destroyed at all.
            var timed = copy.GetComponent<TimedDestruction>();
            // Without a timer on the prefab, a one-shot copy lasts 10 s.
            float life = timed != null ? timed.m_timeout : 10f;
            if (timed != null) Destroy(timed);
            if (!keep)
                Destroy(copy, life);
            return copy;
        }

        private void CheckLink()
        {
            if (PartnerId == 0)
            {
                DestroyNet();
                return;
            }
            ChainTower partner = Partner();
            if (partner == null)
            {
                DestroyNet();
                // Falls back to this tower's own position when no partner place was stored.
                Vector3 where = m_nview.GetZDO().GetVec3(PartnerPosKey, transform.position);
                if (ZNet.instance != null && ZNetScene.InActiveArea(where, ZNet.instance.GetReferencePosition())
                    && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(where)
                    && !TowerExists(where, PartnerId))
                {
                    // Counts only while the partner's place is loaded and has no tower with its
                    // id; 30 checks at 0.5 s make the 15 s.
                    m_partnerMissingFor += 0.5f;
                    if (m_partnerMissingFor > 15f && m_nview.IsOwner())
                        Unlink("the other tower is not there any more");
                }
                else m_partnerMissingFor = 0f;
                return;
            }
            m_partnerMissingFor = 0f;
            if (m_net == null)
                m_net = ChainNet.Create(this, partner);
            else if (!m_net.Fits(this, partner))
            {
                DestroyNet();
                m_net = ChainNet.Create(this, partner);
            }
            // Written by the owner, and only once it has changed.
            if (m_net != null && m_nview.IsOwner()
                && Mathf.Abs(m_nview.GetZDO().GetFloat(TravelKey, 0f) - m_net.Travel) > 0.05f)
                m_nview.GetZDO().Set(TravelKey, m_net.Travel);
        }

        /// <summary>Whether a tower with this id is in the loaded objects of that zone.</summary>
        private static bool TowerExists(Vector3 where, long id)
        {
            // Returning true means the partner is assumed present, which stops the unlink count.
            if (ZDOMan.instance == null)
                return true;   // nothing to look in - hold off removing
            var zone = ZoneSystem.GetZone(where);
            var list = ZDOMan.instance.m_objectsBySector[(int)ZoneSystem.SectorToIndex(zone).Sector];
            if (list == null) return false;
            foreach (var z in list)
            {
                if (z != null && ChainTowerPieces.IsTower(z.GetPrefab()) && z.GetLong(IdKey, 0L) == id)
                    return true;
            }
            return false;
        }

        public void DestroyNet()
        {
            if (m_net != null)
            {
                UnityEngine.Object.Destroy(m_net.gameObject);
            }
            m_net = null;
        }

        /// <summary>
        /// The line to the tower this ghost would link to, or to the nearest one it would
        /// not, and the text saying which.
        /// </summary>
        private void UpdatePreview()
        {
            Vector3 a = Port;
            float span;
            string why;
            ChainTower rejected;
            // Null self: a ghost is not in All, so nothing needs excluding.
            var partner = FindPartner(a, transform.forward, null, MaxSpan,
                out span, out why, out rejected);
            ChainTower b = partner ?? rejected;
            if (b == null)
            {
                if (m_preview != null)
                    m_preview.gameObject.SetActive(false);
                PreviewText = "";
                HideCursorLabel();
                return;
            }

            // Green where it will link, red for the reason it will not - the reason in
            // text, since colour is not a readable way to say why something fails.
            bool links = partner != null;
            var line = links ? new Color(0.3f, 1f, 0.35f, 0.9f) : new Color(1f, 0.3f, 0.25f, 0.9f);

            if (m_preview == null)
            {
                var go = new GameObject("CWChain_SpanPreview");
                m_preview = go.AddComponent<LineRenderer>();
                m_preview.sharedMaterial = ChainMaterials.Overlay;

                m_preview.positionCount = 16;
                m_preview.widthMultiplier = 0.12f;
                m_preview.useWorldSpace = true;
                m_preview.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m_preview.receiveShadows = false;
            }
            m_preview.gameObject.SetActive(true);
            m_preview.startColor = line;
            m_preview.endColor = line;
            Vector3 near = a, far = b.Port;
            // Sag is 4% of the distance, at most 1.5 m; 4k(1-k) peaks at 1 in the middle, so a 20
            // m span dips 0.8 m at its centre.
            float sag = Mathf.Min(1.5f, Vector3.Distance(near, far) * 0.04f);
            for (int i = 0; i < 16; i++)
            {
                float k = i / 15f;
                m_preview.SetPosition(i, Vector3.Lerp(near, far, k) + Vector3.down * (sag * 4f * k * (1f - k)));
            }

            PreviewLinks = links;
            PreviewText = links
                ? LocalisedText.Get("text_chain_links_across", span.ToString("F0"))
                : why;
            // The horizontal distance between the two ports, near the crosshair.
            var horizontal = far - near;
            // Horizontal, to match the flat distance the link rules measure.
            ShowCursorLabel(LocalisedText.Get("text_metres", new Vector3(horizontal.x, 0f, horizontal.z).magnitude.ToString("F0")), line);
        }

        /// <summary>
        /// Shown near the crosshair while the preview is, in the preview's colour.
        /// </summary>
        private static void ShowCursorLabel(string text, Color color)
        {
            if (s_cursorLabel == null)
            {
                s_cursorLabel = CreateCursorLabel();
                if (s_cursorLabel == null) return;
            }
            s_cursorLabel.text = text;
            s_cursorLabel.color = color;
            s_cursorLabel.gameObject.SetActive(true);
        }

        private static void HideCursorLabel()
        {
            if (s_cursorLabel != null)
                s_cursorLabel.gameObject.SetActive(false);
        }

        public void UpdateGhost()
        {
            // Once per frame, however often it is called.
            if (m_ghostFrame == Time.frameCount)
                return;
            m_ghostFrame = Time.frameCount;

            UpdateDirectionArrow();
            UpdatePreview();
        }
        /// <summary>
        /// The direction the ghost is pointing in. Created once, shown while there is a ghost.
        /// </summary>
        private void UpdateDirectionArrow()
        {
            if (m_arrow == null && !CreateArrow()) return;
            if (!m_arrow.activeSelf) m_arrow.SetActive(true);
            // Every frame, since the ghost is turned while being placed. Flat, so that
            // pitch or roll of the ghost does not tilt the arrow.
            var f = transform.forward;
            f.y = 0f;
            // Pointing straight up or down has no flat direction; the last rotation is kept.
            if (f.sqrMagnitude > 0.0001f)
                m_arrow.transform.rotation = Quaternion.LookRotation(f);
        }

        /// <summary>
        /// An arrow mesh on the tower's chain_direction marker.
        /// </summary>
        private bool CreateArrow()
        {
            var mark = transform.Find("chain_direction");
            if (mark == null || ChainMaterials.Overlay == null) return false;
            m_arrow = new GameObject("CWChain_DirectionArrow");
            m_arrow.layer = gameObject.layer;
            m_arrow.transform.SetParent(mark, false);
            var filter = m_arrow.AddComponent<MeshFilter>();
            filter.sharedMesh = ArrowMesh();
            var r = m_arrow.AddComponent<MeshRenderer>();
            r.sharedMaterial = ChainMaterials.Overlay;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return true;
        }

        private static Mesh ArrowMesh()
        {
            if (s_arrowMesh == null) s_arrowMesh = BuildArrowMesh();
            return s_arrowMesh;
        }

        private static Mesh BuildArrowMesh()
        {
            var mesh = new Mesh { name = "CWChain_DirectionArrow" };
            // Lies flat and points along +z: a shaft and a head.
            mesh.vertices = new[]
            {
                new Vector3(-0.15f, 0f, 0f), new Vector3( 0.15f, 0f, 0f),
                new Vector3( 0.15f, 0f, 1.6f), new Vector3(-0.15f, 0f, 1.6f),
                new Vector3(-0.55f, 0f, 1.6f), new Vector3( 0.55f, 0f, 1.6f),
                new Vector3( 0f,  0f, 2.5f),
            };
            // Two triangles make the shaft, one the head, wound to face up.
            mesh.triangles = new[] { 0, 3, 2, 0, 2, 1, 4, 6, 5 };
            var colour = new Color(1f, 0.85f, 0.2f, 0.9f);
            var colours = new Color[7];
            for (int i = 0; i < colours.Length; i++) colours[i] = colour;
            mesh.colors = colours;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static TextMeshProUGUI CreateCursorLabel()
        {
            var hud = Hud.instance;
            if (hud == null || hud.m_crosshair == null || hud.m_pieceDescription == null)
                return null;

            var crosshair = hud.m_crosshair.rectTransform;
            var go = new GameObject("CWChain_SpanLabel", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(crosshair.parent, false);
            rect.anchorMin = crosshair.anchorMin;
            rect.anchorMax = crosshair.anchorMax;
            // Just above the crosshair, growing upwards.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(300f, 40f);
            rect.anchoredPosition = crosshair.anchoredPosition + new Vector2(0f, 24f);

            var text = go.AddComponent<TextMeshProUGUI>();
            text.font = hud.m_pieceDescription.font;
            text.fontSize = 24;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Bottom;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            text.outlineWidth = 0.2f;
            text.outlineColor = Color.black;
            return text;
        }

        #endregion

        #region Hover / interact

        public string GetHoverName()
        {
            return Name;
        }
        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!Valid)
                return "";

            if (!MainConfig.enableChainTowers.Value)
                return Localization.instance.Localize($"{Name}\n$text_chain_towers_disabled");

            var lead = StateHolder();
            if (lead == null)
                return Localization.instance.Localize(Name + " $text_chain_not_linked");

            // The chain's own position, so the time is for how much chain is left to turn.
            float height = lead.m_net != null ? lead.m_net.ShownHeight : lead.Height();
            float target = lead.Target;
            bool raising = target > 0.5f;

            string state;
            if (lead.m_net != null && lead.m_net.Blocked)
                state = "$text_chain_ship_in_way";
            else if (Mathf.Approximately(height, target))
                state = raising ? "$text_chain_raised" : "$text_chain_lowered";
            else
            {
                // Seconds for the part left: 0.4 of a 10 s run shows 4.
                int seconds = Mathf.CeilToInt(Mathf.Abs(target - height)
                    * lead.Duration(target > height));
                state = LocalisedText.Get(raising ? "text_chain_raising" : "text_chain_lowering",
                    seconds.ToString());
            }

            // The offered action is the reverse of the current target, as Toggle does.
            string action = raising ? "$text_chain_lower_net" : "$text_chain_raise_net";
            return Localization.instance.Localize(
                $"{Name} ({state})\n" +
                $"[<color=yellow><b>$KEY_Use</b></color>] {action}");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valid)
                return false;
            if (!MainConfig.enableChainTowers.Value)
                return false;
            // Returns true so the use is taken, but without access no order is sent.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;

            var lead = StateHolder();
            if (lead == null)
            {
                user.Message(MessageHud.MessageType.Center, "$text_chain_not_linked_msg");
                return true;
            }

            Command(Toggle);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
        #endregion
    }
}
