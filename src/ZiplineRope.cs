/*
 * Each rope's ZDO holds its two end points and sag, written once by Spawn and changed later by
 * MoveEnd; every client's Update watches the ZDO revision, rebuilds a RopePath from those keys and
 * draws it through a RopeTube at the configured width. Live ropes sit in the static All list,
 * which Connects scans to tell whether two points are already joined. Only the owner runs the
 * periodic tie check, which counts failed checks and destroys the rope after three in a row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified
{
    // The visible zipline rope. Its ZDO holds both tie points and the sag.
    // The rope tube is rebuilt whenever the ZDO data changes, and the owner
    // re-checks once in a while that both tie ends still exist.
    public class ZiplineRope : MonoBehaviour
    {
        internal const string KeyA = "mm_cf_zl_a";
        internal const string KeyB = "mm_cf_zl_b";
        internal const string KeySag = "mm_cf_zl_sag";
        private const int LinePoints = 40;
        /// <summary>
        /// Radius in metres for matching a point to a rope end; MoveEnd compares squared distances,
        /// so 0.4 becomes 0.16.
        /// </summary>
        internal const float EndTolerance = 0.4f;

        /// <summary>
        /// Holds only ropes whose Start found a ZDO; OnDestroy takes them out again, so Connects
        /// never sees a rope that failed to register.
        /// </summary>
        internal static readonly List<ZiplineRope> All = new List<ZiplineRope>();

        private ZNetView m_nview;
        private RopeTube m_tube;
        private bool m_registered;
        private readonly Vector3[] m_points = new Vector3[LinePoints];
        /// <summary>
        /// Starts at the largest value, so the first Update normally sees a different DataRevision
        /// and loads the path.
        /// </summary>
        private uint m_revision = uint.MaxValue;
        private float m_nextCheck;
        private int m_missingStrikes;
        private float m_width;

        internal RopePath Path { get; private set; }
        internal float SagFactor
        {
            get
            {
                // With no valid ZDO the configured sag is returned; otherwise the stored sag, or
                // 0.02 when the key was never written.
                ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
                if (zdo == null)
                {
                    return MainConfig.ziplineRopeSag.Value;
                }
                return zdo.GetFloat(KeySag, 0.02f);
            }
        }

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }
            All.Add(this);
            m_registered = true;
            m_tube = new RopeTube("rope", transform);
            // Hidden until Redraw has a path to build.
            m_tube.Visible = false;
            m_width = MainConfig.ziplineRopeWidth.Value;
            // The first tie check waits 8 seconds and later ones come every 2.5, so with three
            // strikes a rope whose post is gone from the start is removed at about 8, 10.5 and 13
            // seconds, the last check.
            m_nextCheck = Time.time + 8f;
        }

        private void OnDestroy()
        {
            if (m_registered)
            {
                All.Remove(this);
            }
            m_tube?.Destroy();
        }

        private void Update()
        {
            try
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return;
                }
                ZDO zdo = m_nview.GetZDO();
                // A data change from any client bumps the revision, so every copy of the rope
                // reloads its path and redraws.
                if (zdo.DataRevision != m_revision)
                {
                    m_revision = zdo.DataRevision;
                    Reload(zdo);
                }
                // A width change in the config only redraws the existing path; the ZDO is not read
                // again.
                if (m_width != MainConfig.ziplineRopeWidth.Value)
                {
                    m_width = MainConfig.ziplineRopeWidth.Value;
                    Redraw();
                }
                if (Time.time >= m_nextCheck)
                {
                    m_nextCheck = Time.time + 2.5f;
                    if (m_nview.IsOwner())
                    {
                        CheckStillTied();
                    }
                }
            }
            catch (System.Exception e)
            {
                ZiplineMessages.LogDebug("Rope update failed: " + e.Message);
            }
        }

        private void Reload(ZDO zdo)
        {
            Vector3 a = zdo.GetVec3(KeyA, Vector3.zero);
            Vector3 b = zdo.GetVec3(KeyB, Vector3.zero);
            // A zero vector counts as an unset end, and ends less than 1 m apart (squared distance
            // under 1) give no path, which hides the rope.
            if (a == Vector3.zero || b == Vector3.zero || (a - b).sqrMagnitude < 1f)
            {
                Path = null;
            }
            else
            {
                Path = new RopePath(a, b, zdo.GetFloat(KeySag, 0.02f));
            }
            Redraw();
        }

        private void Redraw()
        {
            if (m_tube == null)
            {
                return;
            }
            if (Path == null)
            {
                m_tube.Visible = false;
                return;
            }
            Path.Fill(m_points);
            m_tube.Build(m_points, m_width);
        }

        // Who owns the rope pulls it down when a tie point disappears for
        // a while. Checks are spread out, so a post that only paused for a
        // moment does not lose its rope.
        private void CheckStillTied()
        {
            if (Path == null)
            {
                m_missingStrikes = 0;
                return;
            }
            // Either end missing counts as one strike; a check with both ends present clears the
            // count.
            if (IsEndMissing(Path.A) || IsEndMissing(Path.B))
            {
                m_missingStrikes++;
                if (m_missingStrikes >= 3)
                {
                    ZiplineMessages.LogInfo("Taking down a zipline rope whose post is gone.");
                    DestroyRope();
                }
            }
            else
            {
                m_missingStrikes = 0;
            }
        }

        // Only call end spots "missing" when the area is actually loaded,
        // so posts far away stay undetected instead of being mistaken for
        // a destroyed post.
        private static bool IsEndMissing(Vector3 point)
        {
            ZNetScene scene = ZNetScene.instance;
            // An area that is not loaded counts as tied, so distant posts never add strikes.
            if (scene == null || !scene.IsAreaReady(point))
            {
                return false;
            }
            return ZiplineAnchor.FindAt(point, EndTolerance) == null;
        }

        // Moves whichever rope end lies at one spot over to another.
        internal void MoveEnd(Vector3 from, Vector3 to)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
            ZDO zdo = m_nview.GetZDO();
            Vector3 a = zdo.GetVec3(KeyA, Vector3.zero);
            Vector3 b = zdo.GetVec3(KeyB, Vector3.zero);
            float tolerance = EndTolerance * EndTolerance;
            // Only one end moves: when both ends lie within tolerance of from, A is the one
            // replaced.
            if ((a - from).sqrMagnitude <= tolerance)
            {
                a = to;
            }
            else if ((b - from).sqrMagnitude <= tolerance)
            {
                b = to;
            }
            else
            {
                return;
            }
            // Both keys are written back, which changes the revision and makes every client reload
            // the path.
            zdo.Set(KeyA, a);
            zdo.Set(KeyB, b);
            // The object is moved to the midpoint of the new ends, matching where Spawn places a
            // fresh rope.
            Vector3 mid = (a + b) * 0.5f;
            transform.position = mid;
            zdo.SetPosition(mid);
            // The moved end now sits at a new spot, so strikes counted against the old one are
            // dropped.
            m_missingStrikes = 0;
        }

        internal void DestroyRope()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNetScene.instance == null)
            {
                return;
            }
            // Ownership is claimed before destroying, as MoveEnd also does before writing.
            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        internal static ZiplineRope Spawn(Vector3 a, Vector3 b)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(ZiplineSetup.RopePrefab);
            if (prefab == null)
            {
                ZiplineMessages.LogWarning("The zipline rope prefab is not registered.");
                return null;
            }
            // The rope object sits midway between its ends; the rope shape itself comes from the
            // ZDO keys.
            GameObject instance = Instantiate(prefab, (a + b) * 0.5f, Quaternion.identity);
            ZNetView nview = instance.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null)
            {
                return null;
            }
            ZDO zdo = nview.GetZDO();
            zdo.Set(KeyA, a);
            zdo.Set(KeyB, b);
            // The sag is copied from the config at spawn time, so later config changes leave
            // existing ropes as they are.
            zdo.Set(KeySag, MainConfig.ziplineRopeSag.Value);
            return instance.GetComponent<ZiplineRope>();
        }

        internal static bool Connects(Vector3 p, Vector3 q)
        {
            foreach (ZiplineRope rope in All)
            {
                RopePath path = rope.Path;
                // The order of p and q does not matter, and ropes whose ends are unset or too
                // close have no Path and are skipped.
                if (path != null && path.HasEnd(p, EndTolerance) && path.HasEnd(q, EndTolerance))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
