/*
 * Builds an organ cannon from a piece whose "barrels" child holds barrel meshes. Setup turns the
 * model so the barrels face +z, wraps every child in a yaw neck centred on the wheels, and adds a
 * pitch body, an eye and placeholder objects. It then finds one muzzle per barrel and adds a
 * vanilla Turret set from constants, the vanilla turret and config. At runtime the Turret handles
 * aiming and timing, while a Harmony prefix diverts its shot to FireVolley, which fires several
 * balls from barrels in turn. A static list of live turrets and the stored prefab let a change in
 * the range setting's config section reach every cannon.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified;

// Turns a piece with a 'barrels' child of barrel meshes into an organ cannon by giving it a Turret.
internal sealed class OrganCannon : MonoBehaviour
{
    public const string PrefabName = "mm_corewood_organ_cannon";

    /// <summary>
    /// This must equal the ball's m_ammoType set in CannonBall.Add, since the turret only takes
    /// ammo of this type.
    /// </summary>
    public const string AmmoType = "$ammo_mm_cannonball";

    private const string BarrelsChild = "barrels";
    private const string WheelName = "wheel";

    // Clears the muzzle meshes, so nothing is fired inside geometry the cannon owns.
    private const float MuzzleClearance = 0.2f;

    // Vertices within this depth of a barrel's tip count as its mouth.
    private const float MouthDepth = 0.05f;

    /// <summary>
    /// These five values are copied unchanged into the Turret's look, turn and scan fields in
    /// Setup.
    /// </summary>
    private const float LookAcceleration = 8f;
    private const float LookDeacceleration = 8f;
    private const float LookMinDegreesDelta = 0.01f;
    private const float TurnRate = 60f;
    private const float SweepTime = 8f;

    // Shared so a change of the range config reaches the cannons already placed.
    private static readonly List<Turret> s_turrets = new();

    // The prefab the placed cannons are cloned from.
    private static GameObject? s_prefab;

    /// <summary>
    /// Muzzle points in neck space, sorted left to right by x in Setup. m_nextBarrel indexes into
    /// this list.
    /// </summary>
    public List<Vector3> m_muzzles = new();

    private Turret? m_turret;
    /// <summary>
    /// The index persists across volleys, so with 4 barrels and volleys of 2, one volley fires
    /// barrels 0 and 1 and the next fires 2 and 3.
    /// </summary>
    private int m_nextBarrel;

    private void Awake()
    {
        // Setup adds OrganCannon before Turret, so only a Turret already present when Awake runs
        // is tracked.
        m_turret = GetComponent<Turret>();
        if (m_turret)
        {
            s_turrets.Add(m_turret);
        }
    }

    private void OnDestroy()
    {
        // When no turret was found, removing null matches nothing and leaves the list unchanged.
        s_turrets.Remove(m_turret!);
    }

    // Fires a volley of balls, one from each barrel in turn, in place of vanilla's single bolt.
    private void FireVolley()
    {
        Turret turret = m_turret!;
        ZDO? zdo = turret.m_nview.GetZDO();
        Transform neck = turret.m_turretNeck.transform;
        Transform body = turret.m_turretBody.transform;

        Transform eye = turret.m_eye.transform;
        turret.m_shootEffect.Create(eye.position, eye.rotation);
        zdo.Set(ZDOVars.s_lastAttack, (float)ZNet.instance.GetTimeSeconds());

        // The ammo is looked up before the checks below, so m_lastAmmo is updated and the shoot
        // effect has already played even when nothing is fired.
        turret.m_lastAmmo = turret.GetAmmoItem();
        ItemDrop.ItemData? ammo = turret.m_lastAmmo;
        if (ammo == null || !ammo.m_shared.m_attack.m_attackProjectile || m_muzzles.Count == 0)
        {
            return;
        }

        int inStock = zdo.GetInt(ZDOVars.s_ammo);
        // With a volley size of 4, 3 balls in stock and 6 barrels, 3 balls are fired and the stock
        // drops to 0. With no stock the loop does not run.
        int volley = Mathf.Min(MainConfig.cannonVolleySize.Value, inStock, m_muzzles.Count);
        zdo.Set(ZDOVars.s_ammo, inStock - volley);

        float spread = ammo.m_shared.m_attack.m_projectileAccuracy;
        for (int i = 0; i < volley; i++)
        {
            // Muzzles are stored in neck space, so they follow the gun's yaw.
            Vector3 pos = neck.TransformPoint(m_muzzles[m_nextBarrel]);
            m_nextBarrel = (m_nextBarrel + 1) % m_muzzles.Count;

            // The aim comes from the body's forward, so the body's pitch is included.
            Vector3 dir = body.forward;
            // This cross product is horizontal and at right angles to the aim, so turning about it
            // tilts the shot up or down. The second turn, about Vector3.up, swings it sideways.
            Vector3 left = Vector3.Cross(dir, Vector3.up);
            dir = Quaternion.AngleAxis(Random.Range(-spread, spread), left) * dir;
            dir = Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.up) * dir;

            GameObject obj = Object.Instantiate(ammo.m_shared.m_attack.m_attackProjectile!, pos, Quaternion.LookRotation(dir));

            HitData hit = new HitData
            {
                m_toolTier = (short)ammo.m_shared.m_toolTier,
                m_pushForce = ammo.m_shared.m_attackForce,
                m_backstabBonus = ammo.m_shared.m_backstabBonus,
                m_staggerMultiplier = ammo.m_shared.m_attack.m_staggerMultiplier,
                m_blockable = ammo.m_shared.m_blockable,
                m_dodgeable = ammo.m_shared.m_dodgeable,
                m_skill = ammo.m_shared.m_skillType,
                m_itemWorldLevel = (byte)Game.m_worldLevel,
                m_hitType = HitData.HitType.Turret,
            };
            hit.m_damage.Add(ammo.GetDamage(), 1);

            // No owner is passed. A ball's velocity is its direction times the ammo's projectile
            // speed. An object with no IProjectile gets no setup.
            obj.GetComponent<IProjectile>()?.Setup(null, dir * ammo.m_shared.m_attack.m_projectileVel, turret.m_hitNoise, hit, null, ammo);

            // Tag the balls this cannon fires.
            obj.AddComponent<CannonBallShot>();
            // After the loop this holds the last ball of the volley.
            turret.m_lastProjectile = obj;
        }
    }

    // Returns false when the model has no barrels to fire from.
    public static bool Setup(GameObject piece, ItemDrop ball, Turret? vanilla, EffectList shootEffect)
    {
        Transform root = piece.transform;
        Transform? barrels = Utils.FindChild(root, BarrelsChild);
        if (!barrels)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{BarrelsChild}' child, it cannot be a cannon.");
            return false;
        }

        MeshFilter[] barrelMeshes = barrels.GetComponentsInChildren<MeshFilter>(true);
        if (barrelMeshes.Length == 0)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no barrel meshes under '{BarrelsChild}', it cannot be a cannon.");
            return false;
        }

        // This must run before FindMuzzle, which takes each barrel's furthest point along +z as
        // its mouth.
        FaceForward(root, barrels, barrelMeshes);

        // The gun turns about the middle of its wheels, or about its barrels if it has none.
        List<Transform> wheels = new();
        foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
        {
            // Any mesh transform whose name contains "wheel" in any case counts as a wheel, e.g.
            // "Wheel_L".
            if (t.name.IndexOf(WheelName, System.StringComparison.OrdinalIgnoreCase) >= 0 && t.GetComponent<MeshFilter>())
            {
                wheels.Add(t);
            }
        }

        Vector3 axis = Vector3.zero;
        foreach (Transform wheel in wheels)
        {
            axis += MeshBounds(root, wheel).center;
        }

        // Wheel centres (-0.6, 0.3, 0) and (0.6, 0.3, 0.2) average to (0, 0.3, 0.1), and dropping
        // y puts the neck at (0, 0, 0.1).
        axis = wheels.Count > 0
            ? axis / wheels.Count
            : root.InverseTransformPoint(barrels.position);
        axis.y = 0f;

        Transform neck = AddChild(root, "_cannon_neck", axis);
        // The children are copied to a list first, because reparenting changes the root's child
        // list while it is being walked.
        foreach (Transform child in root.Cast<Transform>().ToList())
        {
            if (child != neck)
            {
                child.SetParent(neck, true);
            }
        }

        // This runs after reparenting, so the wheels' bounds and axles are measured with the neck
        // in place.
        CannonWheels.Setup(piece, neck, wheels);

        // The pitch body sits on the yaw axis at the height of the barrels.
        Vector3 pitchAxis = axis;
        pitchAxis.y = root.InverseTransformPoint(barrels.position).y;
        // The body is a sibling of the neck under the root. FireVolley takes shot positions from
        // the neck and shot directions from the body's forward.
        Transform body = AddChild(root, "_cannon_body", pitchAxis);

        OrganCannon comp = piece.AddComponent<OrganCannon>();
        foreach (MeshFilter barrel in barrelMeshes)
        {
            comp.m_muzzles.Add(FindMuzzle(barrel, neck));
        }

        // Left to right, so the barrels fire in order across the gun.
        comp.m_muzzles.Sort((a, b) => a.x.CompareTo(b.x));

        // The eye sits in the body at the centre of the muzzles.
        Vector3 muzzleCentre = Vector3.zero;
        foreach (Vector3 m in comp.m_muzzles)
        {
            muzzleCentre += m;
        }

        // barrelMeshes is non-empty here, so there is at least one muzzle to average. The average
        // is converted from neck space to body space.
        muzzleCentre = body.InverseTransformPoint(neck.TransformPoint(muzzleCentre / comp.m_muzzles.Count));

        Turret turret = piece.AddComponent<Turret>();
        turret.m_name = piece.GetComponent<Piece>().m_name;
        turret.m_turretBody = body.gameObject;
        turret.m_turretNeck = neck.gameObject;
        // These empty objects only fill fields the Turret expects. The marker's circle radius is
        // set to the range in Apply.
        turret.m_turretBodyArmed = AddChild(root, "_cannon_armed", Vector3.zero).gameObject;
        turret.m_turretBodyUnarmed = AddChild(root, "_cannon_unarmed", Vector3.zero).gameObject;
        turret.m_eye = AddChild(body, "_cannon_eye", muzzleCentre).gameObject;
        turret.m_marker = AddChild(root, "_cannon_marker", Vector3.zero).gameObject.AddComponent<CircleProjector>();

        turret.m_ammoType = AmmoType;
        turret.m_defaultAmmo = null;
        turret.m_allowedAmmo = new List<Turret.AmmoType>
        {
            new Turret.AmmoType
            {
                // The ball is the only allowed ammo, and its visual is an empty object under the
                // body.
                m_ammo = ball,
                m_visual = AddChild(body, "_cannon_ball_visual", Vector3.zero).gameObject,
            },
        };

        turret.m_turnRate = TurnRate;
        turret.m_noTargetScanRate = SweepTime;
        turret.m_lookAcceleration = LookAcceleration;
        turret.m_lookDeacceleration = LookDeacceleration;
        turret.m_lookMinDegreesDelta = LookMinDegreesDelta;
        turret.m_targetTamedConfig = false;
        turret.m_shootEffect = shootEffect;

        // The remaining timing, targets and effects come from the vanilla turret.
        if (vanilla)
        {
            turret.m_attackWarmup = vanilla.m_attackWarmup;
            turret.m_hitNoise = vanilla.m_hitNoise;
            turret.m_shootWhenAimDiff = vanilla.m_shootWhenAimDiff;
            turret.m_updateTargetIntervalNear = vanilla.m_updateTargetIntervalNear;
            turret.m_updateTargetIntervalFar = vanilla.m_updateTargetIntervalFar;
            turret.m_holdRepeatInterval = vanilla.m_holdRepeatInterval;
            // The list is copied, so editing this cannon's targets leaves the vanilla list alone.
            turret.m_configTargets = new List<Turret.TrophyTarget>(vanilla.m_configTargets);
            turret.m_maxConfigTargets = vanilla.m_maxConfigTargets;
            turret.m_addAmmoEffect = vanilla.m_addAmmoEffect;
            turret.m_reloadEffect = vanilla.m_reloadEffect;
            turret.m_warmUpStartEffect = vanilla.m_warmUpStartEffect;
            turret.m_newTargetEffect = vanilla.m_newTargetEffect;
            turret.m_lostTargetEffect = vanilla.m_lostTargetEffect;
            turret.m_setTargetEffect = vanilla.m_setTargetEffect;
            turret.m_markerHideTime = vanilla.m_markerHideTime;
        }

        // Subscribed once; the handler refreshes the prefab and every placed cannon.
        if (!s_prefab)
        {
            // The handler is on the whole config file and filtered by section. s_prefab is still
            // unset only on the first Setup, so it is subscribed once.
            MainConfig.cannonRange.ConfigFile.SettingChanged += OnSettingChanged;
        }

        s_prefab = piece;
        Apply(turret);
        return true;
    }

    // Turns the model's children about the vertical axis so the barrels point along +z.
    private static void FaceForward(Transform root, Transform barrels, MeshFilter[] barrelMeshes)
    {
        // These are the bounds of all barrels together, in root space.
        Bounds all = MeshBounds(root, barrelMeshes[0].transform);
        foreach (MeshFilter barrel in barrelMeshes)
        {
            all.Encapsulate(MeshBounds(root, barrel.transform));
        }

        Vector3 outward = all.center - root.InverseTransformPoint(barrels.position);
        // The longer horizontal side of the bounds gives the barrels' axis, and the offset of
        // their centre from the barrels' origin gives the direction. Barrels lying along -x give
        // along = (-1, 0, 0) and a turn of 90°.
        Vector3 along = all.size.x > all.size.z
            ? new Vector3(Mathf.Sign(outward.x), 0f, 0f)
            : new Vector3(0f, 0f, Mathf.Sign(outward.z));
        float deg = Vector3.SignedAngle(along, Vector3.forward, Vector3.up);
        if (Mathf.Abs(deg) < 1f)
        {
            return;
        }

        Quaternion turn = Quaternion.Euler(0f, deg, 0f);
        // Each direct child is turned about the root's origin, moving both its position and its
        // rotation.
        foreach (Transform child in root)
        {
            child.localPosition = turn * child.localPosition;
            child.localRotation = turn * child.localRotation;
        }
    }

    // The mouth is the furthest tip of the mesh along +z, wherever the artist put it.
    private static Vector3 FindMuzzle(MeshFilter barrel, Transform space)
    {
        Mesh mesh = barrel.sharedMesh;
        if (!mesh)
        {
            // Without a mesh, the mouth is the transform's origin, with no clearance added.
            return space.InverseTransformPoint(barrel.transform.position);
        }

        // Vertices can only be read from a readable mesh. Otherwise the bounds are used.
        if (mesh.isReadable)
        {
            Vector3[] verts = mesh.vertices;
            float max = float.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = space.InverseTransformPoint(barrel.transform.TransformPoint(verts[i]));
                max = Mathf.Max(max, verts[i].z);
            }

            Vector3 mouth = Vector3.zero;
            int count = 0;
            foreach (Vector3 v in verts)
            {
                // The rim vertices are averaged. Tip vertices in a ring about (0.1, 0.5, 1.2) give
                // that point, then 0.2 is added in z.
                if (v.z >= max - MouthDepth)
                {
                    mouth += v;
                    ++count;
                }
            }

            return mouth / count + Vector3.forward * MuzzleClearance;
        }

        Bounds bounds = mesh.bounds;
        Vector3 fallback = space.InverseTransformPoint(barrel.transform.TransformPoint(bounds.center));
        // The centre of the bounds gives x and y, and the max corner of the bounds, carried into
        // space, gives z.
        fallback.z = space.InverseTransformPoint(barrel.transform.TransformPoint(bounds.max)).z;
        return fallback + Vector3.forward * MuzzleClearance;
    }

    // A mesh's bounds in one transform's coordinates: mesh.bounds is in the mesh's own.
    public static Bounds MeshBounds(Transform space, Transform meshTransform)
    {
        MeshFilter filter = meshTransform.GetComponent<MeshFilter>();
        // Without a mesh, this is a zero-size box at the transform's position.
        Bounds result = new Bounds(space.InverseTransformPoint(meshTransform.position), Vector3.zero);
        if (!filter || !filter.sharedMesh)
        {
            return result;
        }

        Bounds b = filter.sharedMesh.bounds;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign for x, y and z. For example, i = 5 gives the
            // corner (+, -, +).
            Vector3 corner = b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 inSpace = space.InverseTransformPoint(meshTransform.TransformPoint(corner));
            if (i == 0)
            {
                // The first corner resets the box, so the transform's position is not included.
                result = new Bounds(inSpace, Vector3.zero);
            }

            result.Encapsulate(inSpace);
        }

        return result;
    }

    private static Transform AddChild(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        // With worldPositionStays false, the position given is relative to the parent.
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        child.localRotation = Quaternion.identity;
        return child;
    }

    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        // Any setting in the range setting's section triggers a refresh, not just the range
        // itself.
        if (e.ChangedSetting.Definition.Section != MainConfig.cannonRange.Definition.Section)
        {
            return;
        }

        if (s_prefab)
        {
            // The prefab is refreshed as well, so cannons built later also get the new values.
            Apply(s_prefab.GetComponent<Turret>());
        }

        foreach (Turret turret in s_turrets)
        {
            Apply(turret);
        }
    }

    private static void Apply(Turret turret)
    {
        if (!turret)
        {
            return;
        }

        turret.m_viewDistance = MainConfig.cannonRange.Value;
        // The configured arc is halved into an angle either side of forward, so 120 gives 60.
        turret.m_horizontalAngle = MainConfig.cannonFireArc.Value / 2f;
        turret.m_attackCooldown = MainConfig.cannonReloadTime.Value;
        turret.m_maxAmmo = MainConfig.cannonMaxAmmo.Value;
        turret.m_targetPlayers = MainConfig.cannonTargetPlayers.Value;
        turret.m_targetTamed = MainConfig.cannonTargetTamed.Value;
        turret.m_targetEnemies = MainConfig.cannonTargetEnemies.Value;
        if (turret.m_marker)
        {
            turret.m_marker.m_radius = turret.m_viewDistance;
        }
    }

    // Swaps the vanilla add-ammo prompt for the cannon's own wording.
    [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
    private static class Turret_GetHoverText
    {
        private static void Postfix(Turret __instance, ref string __result)
        {
            // Other turrets and empty hover text are left unchanged.
            if (string.IsNullOrEmpty(__result) || !__instance.GetComponent<OrganCannon>())
            {
                return;
            }

            // Both phrases are localized first, so the replacement matches the displayed text.
            __result = __result.Replace(Localization.instance.Localize("$piece_turret_addammo"), Localization.instance.Localize("$text_cannon_add_ammo"));
        }
    }

    // The vanilla turret owns the whole timing; this swaps the single bolt for a volley.
    [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
    private static class Turret_ShootProjectile
    {
        /// <summary>
        /// Returning false skips the vanilla shot for cannons only. Other turrets return true and
        /// shoot as usual.
        /// </summary>
        private static bool Prefix(Turret __instance)
        {
            OrganCannon? cannon = __instance.GetComponent<OrganCannon>();
            if (!cannon)
            {
                return true;
            }

            cannon.FireVolley();
            return false;
        }
    }
}
