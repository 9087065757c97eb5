using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// The net built between two towers: a grid of nodes, column-major with index column * rows +
    /// row, whose top row follows the winch height and whose inner nodes are simulated by Verlet
    /// steps when the camera is close.
    /// </summary>
    internal sealed class ChainNet : MonoBehaviour
    {
        /// <summary>
        /// Every live net; entries are added at the end of a successful Setup and removed in
        /// OnDestroy.
        /// </summary>
        public static readonly List<ChainNet> All = new List<ChainNet>();

        /// <summary>
        /// Fractional extra length on every link, so a link at rest is never under tension: 0.008
        /// turns a 1.25 m gap into 1.26 m.
        /// </summary>
        private const float Slack = 0.008f;
        /// <summary>
        /// Thirty fixed simulation steps a second, whatever the frame rate.
        /// </summary>
        private const float StepTime = 1f / 30f;
        /// <summary>
        /// Serves both as the cap on steps per frame and as the number of constraint passes per
        /// step.
        /// </summary>
        private const int Iterations = 3;
        /// <summary>
        /// Beyond this many metres from the camera the ribbon mesh is drawn in place of the link
        /// geometry.
        /// </summary>
        private const float LinksWithin = 45f;
        private const float FarWidth = 0.09f;
        /// <summary>
        /// Ribbon width grows with distance: at 100 m it is 0.16 m, wider than the 0.09 m floor.
        /// </summary>
        private const float FarWidthPerMetre = 0.0016f;
        /// <summary>
        /// Ratio between one ribbon width and the next; widths are 0.09 * 1.25^n.
        /// </summary>
        private const float FarStep = 1.25f;
        /// <summary>
        /// Metres around the span within which the walkable boxes are switched on.
        /// </summary>
        private const float ClimbReach = 3f;
        private const float BarrierThickness = 0.8f;
        private const int MaxRows = 32;
        /// <summary>
        /// Node budget for the whole grid; with 65 columns a column gets at most 1100 / 65 - 1 = 15
        /// links.
        /// </summary>
        private const int MaxNodes = 1100;
        private static readonly int s_vehicleMask = LayerMask.GetMask("vehicle");
        private enum Detail { Simulated, Held, Hidden }
        /// <summary>
        /// Stopwatch ticks and frames summed over every net in LateUpdate, for measuring average
        /// cost.
        /// </summary>
        public static long CostTicks;
        public static long CostFrames;

        public float ShownHeight => m_height;
        public bool Blocked { get; private set; }
        public ChainTower Master => m_master;
        public ChainTower Partner => m_partner;
        public float Span => m_width;
        public int Columns => m_columns;
        public int Rows => m_rows;
        public int Links { get; private set; }
        public int Segments => m_boxes.Length;
        public float Travel { get; private set; }
        public string DetailName => m_detail.ToString();
        /// <summary>
        /// Only the lower of the two results is returned.
        /// </summary>
        public float BarrierTop { get { BarrierTops(out float lowest, out float highest); return lowest; } }
        public float WaterLevel => m_water;

        private ChainTower m_master;
        private ChainTower m_partner;
        private Vector3 m_portA, m_portB;
        private float m_width, m_water;
        private int m_columns, m_rows, m_farStep = -1;

        // Heights along the span. Column 0 and the last are pinned to the towers; every other column
        // rests on the ground beneath it, so the chain follows the land over a valley and lifts again
        // where the foundations need clearance.
        private float[] m_ground = new float[0];
        private float[] m_bottom = new float[0];
        private float[] m_top = new float[0];
        private float[] m_low = new float[0];

        // One bead on every link. A single simulation drives them all.
        private Vector3[] m_rest = new Vector3[0];
        private Vector3[] m_pos = new Vector3[0];
        private Vector3[] m_prev = new Vector3[0];
        private Vector3[] m_held = new Vector3[0];
        private bool[] m_pinned = new bool[0];
        private float[] m_restHorizontal = new float[0];
        // The last good orientation of every link, kept when a link has no usable direction.
        private Quaternion[] m_vertical = new Quaternion[0];
        private Quaternion[] m_horizontal = new Quaternion[0];
        private Transform[] m_bones = new Transform[0];

        // Two meshes share one set of bones: one of real geometry for the links close by, another of
        // flat ribbons that stand for them at a distance.
        private SkinnedMeshRenderer m_renderer;
        private Mesh m_mesh;
        private SkinnedMeshRenderer m_farRenderer;
        private Mesh m_farMesh;

        // One kinematic body with a solid box down the middle of every gap.
        private Rigidbody m_body;
        private BoxCollider[] m_boxes = new BoxCollider[0];
        private BoxCollider[] m_hitboxes = new BoxCollider[0];
        private BoxCollider[] m_climbBoxes = new BoxCollider[0];
        private bool m_climbable;
        private float[] m_segmentTop = new float[0];
        private float[] m_segmentLeft = new float[0];
        private float[] m_segmentRight = new float[0];
        private float m_drop;
        private NetBarrier m_barrier;

        private float m_height;
        private float m_blockedUntil;
        private float m_simClock;
        private float m_time;
        private Detail m_detail = Detail.Simulated;
        private bool m_posed;

        /// <summary>
        /// Returns null when the towers stand less than 1 m apart horizontally; the object created
        /// for the net is then destroyed.
        /// </summary>
        public static ChainNet Create(ChainTower master, ChainTower partner)
        {
            GameObject gameObject = new GameObject("CWChain_Net");
            ChainNet result = gameObject.AddComponent<ChainNet>();
            if (!result.Setup(master, partner))
            {
                Destroy(gameObject);
                return null;
            }
            return result;
        }

        /// <summary>
        /// True only for the same two towers with both ports within 0.1 m (0.01 squared) of where
        /// the net was built.
        /// </summary>
        public bool Fits(ChainTower master, ChainTower partner)
        {
            return master == m_master && partner == m_partner
                && (master.Port - m_portA).sqrMagnitude < 0.01f && (partner.Port - m_portB).sqrMagnitude < 0.01f;
        }

        /// <summary>
        /// Grid, meshes and barrier are all sized here, once; if a port moves, the net has to be
        /// built again.
        /// </summary>
        private bool Setup(ChainTower master, ChainTower partner)
        {
            m_master = master;
            m_partner = partner;
            m_portA = master.Port;
            m_portB = partner.Port;

            Vector3 flat = m_portB - m_portA;
            flat.y = 0f;
            m_width = flat.magnitude;
            if (m_width < 1f)
            {
                return false;
            }

            // X runs from one tower to the other everywhere below.
            flat /= m_width;
            // Local X points along the span, local Z across it and Y up, so every local height
            // below is relative to port A.
            transform.SetPositionAndRotation(m_portA, Quaternion.LookRotation(Vector3.Cross(flat, Vector3.up), Vector3.up));
            // Falls back to a water level of 30 when no zone system exists.
            m_water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // The span is built of at most 64 gaps.
            float spacing = ChainSettings.MeshSpacing;
            // A 20 m span at 1.25 m spacing gives 16 gaps and 17 columns, with at least 2 gaps.
            int gaps = Mathf.Clamp(Mathf.RoundToInt(m_width / spacing), 2, 64);
            m_columns = gaps + 1;
            m_ground = new float[m_columns];
            m_bottom = new float[m_columns];
            m_top = new float[m_columns];
            m_low = new float[m_columns];

            Travel = 0f;
            float deepest = 0f;
            // Mid-span sag of 3.5% of the span, at most 1.5 m: 0.7 m for a 20 m span.
            float sag = Mathf.Min(1.5f, m_width * 0.035f);
            // The raised net may not sag below the water, so it stays above it from end to end.
            float clearWater = m_water + ChainSettings.RaisedClearance;
            for (int column = 0; column < m_columns; column++)
            {
                float fraction = (float)column / gaps;
                float ground = Ground(m_portA + flat * (m_width * fraction));
                float target = Mathf.Lerp(m_portA.y, m_portB.y, fraction);
                // A parabolic dip of sag * 4 * f * (1 - f), deepest at the middle; it never takes
                // the top below the water clearance unless the straight line between ports is
                // already lower.
                float raised = column == 0 ? m_portA.y : column == gaps ? m_portB.y
                    : Mathf.Max(target - sag * 4f * fraction * (1f - fraction), Mathf.Min(target, clearWater));
                // Whatever the water, the top stays at least 0.3 m above the ground.
                raised = Mathf.Max(raised, ground + 0.3f);
                // The bottom wire lies just above the land.
                float lowered = Mathf.Min(raised - 0.3f, ground + 0.1f);
                // Lowered, the top comes down to within 0.25 m of the bottom wire, except at the
                // pinned end columns.
                float running = column == 0 || column == gaps ? raised : Mathf.Min(raised, lowered + 0.25f);
                m_ground[column] = ground - m_portA.y;
                m_top[column] = raised - m_portA.y;
                m_bottom[column] = lowered - m_portA.y;
                m_low[column] = running - m_portA.y;
                deepest = Mathf.Max(deepest, raised - lowered);
                // Travel is the largest distance the top moves between lowered and raised.
                Travel = Mathf.Max(Travel, raised - running);
            }

            // The number of rows is capped so the whole net stays within the node budget.
            int linksPerColumn = Mathf.Max(2, Mathf.Min(MaxRows, MaxNodes / m_columns - 1));
            // Rows follow the deepest gap between the wires: 6 m at 1.25 m spacing gives
            // ceil(4.55) = 5 links and 6 rows, at least 3 rows.
            int rows = Mathf.Clamp(Mathf.CeilToInt(deepest / spacing - 1f / 4f), 2, linksPerColumn) + 1;
            m_rows = rows;
            int nodes = m_columns * m_rows;

            m_rest = new Vector3[nodes];
            m_pos = new Vector3[nodes];
            m_prev = new Vector3[nodes];
            m_held = new Vector3[nodes];
            m_pinned = new bool[nodes];
            m_vertical = new Quaternion[nodes];
            m_horizontal = new Quaternion[nodes];
            m_restHorizontal = new float[nodes];

            int last = rows - 1;
            for (int column = 0; column < m_columns; column++)
            {
                float x = m_width * column / gaps;
                for (int row = 0; row < rows; row++)
                {
                    int node = column * rows + row;
                    // Row 0 is at the ground and the last row at the top; rows between are spaced
                    // evenly between the two wires.
                    m_rest[node] = new Vector3(x, Mathf.Lerp(m_bottom[column], m_top[column], (float)row / last), 0f);
                    // The bottom row, the top row and both end columns are pinned; the top row is
                    // driven by the winch in Step rather than simulated.
                    m_pinned[node] = row == 0 || row == last || column == 0 || column == gaps;
                    m_vertical[node] = m_horizontal[node] = Quaternion.identity;
                }
            }
            // Every horizontal link gets its resting length plus a little slack.
            for (int column = 0; column + 1 < m_columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    m_restHorizontal[column * rows + row] = Vector3.Distance(m_rest[column * rows + row], m_rest[(column + 1) * rows + row]) * (1f + Slack);
                }
            }

            BuildMesh();
            BuildBarrier(flat);
            // Height is a fraction from 0 (lowered) to 1 (raised).
            m_height = m_master.Height();
            // A net with a ship already in the way starts lowered.
            if (m_height > 0f && ShipInTheWay(0f, m_height))
            {
                m_height = 0f;
            }
            HeldPose(m_pos);
            // Matching previous and current positions gives the Verlet step zero velocity at the
            // start.
            System.Array.Copy(m_pos, m_prev, nodes);
            WriteBones();
            // Teleport, because the body has no earlier position to sweep from.
            PlaceBarrier(true);
            All.Add(this);
            Jotunn.Logger.LogInfo($"net {m_master.Id:X} -> {m_partner.Id:X}: span {m_width:F1} m, {m_columns}x{m_rows} nodes, {Links} links, {m_mesh.vertexCount} vertices, height {m_height:F2}, top chain {m_portA.y + Min(m_top):F1}..{m_portA.y + Max(m_top):F1}, bottom {m_portA.y + Min(m_bottom):F1}..{m_portA.y + Max(m_bottom):F1}, the winch moves it {Travel:F1} m, barrier sinks {m_drop:F1} m");
            return true;
        }

        /// <summary>
        /// Expects a zone system; ZoneSystem.instance is dereferenced with no null check.
        /// </summary>
        private static float Ground(Vector3 at)
        {
            return ZoneSystem.instance.GetGroundHeight(at);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (m_mesh != null) Destroy(m_mesh);
            if (m_farMesh != null) Destroy(m_farMesh);
        }

        /// <summary>
        /// Bone i carries the vertical link of node i and bone nodes + i its horizontal link; both
        /// must stay in this order for the mesh built from the same nodes.
        /// </summary>
        private void BuildMesh()
        {
            // A bone per node for the vertical links, then one per node for the horizontal ones.
            int nodes = m_rest.Length;
            m_bones = new Transform[nodes * 2];
            for (int bone = 0; bone < nodes * 2; bone++)
            {
                Transform made = new GameObject((bone < nodes ? "v" : "h") + (bone % nodes)).transform;
                made.SetParent(transform, false);
                made.localPosition = m_rest[bone % nodes];
                m_bones[bone] = made;
            }

            int links;
            m_mesh = NetMesh.Build(m_rest, m_columns, m_rows, out links);
            Links = links;

            GameObject holder = new GameObject("links");
            holder.layer = LayerMask.NameToLayer("piece");
            holder.transform.SetParent(transform, false);
            m_renderer = holder.AddComponent<SkinnedMeshRenderer>();
            m_renderer.sharedMesh = m_mesh;
            m_renderer.bones = m_bones;
            m_renderer.rootBone = transform;
            m_renderer.sharedMaterial = ChainMaterials.Chain;
            // With updateWhenOffscreen off, culling relies only on the fixed local bounds set
            // below.
            m_renderer.updateWhenOffscreen = false;
            // Fixed bounds covering everywhere the net can go, from below the ground to above the
            // top wire.
            float low = Mathf.Min(Min(m_ground), Min(m_bottom)) - 2f;
            float high = Max(m_top) + 1.5f;
            // 6 m deep across the span, so sideways sway stays inside the bounds.
            m_renderer.localBounds = new Bounds(new Vector3(m_width * 0.5f, (low + high) * 0.5f, 0f), new Vector3(m_width + 2f, high - low, 6f));

            // The far renderer shares the bones and culls with the same bounds, so the two are always
            // showing the same net. It is switched on and off from Update rather than here.
            GameObject farHolder = new GameObject("links_far");
            farHolder.layer = holder.layer;
            farHolder.transform.SetParent(transform, false);
            m_farRenderer = farHolder.AddComponent<SkinnedMeshRenderer>();
            m_farRenderer.bones = m_bones;
            m_farRenderer.rootBone = transform;
            m_farRenderer.sharedMaterial = ChainMaterials.Chain;
            m_farRenderer.updateWhenOffscreen = false;
            m_farRenderer.localBounds = m_renderer.localBounds;
            m_farRenderer.enabled = false;
        }

        private void BuildBarrier(Vector3 along)
        {
            m_boxes = new BoxCollider[m_columns - 1];
            m_hitboxes = new BoxCollider[m_columns - 1];
            m_climbBoxes = new BoxCollider[m_columns - 1];
            m_segmentTop = new float[m_columns - 1];
            m_segmentLeft = new float[m_columns - 1];
            m_segmentRight = new float[m_columns - 1];

            GameObject holder = new GameObject("barrier");
            holder.layer = LayerMask.NameToLayer("blocker");
            holder.transform.SetParent(transform, false);

            // One kinematic body carrying a box per gap, so the whole barrier moves as one.
            m_body = holder.AddComponent<Rigidbody>();
            m_body.isKinematic = true;
            m_body.useGravity = false;
            // Speculative detection lets the moving barrier push ships rather than pass through
            // them.
            m_body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            int blocker = LayerMask.NameToLayer("blocker");
            int hitbox = LayerMask.NameToLayer("hitbox");
            // 'static_solid' is what a walkable floor is made of.
            int walkable = LayerMask.NameToLayer("static_solid");

            // A solid sheet sits in every gap between the wires, reaching below the ground. The whole
            // barrier sinks together as the net is lowered.
            m_drop = 0f;
            for (int box = 0; box < m_columns - 1; box++)
            {
                float left = m_width * box / (m_columns - 1);
                float right = m_width * (box + 1) / (m_columns - 1);
                // The deepest point under this gap, reading the terrain in the middle as well as at
                // both columns, so the bottom of the sheet is never above ground.
                float deep = Mathf.Min(Ground(m_portA + along * ((left + right) * 0.5f)) - m_portA.y,
                    Mathf.Min(m_ground[box], m_ground[box + 1]));
                float topEnd = Mathf.Min(m_top[box], m_top[box + 1]);
                // The sheet reaches 1.5 m below the lowest ground under the gap.
                float bottom = deep - 1.5f;
                m_segmentTop[box] = topEnd;
                m_segmentLeft[box] = left;
                m_segmentRight[box] = right;
                // Drop is how far the sheets must sink for every top to go 0.6 m below its ground;
                // the largest over all gaps is used.
                m_drop = Mathf.Max(m_drop, topEnd - (deep - 0.6f));

                GameObject boxObject = new GameObject("box" + box);
                boxObject.layer = blocker;
                boxObject.transform.SetParent(holder.transform, false);
                boxObject.transform.localPosition = new Vector3((left + right) * 0.5f, (topEnd + bottom) * 0.5f, 0f);
                BoxCollider solid = boxObject.AddComponent<BoxCollider>();
                // 0.1 m wider than the gap so neighbouring boxes overlap and leave no seam.
                solid.size = new Vector3(right - left + 0.1f, topEnd - bottom, BarrierThickness);
                m_boxes[box] = solid;
                // A second collider on layer 'hitbox', so the net can be struck.
                GameObject hitObject = new GameObject("hitbox");
                hitObject.layer = hitbox;
                hitObject.transform.SetParent(boxObject.transform, false);
                m_hitboxes[box] = hitObject.AddComponent<BoxCollider>();
                m_hitboxes[box].size = solid.size;

                // And in the layer the game puts everything that may be walked on, switched on only
                // while the player is within reach of the wires.
                GameObject climb = new GameObject("climb");
                climb.layer = walkable;
                climb.transform.SetParent(boxObject.transform, false);
                m_climbBoxes[box] = climb.AddComponent<BoxCollider>();
                m_climbBoxes[box].size = solid.size;
                m_climbBoxes[box].enabled = false;
            }
            // Clamped at zero so the barrier never rises when the net is lowered.
            m_drop = Mathf.Max(0f, m_drop);

            m_barrier = holder.AddComponent<NetBarrier>();
            m_barrier.Net = this;
        }

        /// <summary>
        /// At height 0.5 with a 4 m drop the sheets sit 2 m lower.
        /// </summary>
        private Vector3 BarrierOffset()
        {
            // The barrier sinks by its full drop when the net is fully lowered.
            return new Vector3(0f, -(1f - m_height) * m_drop, 0f);
        }

        private void PlaceBarrier(bool teleport)
        {
            Vector3 world = transform.TransformPoint(BarrierOffset());
            // An inactive body cannot be moved by MovePosition, so its position is set directly.
            if (teleport || !m_body.gameObject.activeInHierarchy)
            {
                m_body.transform.position = world;
                m_body.position = world;
                return;
            }
            m_body.MovePosition(world);
        }

        /// <summary>
        /// The winch moves the height here, on the physics clock, so the barrier and the ship test
        /// agree with the physics step.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_master == null || m_partner == null)
            {
                return;
            }

            float wanted = m_master.Height();
            float dt = Time.fixedDeltaTime;
            Blocked = false;
            // A tolerance of 0.0001 keeps the height from wobbling around its target.
            if (wanted > m_height + 0.0001f)
            {
                // dt * 2 / Duration raises the full 0..1 range in half the tower's stated
                // duration.
                float next = Mathf.MoveTowards(m_height, wanted, dt * 2f / m_master.Duration(raising: true));
                // A ship in the way is not lifted: the net waits until the hull has passed.
                if (Time.time < m_blockedUntil || ShipInTheWay(m_height, next))
                {
                    // Once blocked, the net stays blocked for a full second before the box test
                    // runs again.
                    if (Time.time >= m_blockedUntil)
                    {
                        // The test costs a box check per gap, so it is not repeated for a second.
                        m_blockedUntil = Time.time + 1f;
                    }
                    Blocked = true;
                }
                else
                {
                    m_height = next;
                }
            }
            else if (wanted < m_height - 0.0001f)
            {
                m_height = Mathf.MoveTowards(m_height, wanted, dt * 2f / m_master.Duration(raising: false));
            }
            else
            {
                m_height = wanted;
            }
            PlaceBarrier(false);
        }

        /// <summary>
        /// Checks the band that every sheet's top would sweep moving from one height to the other;
        /// sheets whose new top stays more than 3 m below the water are skipped.
        /// </summary>
        private bool ShipInTheWay(float from, float to)
        {
            float dry = m_water - m_portA.y;
            for (int box = 0; box < m_boxes.Length; box++)
            {
                float now = m_segmentTop[box] - (1f - from) * m_drop;
                float next = m_segmentTop[box] - (1f - to) * m_drop;
                if (next < dry - 3f)
                {
                    continue;
                }
                Vector3 centre = transform.TransformPoint(new Vector3((m_segmentLeft[box] + m_segmentRight[box]) * 0.5f, (next + now) * 0.5f, 0f));
                // Half height at least 0.05 m, padded by 0.1 m, so a zero-length move still tests
                // a thin slab.
                Vector3 half = new Vector3((m_segmentRight[box] - m_segmentLeft[box]) * 0.5f, Mathf.Max(0.05f, (next - now) * 0.5f + 0.1f), 0.5f);
                if (Physics.CheckBox(centre, half, transform.rotation, s_vehicleMask, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            if (m_master == null || m_partner == null)
            {
                return;
            }
            Camera camera = Utils.GetMainCamera();
            float distance = camera != null ? DistanceToSpan(camera.transform.position) : float.MaxValue;
            Detail wanted = distance > ChainSettings.DrawDistance ? Detail.Hidden
                : distance > ChainSettings.SimulationDistance ? Detail.Held : Detail.Simulated;
            if (wanted != m_detail)
            {
                // Coming back in, the simulation resumes from the current pose at rest.
                if (wanted == Detail.Simulated)
                {
                    // Setting previous to current removes any velocity left over from the held
                    // pose.
                    System.Array.Copy(m_pos, m_prev, m_pos.Length);
                }
                m_detail = wanted;
                // Forces the next held pose to be written even when nothing moves.
                m_posed = false;
            }
            bool far = wanted != Detail.Hidden && distance > LinksWithin;
            if (far)
            {
                UpdateFarMesh(distance);
            }
            m_renderer.enabled = wanted != Detail.Hidden && !far;
            m_farRenderer.enabled = far;
            UpdateClimbable();
        }

        private void UpdateFarMesh(float distance)
        {
            // The ribbon mesh is rebuilt wider as the net gets further away, in whole steps, so it is
            // rebuilt only when a step is crossed rather than every frame.
            int wanted = Mathf.CeilToInt(Mathf.Log(Mathf.Max(FarWidth, distance * FarWidthPerMetre) / FarWidth, FarStep) - 0.001f);
            if (wanted == m_farStep)
            {
                return;
            }
            m_farStep = wanted;
            if (m_farMesh != null) Destroy(m_farMesh);
            m_farMesh = NetMesh.BuildFar(m_rest, m_columns, m_rows, FarWidth * Mathf.Pow(FarStep, wanted));
            m_farRenderer.sharedMesh = m_farMesh;
        }

        private void UpdateClimbable()
        {
            // Close to the net keeps its walkable face switched on, so the player can jump off a ship
            // and catch it on the way down.
            Player player = Player.m_localPlayer;
            bool near = false;
            // A net lowered to within 0.02 of its travel offers nothing to stand on.
            if (player != null && m_height > 0.02f)
            {
                Vector3 local = transform.InverseTransformPoint(player.transform.position);
                // Measured in the net's own frame: within 3 m across the span and no more than 3 m
                // past either end.
                near = Mathf.Abs(local.z) < ClimbReach && local.x > -ClimbReach && local.x < m_width + ClimbReach;
            }
            // Colliders are toggled only when the state changes.
            if (near != m_climbable)
            {
                m_climbable = near;
                foreach (BoxCollider box in m_climbBoxes)
                {
                    box.enabled = near;
                }
            }
        }

        private void LateUpdate()
        {
            if (m_master == null || m_partner == null)
            {
                return;
            }
            long before = System.Diagnostics.Stopwatch.GetTimestamp();
            UpdateLooks();
            CostTicks += System.Diagnostics.Stopwatch.GetTimestamp() - before;
            CostFrames++;
        }

        private void UpdateLooks()
        {
            // Frame time is capped at 0.1 s so a stall does not throw the pose.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            m_time += dt;

            switch (m_detail)
            {
                case Detail.Hidden:
                    return;
                case Detail.Held:
                {
                    // At this range the net is not simulated: it is eased towards straight lines
                    // between its top and bottom wires.
                    HeldPose(m_held);
                    float movement = 0f;
                    // Frame-rate independent easing: about 5% of the remaining gap at 60 fps.
                    float blend = 1f - Mathf.Exp(-dt * 3f);
                    for (int node = 0; node < m_pos.Length; node++)
                    {
                        Vector3 eased = Vector3.Lerp(m_pos[node], m_held[node], blend);
                        movement = Mathf.Max(movement, (eased - m_pos[node]).sqrMagnitude);
                        m_pos[node] = eased;
                        // Previous is kept equal to current so a switch back to simulation carries
                        // no velocity.
                        m_prev[node] = eased;
                    }
                    if (movement <= 0.000001f && m_posed)
                    {
                        return;
                    }
                    WriteBones();
                    // Held poses stop being written once movement drops below 1 mm a frame.
                    m_posed = movement <= 0.000001f;
                    return;
                }
                default:
                    break;
            }

            m_simClock += dt;
            // Fixed steps, at most three a frame.
            int steps = 0;
            while (m_simClock >= StepTime && steps < Iterations)
            {
                m_simClock -= StepTime;
                Step(StepTime);
                steps++;
            }
            // Time that could not be caught up is dropped.
            if (m_simClock > StepTime)
            {
                m_simClock = 0f;
            }
            if (steps > 0)
            {
                WriteBones();
            }
        }

        private float TopNow(int column)
        {
            // Height 0 gives the lowered top, height 1 the raised top.
            return Mathf.Lerp(m_low[column], m_top[column], m_height);
        }

        private float BottomNow(int column)
        {
            // The bottom wire does not move with the winch.
            return m_bottom[column];
        }

        private void HeldPose(Vector3[] into)
        {
            int last = m_rows - 1;
            for (int column = 0; column < m_columns; column++)
            {
                float top = TopNow(column);
                float bottom = BottomNow(column);
                for (int row = 0; row < m_rows; row++)
                {
                    into[column * m_rows + row] = new Vector3(m_rest[column * m_rows + row].x, Mathf.Lerp(bottom, top, (float)row / last), 0f);
                }
            }
        }

        /// <summary>
        /// One Verlet step: drive the top row, integrate the free nodes, then repeat the length and
        /// ground constraints.
        /// </summary>
        private void Step(float dt)
        {
            int last = m_rows - 1, lastX = m_columns - 1;
            float dryAt = m_water - m_portA.y;
            float dt2 = dt * dt;

            for (int column = 1; column < lastX; column++)
            {
                // Both end columns are left out; they stay on their rest positions from the held
                // pose.
                int node = column * m_rows + last;
                m_pos[node] = new Vector3(m_rest[node].x, TopNow(column), 0f);
            }

            for (int node = 0; node < m_pos.Length; node++)
            {
                if (m_pinned[node])
                {
                    continue;
                }
                Vector3 pos = m_pos[node];
                bool wet = pos.y < dryAt;
                float damping = wet ? 0.88f : 0.95f;
                // Under water gravity is reduced to 8.5347 in place of 9.81.
                float gravity = wet ? -8.5347f : -9.81f;
                // Under water the current sways the net gently from side to side.
                float sway = wet ? 0.12f * Mathf.Sin(m_time * 0.5f + pos.x * 0.3f) : 0f;
                Vector3 carried = (pos - m_prev[node]) * damping;
                m_prev[node] = pos;
                m_pos[node] = pos + carried + new Vector3(0f, gravity, sway) * dt2;
            }

            for (int i = 0; i < Iterations; i++)
            {
                for (int column = 0; column < m_columns; column++)
                {
                    // Vertical links shorten as the net is lowered, so their length is recomputed
                    // each pass from the current top.
                    float length = Mathf.Max(0.01f, TopNow(column) - BottomNow(column)) / last * (1f + Slack);
                    for (int row = 0; row < last; row++)
                    {
                        Constrain(column * m_rows + row, column * m_rows + row + 1, length);
                    }
                }
                for (int column = 0; column + 1 < m_columns; column++)
                {
                    // Pinned top and bottom rows are left out.
                    for (int row = 1; row < last; row++)
                    {
                        Constrain(column * m_rows + row, (column + 1) * m_rows + row, m_restHorizontal[column * m_rows + row]);
                    }
                }
                // Inner nodes are kept just above the ground beneath their column.
                for (int column = 1; column + 1 < m_columns; column++)
                {
                    // 0.08 m above the ground, applied after the links so the links cannot pull a
                    // node back into the ground.
                    float blocked = m_ground[column] + 0.08f;
                    for (int row = 1; row < last; row++)
                    {
                        int node = column * m_rows + row;
                        if (m_pos[node].y < blocked)
                        {
                            m_pos[node].y = blocked;
                        }
                    }
                }
            }
        }

        private void Constrain(int a, int b, float length)
        {
            // A link only resists being stretched; shorter than its length, it is left alone.
            Vector3 delta = m_pos[b] - m_pos[a];
            float sqrDistance = delta.sqrMagnitude;
            // Squared lengths are compared, so the square root is taken only when a link is
            // overstretched.
            if (sqrDistance <= length * length)
            {
                return;
            }
            bool pinnedA = m_pinned[a], pinnedB = m_pinned[b];
            if (pinnedA && pinnedB)
            {
                return;
            }
            float current = Mathf.Sqrt(sqrDistance);
            // The overstretch along the link: a 1.5 m gap held to 1.26 m gives a correction of
            // 0.24 m, split between the two ends when neither is pinned.
            Vector3 correction = delta * ((current - length) / current);
            if (pinnedA)
            {
                m_pos[b] -= correction;
            }
            else if (pinnedB)
            {
                m_pos[a] += correction;
            }
            else
            {
                correction *= 0.5f;
                m_pos[a] += correction;
                m_pos[b] -= correction;
            }
        }

        private void WriteBones()
        {
            int last = m_rows - 1, lastX = m_columns - 1;
            int nodes = m_pos.Length;
            for (int column = 0; column < m_columns; column++)
            {
                for (int row = 0; row < m_rows; row++)
                {
                    int node = column * m_rows + row;
                    // Vertical links follow their column; horizontal ones follow their row.
                    Vector3 direction = m_pos[column * m_rows + Mathf.Min(row + 1, last)] - m_pos[column * m_rows + Mathf.Max(row - 1, 0)];
                    if (direction.sqrMagnitude > 0.000000001f)
                    {
                        direction.Normalize();
                        // The facing is the across-span axis with its component along the link
                        // removed, so the link's up stays along the chain.
                        Vector3 normal = Vector3.forward - direction * direction.z;
                        // A link nearly along Z keeps its last orientation, since LookRotation has
                        // no usable forward there.
                        if (normal.sqrMagnitude > 0.0001f)
                        {
                            m_vertical[node] = Quaternion.LookRotation(normal, direction);
                        }
                    }
                    direction = m_pos[Mathf.Min(column + 1, lastX) * m_rows + row] - m_pos[Mathf.Max(column - 1, 0) * m_rows + row];
                    if (direction.sqrMagnitude > 0.000000001f)
                    {
                        direction.Normalize();
                        Vector3 normal = Vector3.up - direction * direction.y;
                        if (normal.sqrMagnitude > 0.0001f)
                        {
                            m_horizontal[node] = Quaternion.LookRotation(Vector3.Cross(direction, normal), normal);
                        }
                    }

                    m_bones[node].SetLocalPositionAndRotation(m_pos[node], m_vertical[node]);
                    m_bones[nodes + node].SetLocalPositionAndRotation(m_pos[node], m_horizontal[node]);
                }
            }
        }

        /// <summary>
        /// Each tower receives its own copy of the hit scaled by the share, so at 0.5 the two
        /// towers together take the full hit.
        /// </summary>
        public void TakeHit(HitData hit)
        {
            if (ChainSettings.Invulnerable)
            {
                return;
            }
            float share = ChainSettings.DamageToTowers;
            if (share <= 0f)
            {
                return;
            }
            foreach (ChainTower tower in new ChainTower[] { m_master, m_partner })
            {
                if (tower == null || tower.Wear == null || !tower.Valid)
                {
                    continue;
                }
                HitData cut = hit.Clone();
                cut.m_damage.Modify(share);
                tower.Wear.Damage(cut);
            }
        }

        public float DistanceToSpan(Vector3 point)
        {
            Vector3 a = m_portA, b = m_portB - a;
            // Clamped to the segment between the ports, so points beyond an end are measured to
            // that port.
            float along = Mathf.Clamp01(Vector3.Dot(point - a, b) / Mathf.Max(0.0001f, b.sqrMagnitude));
            return Vector3.Distance(point, a + b * along);
        }

        public void BarrierTops(out float lowest, out float highest)
        {
            // The sheets have sunk by the barrier's current offset.
            float drop = BarrierOffset().y;
            lowest = m_portA.y + Min(m_segmentTop) + drop;
            highest = m_portA.y + Max(m_segmentTop) + drop;
        }

        public Vector3 NodeWorld(int column, int row)
        {
            return transform.TransformPoint(m_pos[column * m_rows + row]);
        }

        /// <summary>The largest sideways displacement of any free link, and that of the node in the middle.</summary>
        public void Sway(out float largest, out float middle)
        {
            largest = 0f;
            for (int node = 0; node < m_pos.Length; node++)
            {
                if (!m_pinned[node])
                {
                    largest = Mathf.Max(largest, Mathf.Abs(m_pos[node].z));
                }
            }
            // Sign is kept for the middle node, unlike the largest.
            middle = m_pos[(m_columns / 2) * m_rows + m_rows / 2].z;
        }

        public float LargestTwist()
        {
            // How far the most tilted horizontal link has turned away from upright.
            float largest = 0f;
            for (int bone = 0; bone < m_horizontal.Length; bone++)
            {
                largest = Mathf.Max(largest, Vector3.Angle(m_horizontal[bone] * Vector3.up, Vector3.up));
            }
            return largest;
        }

        private static float Min(float[] values)
        {
            float value = float.MaxValue;
            foreach (float item in values)
            {
                value = Mathf.Min(value, item);
            }
            return value;
        }

        private static float Max(float[] values)
        {
            float value = float.MinValue;
            foreach (float item in values)
            {
                value = Mathf.Max(value, item);
            }
            return value;
        }
    }
}
