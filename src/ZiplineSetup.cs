/*
 * AddPieceZiplinePost loads the post under one of two asset names, works out its icon, makes sure
 * it carries the networking, piece, wear, collider and anchor parts it needs, then registers it as
 * a hammer piece with its costs and effects. Only after the post exists are the rope prefab, the
 * helper object and the trolley prefab set up, so a missing post asset leaves the whole zipline
 * unregistered. Two Harmony postfixes follow: one strips the post from the piece table's lists
 * while ziplines are switched off, the other passes every logout point save on to the rider.
 */
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CorewoodFortified
{
    // Registers the zipline post, the invisible rope prefab and the helper
    // object that carries the zipline behaviours.
    internal static class ZiplineSetup
    {
        public const string PostPrefab = "mm_corewood_zipline_post";
        public const string RopePrefab = "mm_corewood_zipline_rope";
        private const string PostAsset = "Zipline_Post";
        private const string TrolleyAsset = "Zipline_Trolley";
        private const string IconAsset = "Zipline";
        private const string RopePointName = "RopePoint";

        /// <summary>
        /// Guards AddHelper so repeated registration still makes only one helper object.
        /// </summary>
        private static GameObject s_helper;

        public static void AddPieceZiplinePost()
        {
            GameObject post = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(PostPrefab);
            if (!post)
            {
                post = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(PostAsset);
            }
            if (!post)
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] Zipline_Post is not in the asset bundle, skipping the zipline post.");
                return;
            }
            // Renamed so the name test in IsPost matches whichever asset name was loaded.
            post.name = PostPrefab;
            ZiplineVisuals.FindRopeMaterial(post);
            Piece piece = post.GetComponent<Piece>();
            Sprite icon = piece != null ? piece.m_icon : null;
            // Icon order: the piece's own icon, then the bundle sprite, then a render of the post
            // made after its references are fixed.
            if (icon == null)
            {
                icon = CorewoodFortifiedMod.cwfortified.LoadAsset<Sprite>(IconAsset);
            }
            if (icon == null)
            {
                post.FixReferences(true);
                icon = TowerIcon.Render(post);
            }
            PreparePost(post);
            // Set after PreparePost because the Piece read earlier can be null until PreparePost
            // adds one.
            post.GetComponent<Piece>().m_icon = icon;

            CustomPiece piecePost = new CustomPiece(post, true,
                new PieceConfig
                {
                    Name = "$piece_mm_corewood_zipline_post",
                    Description = "$piece_mm_corewood_zipline_post_description",
                    CraftingStation = "forge",
                    PieceTable = "_HammerPieceTable",
                    Category = "CoreWood-Fortified",
                    Usage = new[] { PieceUsages.Building },
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "RoundLog", Amount = 8, Recover = true },
                        new RequirementConfig { Item = "Iron", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "LinenThread", Amount = 10, Recover = true },
                    }
                });
            post.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            // PreparePost has already ensured a WearNTear, so wnt is not null here.
            WearNTear wnt = post.GetComponent<WearNTear>();
            wnt.m_hitEffect = PieceAssets.hitWood;
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            PieceManager.Instance.AddPiece(piecePost);

            AddRopePrefab();
            AddHelper();
            // A missing trolley only logs a warning; the post and rope stay registered.
            ZiplineVisuals.TrolleyPrefab = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(TrolleyAsset);
            if (!ZiplineVisuals.TrolleyPrefab)
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] Zipline_Trolley is not in the asset bundle, zipline riders will hang without a trolley.");
            }
        }

        private static void PreparePost(GameObject post)
        {
            GetOrAdd<ZNetView>(post).m_persistent = true;
            GetOrAdd<Piece>(post);
            WearNTear wnt = post.GetComponent<WearNTear>();
            if (!wnt)
            {
                wnt = post.AddComponent<WearNTear>();
                // Health and material are set only on a WearNTear added here; one from the asset
                // keeps its own values.
                wnt.m_health = 400f;
                wnt.m_materialType = WearNTear.MaterialType.HardWood;
            }
            // Cleared in both cases, whether the component came from the asset or was just added.
            wnt.m_supports = false;
            if (post.GetComponentInChildren<Collider>() == null)
            {
                AddCollider(post);
            }
            ZiplineAnchor anchor = GetOrAdd<ZiplineAnchor>(post);
            Transform point = Utils.FindChild(post.transform, RopePointName, Utils.IterativeSearchType.DepthFirst);
            if (point != null)
            {
                // Stored in the post's local space, so the tie point follows the post wherever it
                // is placed or rotated.
                anchor.m_localRopePoint = post.transform.InverseTransformPoint(point.position);
            }
            else
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] " + post.name + " has no RopePoint child, ropes are tied at the default height.");
            }
        }

        // Fits an upright capsule around the post's log mesh, or uses a
        // fixed size when that mesh is missing.
        private static void AddCollider(GameObject post)
        {
            // Fallback box 0.4 m wide and 4.5 m tall, centred at 2.25 m so it runs from the post's
            // base to 4.5 m up.
            Bounds bounds = new Bounds(new Vector3(0f, 2.25f, 0f), new Vector3(0.4f, 4.5f, 0.4f));
            Transform log = Utils.FindChild(post.transform, "log", Utils.IterativeSearchType.DepthFirst);
            MeshFilter filter = log != null ? log.GetComponent<MeshFilter>() : null;
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds mesh = filter.sharedMesh.bounds;
                // Maps the log's local space into the post's, so the capsule fits a log that is
                // offset, rotated or scaled under the post.
                Matrix4x4 toPost = post.transform.worldToLocalMatrix * log.localToWorldMatrix;
                // Starts as a zero-size box at the mesh centre, so the eight corners below fully
                // set its size.
                bounds = new Bounds(toPost.MultiplyPoint3x4(mesh.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z; i = 5 (binary 101) gives
                    // the corner at +x, -y, +z.
                    Vector3 corner = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    bounds.Encapsulate(toPost.MultiplyPoint3x4(corner));
                }
            }
            CapsuleCollider capsule = post.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, so the capsule stands upright.
            capsule.direction = 1;
            capsule.center = bounds.center;
            capsule.height = bounds.size.y;
            // The smaller horizontal half-size, but at least 0.1 m; the fallback box gives 0.2.
            capsule.radius = Mathf.Max(0.1f, Mathf.Min(bounds.extents.x, bounds.extents.z));
        }

        private static void AddRopePrefab()
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(RopePrefab, true);
            ZNetView nview = prefab.GetComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_distant = true;
            nview.m_type = ZDO.ObjectType.Default;
            // Anything that would show or collide is removed; the rope is drawn only through
            // ZiplineRope's tube.
            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (component is MeshRenderer || component is MeshFilter || component is Collider)
                {
                    Object.DestroyImmediate(component);
                }
            }
            prefab.AddComponent<ZiplineRope>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private static void AddHelper()
        {
            if (s_helper != null)
            {
                return;
            }
            s_helper = new GameObject("mm_corewood_ziplines");
            // Kept across scene loads, so the helper and its three components are made only once.
            Object.DontDestroyOnLoad(s_helper);
            s_helper.AddComponent<RopeCarry>();
            s_helper.AddComponent<RideVisuals>();
            s_helper.AddComponent<RopeGrab>();
        }

        private static T GetOrAdd<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            // Uses Unity's object truth test, so a destroyed component also counts as missing.
            return component ? component : gameObject.AddComponent<T>();
        }

        private static bool IsPost(Piece piece)
        {
            return piece != null && piece.gameObject.name == PostPrefab;
        }

        // When ziplines are switched off, the post is taken out of the
        // table's lists after it computed them.
        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        private static class PieceTableUpdateAvailablePatch
        {
            /// <summary>
            /// Runs after the table has built its lists, and checks the setting on every update, so
            /// turning ziplines back on shows the post again.
            /// </summary>
            private static void Postfix(PieceTable __instance)
            {
                if (MainConfig.enableZiplines.Value)
                {
                    return;
                }
                __instance.m_availablePieces.RemoveWhere(IsPost);
                __instance.m_enabledPieces.RemoveWhere(IsPost);
                foreach (System.Collections.Generic.List<Piece> list in __instance.m_availablePiecesByCategory)
                {
                    list.RemoveAll(IsPost);
                }
            }
        }

        // Whenever the profile saves its logout point, the zipline rider
        // gets to record a safe one.
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
        private static class SaveLogoutPointPatch
        {
            private static void Postfix(PlayerProfile __instance)
            {
                // Runs after each logout point save, so the rider's safe point is recorded on top
                // of it.
                ZiplineRider.SaveSafeLogoutPoint(__instance);
            }
        }
    }
}
