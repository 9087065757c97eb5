/*
 * Lets the local player pick up a MovableTurret they are looking at by pressing the configured
 * key, show it as a mesh-copy ghost that follows the camera ray, turn it in 22.5° steps with the
 * mouse wheel, then place it with attack or cancel with block or the key again. Tick drives it:
 * while idle it checks the key, the hover target, the range and ward access, then calls Start;
 * during a move it calls Moving, which aims, tests the spot with Fits, tints the ghost and draws a
 * dashed line between rings at the old and new spots. All state is static, so there is only one
 * move at a time. Stop clears the move and keeps combat input quiet for half a second. The nested
 * Harmony patches add the hover hint, hide the wheel from the game during a move, and clear attack
 * and block controls while QuietCombat holds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using UnityEngine.Rendering;

namespace CorewoodFortified
{
    internal static class TurretMover
    {
        private const float GrabRange = 8f;
        private const float PlaceRange = 12f;
        private const float AimRange = 40f;
        private const float TurnStep = 22.5f;
        private const float SteepestPlace = 30f;
        private const float FootHeight = 0.3f;
        private const float LineWidth = 0.06f;
        private const float RingRadius = 1f;
        private const int RingPoints = 32;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly Color Blocked = new Color(0.95f, 0.25f, 0.2f);
        /// <summary>
        /// Reused buffers for the non-allocating physics queries. A query returns no more results
        /// than the buffer can hold (32 hits, 64 overlaps).
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];
        private static readonly Collider[] s_overlaps = new Collider[64];

        private static MovableTurret s_turret;
        private static GameObject s_ghost;
        /// <summary>
        /// Kept apart from s_turret because Active uses Unity's destroyed-object check. If the
        /// turret is destroyed during a move, Active becomes false while this stays true, and Tick
        /// treats that as a cancel.
        /// </summary>
        private static bool s_moving;
        private static float s_yaw;
        private static bool s_valid;
        private static Vector3 s_origin;
        /// <summary>
        /// Leftover wheel delta, carried across frames, that is not yet large enough to make a turn
        /// step.
        /// </summary>
        private static float s_scroll;
        /// <summary>
        /// True only while Moving reads the wheel itself, so the ZInput patch passes the real value
        /// to this code and zero to everyone else.
        /// </summary>
        private static bool s_readingScroll;
        private static float s_quietUntil;
        /// <summary>
        /// Solid collider box in the turret's local space, used by Fits. A zero size means the
        /// overlap test is skipped.
        /// </summary>
        private static Bounds s_solidBounds;
        private static LineRenderer s_line;
        private static LineRenderer s_fromRing;
        private static LineRenderer s_toRing;
        private static Texture2D s_dash;
        /// <summary>
        /// A value of -1 means Masks has not yet filled in the layer masks.
        /// </summary>
        private static int s_groundMask = -1;
        private static int s_blockMask = -1;
        /// <summary>
        /// -1 matches neither tint value (0 or 1), so the first Moving frame after Start always
        /// calls Tint.
        /// </summary>
        private static int s_tinted = -1;

        public static bool Active
        {
            // Uses Unity's bool conversion, which is false for null and for destroyed objects.
            get { return s_turret; }
        }

        public static bool QuietCombat
        {
            // Stays true for 0.5 s after Stop through s_quietUntil.
            get { return Active || Time.time < s_quietUntil; }
        }

        public static bool ScrollTaken
        {
            get { return Active && !s_readingScroll; }
        }

        /// <summary>
        /// Returns an empty string unless the key is bound, no move is running, and this player
        /// could pick up this turret now. The hover patch localizes the result and appends it.
        /// </summary>
        public static string HoverLine(MovableTurret turret)
        {
            Player player = Player.m_localPlayer;
            KeyboardShortcut key = MainConfig.turretMoveKey.Value;
            if (key.MainKey == KeyCode.None || !player || Active || !turret.CanBeMoved() || !CanPickUp(player, turret, out _))
            {
                return "";
            }
            return "\n[<color=yellow><b>" + key.ToString() + "</b></color>] $text_turret_move";
        }

        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // The turret was destroyed during the move: Active is false but s_moving is still set.
            if (!Active && s_moving)
            {
                Stop("$text_turret_move_cancelled");
                return;
            }
            if (Active)
            {
                // The move ends if the player dies, sits or attaches to something, enters build
                // mode, or the turret stops being movable.
                if (!player || player.IsDead() || player.IsAttached() || player.InPlaceMode() || !s_turret.CanBeMoved())
                {
                    Stop("$text_turret_move_cancelled");
                    return;
                }
                Moving(player);
                return;
            }
            // A new move starts only on a fresh key press with no text or menu UI open and Easy
            // Relocate not busy.
            if (!player || Typing() || !Pressed() || EasyRelocateCompat.Busy)
            {
                return;
            }
            GameObject hover = player.GetHoverObject();
            MovableTurret turret = hover ? hover.GetComponentInParent<MovableTurret>() : null;
            if (!turret || !turret.CanBeMoved())
            {
                return;
            }
            // The reason is null when the player is attached, placing or dead, so those cases fail
            // without a message.
            if (!CanPickUp(player, turret, out string why))
            {
                if (why != null)
                {
                    player.Message(MessageHud.MessageType.Center, why);
                }
                return;
            }
            Start(player, turret);
        }

        private static bool CanPickUp(Player me, MovableTurret turret, out string why)
        {
            why = null;
            if (me.IsAttached() || me.InPlaceMode() || me.IsDead())
            {
                return false;
            }
            // Distance is measured on the horizontal plane only, so height difference does not
            // count toward the 8 m limit.
            if (Flat(me.transform.position - turret.transform.position).magnitude > GrabRange)
            {
                why = "$piece_toofar";
                return false;
            }
            if (!PrivateArea.CheckAccess(turret.transform.position, 0f, false, false))
            {
                why = "$msg_privatezone";
                return false;
            }
            return true;
        }

        private static void Start(Player me, MovableTurret turret)
        {
            s_turret = turret;
            s_moving = true;
            // The current yaw is the starting point for wheel turns, so the ghost first shows the
            // turret's existing facing.
            s_yaw = turret.transform.eulerAngles.y;
            s_origin = turret.transform.position;
            s_scroll = 0f;
            s_valid = false;
            s_tinted = -1;
            // Bounds are taken from the turret where it stands now, before anything else changes.
            s_solidBounds = SolidBounds(turret);
            s_ghost = MakeGhost(turret);
            MakeLines();
            Hud.HidePieceSelection();
            me.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$text_turret_move_help").Replace("{key}", MainConfig.turretMoveKey.Value.ToString()));
        }

        private static void Moving(Player me)
        {
            // Sets the flag so the scroll patch lets this one read through instead of zeroing it.
            s_readingScroll = true;
            s_scroll += ZInput.GetMouseScrollWheel();
            s_readingScroll = false;
            // Each 0.1 of wheel delta gives one 22.5° turn, rounded at 0.05. Example: 0.16 becomes
            // 0.06 (one turn), then -0.04 (a second turn), and -0.04 carries into the next frame.
            while (s_scroll > 0.05f)
            {
                s_scroll -= 0.1f;
                s_yaw += TurnStep;
            }
            while (s_scroll < -0.05f)
            {
                s_scroll += 0.1f;
                s_yaw -= TurnStep;
            }
            s_scroll = Mathf.Clamp(s_scroll, -0.05f, 0.05f);

            bool aimed = Aim(out Vector3 at, out Vector3 normal, out Collider ground);
            Quaternion rotation = Quaternion.Euler(0f, s_yaw, 0f);
            if (aimed)
            {
                s_ghost.transform.SetPositionAndRotation(at, rotation);
            }
            // The ghost is hidden when the camera ray hits nothing within 40 m, and the old ghost
            // position is left as it was.
            s_ghost.SetActive(aimed);
            s_valid = aimed && Fits(me, at, rotation, normal, ground);
            int tint = s_valid ? 1 : 0;
            // Material values change only when validity flips, not on every frame.
            if (tint != s_tinted)
            {
                s_tinted = tint;
                Tint(s_valid);
            }
            ShowLines(aimed, at);

            // Place and cancel inputs are ignored while a text box, menu or radial menu has focus.
            bool busy = Typing() || Hud.InRadial();
            if (!busy && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")))
            {
                // An invalid spot only shows a message, and the move stays active.
                if (!s_valid)
                {
                    me.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                    return;
                }
                s_turret.MoveTo(at, rotation);
                Stop("$text_turret_moved");
                return;
            }
            // Pressing the move key again also cancels the move.
            if (!busy && (ZInput.GetButtonDown("Block") || Pressed()))
            {
                Stop("$text_turret_move_cancelled");
            }
        }

        private static void Stop(string message)
        {
            s_turret = null;
            s_moving = false;
            // For the next 0.5 s QuietCombat stays true, so the SetControls patch keeps clearing
            // attack and block input, and the Easy Relocate prefix keeps blocking, right after the
            // press that ended the move.
            s_quietUntil = Time.time + 0.5f;
            if (s_ghost)
            {
                Object.Destroy(s_ghost);
                s_ghost = null;
            }
            // The line renderers are only hidden; MakeLines keeps them and reuses them on the next
            // move.
            ShowLines(false, Vector3.zero);
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }

        private static bool Aim(out Vector3 at, out Vector3 normal, out Collider ground)
        {
            at = Vector3.zero;
            normal = Vector3.up;
            ground = null;
            Camera camera = Utils.GetMainCamera();
            if (!camera)
            {
                return false;
            }
            Masks();
            // The ray starts at the camera, not the player. Fits applies the 12 m placing range
            // separately.
            return Cast(camera.transform.position, camera.transform.forward, AimRange, out at, out normal, out ground);
        }

        /// <summary>
        /// Tests run in this order: horizontal distance from the player, slope of at most 30°, ward
        /// access and no-build locations, the Piece's water, wood and ground-only rules, and
        /// finally a box overlap against other solid objects.
        /// </summary>
        private static bool Fits(Player me, Vector3 at, Quaternion rotation, Vector3 normal, Collider ground)
        {
            if (Flat(me.transform.position - at).magnitude > PlaceRange)
            {
                return false;
            }
            if (Vector3.Angle(normal, Vector3.up) > SteepestPlace)
            {
                return false;
            }
            if (!PrivateArea.CheckAccess(at, 0f, false, false) || Location.IsInsideNoBuildLocation(at))
            {
                return false;
            }
            Piece piece = s_turret.GetComponent<Piece>();
            if (piece)
            {
                // A spot counts as in water when the liquid level there is above the aimed point.
                if (piece.m_noInWater && Floating.GetLiquidLevel(at, 1f, LiquidType.All) > at.y)
                {
                    return false;
                }
                // The surface hit by the aim ray counts as the support. Wood and hardwood building
                // pieces are refused when the piece sets m_notOnWood.
                WearNTear support = ground ? ground.GetComponentInParent<WearNTear>() : null;
                if (piece.m_notOnWood && support &&
                    (support.m_materialType == WearNTear.MaterialType.Wood || support.m_materialType == WearNTear.MaterialType.HardWood))
                {
                    return false;
                }
                // Ground-only pieces need the hit collider to carry a Heightmap, meaning terrain.
                if (piece.m_groundOnly && (!ground || !ground.GetComponent<Heightmap>()))
                {
                    return false;
                }
            }
            // A zero height means SolidBounds found no solid collider above foot height, so
            // nothing can block the spot.
            if (s_solidBounds.size.y <= 0f)
            {
                return true;
            }
            // The box centre is stored in local space, so it is turned by the ghost's rotation and
            // moved to the aimed point.
            Vector3 centre = at + rotation * s_solidBounds.center;
            // The box is shrunk to 90% so that objects only touching its edges do not block
            // placement.
            Vector3 halfExtents = s_solidBounds.extents * 0.9f;
            int count = Physics.OverlapBoxNonAlloc(centre, halfExtents, s_overlaps, rotation, s_blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = s_overlaps[i];
                // The turret's own colliders are ignored. Any other solid collider in the block
                // mask, characters included, makes the spot invalid.
                if (other && other.GetComponentInParent<MovableTurret>() != s_turret)
                {
                    return false;
                }
            }
            return true;
        }

        private static Bounds SolidBounds(MovableTurret turret)
        {
            Transform root = turret.transform;
            bool found = false;
            Bounds bounds = default(Bounds);
            // Covers only enabled, non-trigger colliders in the turret's hierarchy.
            foreach (Collider collider in turret.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                Bounds world = collider.bounds;
                // The three low bits of corner choose the sign on each axis. For example, corner 5
                // (bits 1 and 4) gives (+x, -y, +z) of the world-space box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = world.center + Vector3.Scale(world.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    // Each world corner is moved into root space so the box can later be rotated
                    // with the ghost.
                    Vector3 local = root.InverseTransformPoint(point);
                    if (!found)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        found = true;
                    }
                    bounds.Encapsulate(local);
                }
            }
            if (!found)
            {
                return default(Bounds);
            }
            Vector3 min = bounds.min;
            // The bottom is raised to 0.3 so the part touching the ground, such as the base, does
            // not collide with the floor it stands on.
            min.y = Mathf.Max(min.y, FootHeight);
            Vector3 max = bounds.max;
            // A collider set that lies entirely below foot height gives empty bounds, which turns
            // off the overlap test.
            if (max.y <= min.y)
            {
                return default(Bounds);
            }
            bounds.SetMinMax(min, max);
            return bounds;
        }

        /// <summary>
        /// Keeps the nearest hit that is not part of the turret being moved and not on a Character.
        /// Returns false, with an up normal and a zero point, when no hit is left.
        /// </summary>
        private static bool Cast(Vector3 from, Vector3 direction, float range, out Vector3 point, out Vector3 normal, out Collider collider)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            collider = null;
            int count = Physics.RaycastNonAlloc(from, direction, s_hits, range, s_groundMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_hits[i];
                if (hit.distance < nearest
                    && hit.collider.GetComponentInParent<MovableTurret>() != s_turret
                    && !hit.collider.GetComponentInParent<Character>())
                {
                    nearest = hit.distance;
                    point = hit.point;
                    normal = hit.normal;
                    collider = hit.collider;
                }
            }
            return nearest < float.MaxValue;
        }

        private static void Masks()
        {
            if (s_groundMask < 0)
            {
                // The ground mask includes terrain but no character layers. The block mask
                // includes character layers but not terrain, so the ground under the turret never
                // blocks it.
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                s_blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle",
                    "character", "character_net", "character_ghost");
            }
        }

        /// <summary>
        /// Builds a hierarchy of bare meshes, one for each enabled MeshRenderer that has a mesh,
        /// and leaves out anything under the turret's marker. Each copy uses the source's shared
        /// mesh and materials and the same offset from the root, so the ghost matches the turret
        /// with no colliders or scripts. It starts inactive until Moving has a hit.
        /// </summary>
        private static GameObject MakeGhost(MovableTurret turret)
        {
            GameObject ghost = new GameObject("cwf_turret_ghost");
            Transform root = turret.transform;
            // The root carries the turret's world scale. InverseTransformPoint strips that scale
            // from each part's position, and the parent restores it.
            ghost.transform.localScale = root.lossyScale;
            Transform marker = turret.Turret && turret.Turret.m_marker ? turret.Turret.m_marker.transform : null;
            foreach (MeshRenderer renderer in turret.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!renderer.enabled || !filter || !filter.sharedMesh)
                {
                    continue;
                }
                if (marker && renderer.transform.IsChildOf(marker))
                {
                    continue;
                }
                GameObject part = new GameObject(renderer.name);
                part.transform.SetParent(ghost.transform, false);
                Transform source = renderer.transform;
                part.transform.localPosition = root.InverseTransformPoint(source.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * source.rotation;
                // Dividing by the root scale leaves the part's final world scale equal to the
                // source's.
                part.transform.localScale = Divide(source.lossyScale, root.lossyScale);
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
            }
            ghost.SetActive(false);
            return ghost;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // Each divisor is kept at 0.0001 or more, so a zero-scale axis cannot divide by zero.
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));
        }

        private static void Tint(bool valid)
        {
            if (!s_ghost || !MaterialMan.instance)
            {
                return;
            }
            // When the spot is valid, the ghost goes back to its materials' own colour and
            // emission. Otherwise both are set to the red Blocked colour, with emission at 70%.
            if (valid)
            {
                MaterialMan.instance.ResetValue(s_ghost, ColorId);
                MaterialMan.instance.ResetValue(s_ghost, EmissionId);
                return;
            }
            MaterialMan.instance.SetValue(s_ghost, ColorId, Blocked, false);
            MaterialMan.instance.SetValue(s_ghost, EmissionId, Blocked * 0.7f, false);
        }

        private static void MakeLines()
        {
            // The renderers are made only once and reused for every later move.
            if (s_line)
            {
                return;
            }
            Shader shader = Shader.Find("Sprites/Default");
            // Without this shader the lines are never made, and ShowLines does nothing.
            if (!shader)
            {
                return;
            }
            s_dash = new Texture2D(8, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            // Five opaque pixels followed by three clear ones, repeated, give the dash pattern.
            for (int x = 0; x < 8; x++)
            {
                s_dash.SetPixel(x, 0, x < 5 ? Color.white : Color.clear);
            }
            s_dash.Apply();

            GameObject holder = new GameObject("cwf_turret_move_lines");
            // Keeps the line objects alive across scene loads so the static references stay valid.
            Object.DontDestroyOnLoad(holder);
            s_line = Line(holder, shader, false);
            s_line.textureMode = LineTextureMode.Tile;
            s_line.material.mainTexture = s_dash;
            s_fromRing = Line(holder, shader, true);
            s_toRing = Line(holder, shader, true);
        }

        private static LineRenderer Line(GameObject holder, Shader shader, bool loop)
        {
            GameObject child = new GameObject(loop ? "ring" : "line");
            child.transform.SetParent(holder.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = LineWidth;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // A queue of 3100 draws after Unity's standard transparent queue (3000).
            line.material = new Material(shader) { renderQueue = 3100 };
            Color colour = new Color(1f, 1f, 1f, 0.85f);
            line.startColor = colour;
            line.endColor = colour;
            line.enabled = false;
            return line;
        }

        private static void ShowLines(bool show, Vector3 to)
        {
            if (!s_line)
            {
                return;
            }
            s_line.enabled = s_fromRing.enabled = s_toRing.enabled = show;
            if (!show)
            {
                return;
            }
            Vector3 start = OnGround(s_origin);
            Vector3 end = OnGround(to);
            s_line.positionCount = 2;
            s_line.SetPosition(0, start);
            s_line.SetPosition(1, end);
            // One dash period is drawn per 0.5 m. For example, a 6 m line tiles the texture 12
            // times. The 0.01 floor stops the scale from reaching zero.
            s_line.material.mainTextureScale = new Vector2(Mathf.Max(0.01f, Vector3.Distance(start, end) / 0.5f), 1f);
            Ring(s_fromRing, start);
            Ring(s_toRing, end);
            // Only the target ring turns red on an invalid spot; the line and the origin ring stay
            // white.
            Color colour = s_valid ? new Color(1f, 1f, 1f, 0.85f) : new Color(Blocked.r, Blocked.g, Blocked.b, 0.85f);
            s_toRing.startColor = s_toRing.endColor = colour;
        }

        private static void Ring(LineRenderer ring, Vector3 centre)
        {
            ring.positionCount = RingPoints;
            for (int i = 0; i < RingPoints; i++)
            {
                // 32 points spaced evenly around a flat circle of radius 1 m. The renderer's loop
                // setting joins the last point to the first.
                float angle = i * Mathf.PI * 2f / RingPoints;
                ring.SetPosition(i, centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RingRadius);
            }
        }

        private static Vector3 OnGround(Vector3 point)
        {
            Masks();
            // Casts from 2 m above down to 6 m below. If nothing is hit, the point is kept as it
            // is. The moving turret is skipped, so the origin ring lands on the floor under it.
            Vector3 result = Cast(point + Vector3.up * 2f, Vector3.down, 8f, out Vector3 hit, out _, out _) ? hit : point;
            // Lifted to the water surface where liquid is higher, then raised 0.05 m so the lines
            // sit above the surface.
            result.y = Mathf.Max(result.y, Floating.GetLiquidLevel(result, 1f, LiquidType.All)) + 0.05f;
            return result;
        }

        private static bool Pressed()
        {
            KeyboardShortcut key = MainConfig.turretMoveKey.Value;
            // The main key must go down on this frame and every modifier must be held. Extra held
            // keys do not stop a match.
            if (key.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(key.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in key.Modifiers)
            {
                if (!UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Typing()
        {
            return (Chat.instance && Chat.instance.HasFocus())
                || Console.IsVisible()
                || TextInput.IsVisible()
                || Menu.IsVisible()
                || InventoryGui.IsVisible()
                || Minimap.IsOpen()
                || StoreGui.IsVisible();
        }

        private static Vector3 Flat(Vector3 v)
        {
            // Drops height so distance checks measure only along the ground.
            return new Vector3(v.x, 0f, v.z);
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        private static class Turret_GetHoverText
        {
            private static void Postfix(Turret __instance, ref string __result)
            {
                // Hover text that the original left empty stays empty, so no move hint appears on
                // its own.
                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }
                MovableTurret turret = __instance.GetComponent<MovableTurret>();
                if (turret)
                {
                    __result += Localization.instance.Localize(TurretMover.HoverLine(turret));
                }
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        private static class ZInput_GetMouseScrollWheel
        {
            private static void Postfix(ref float __result)
            {
                // While a move is active, the game sees no wheel input; only Moving's own read
                // gets the real value.
                if (TurretMover.ScrollTaken)
                {
                    __result = 0f;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls
        {
            private static void Prefix(Player __instance,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold)
            {
                // Clears attack, secondary attack and block for the local player only, during a
                // move and for 0.5 s after it.
                if (__instance != Player.m_localPlayer || !TurretMover.QuietCombat)
                {
                    return;
                }
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
            }
        }
    }
}
