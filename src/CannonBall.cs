/*
 * Loads the cannon ball prefab from the mod's asset bundle and turns it into non-equipable ammo of
 * the organ cannon's ammo type, crafted at the forge from one Iron. Its attack projectile is a
 * clone of the first projectile found among the vanilla turret's allowed ammo, with that clone's
 * meshes hidden, a copy of the ball's "attach" child shown instead, and its gravity and on-hit
 * behaviour set here. Damage is blunt only, read from config and rewritten on the same shared item
 * data whenever that setting changes.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CorewoodFortified;

internal static class CannonBall
{
    public const string PrefabName = "mm_cannon_ball";

    private const string ProjectileName = PrefabName + "_projectile";
    private const string VisualChild = "attach";
    private const string CraftingStation = "forge";
    private const string Material = "Iron";

    private const float Speed = 40f;
    private const float Gravity = 5f;
    private const float SpreadDegrees = 3f;
    private const float PushForce = 60f;

    /// <summary>
    /// The vanilla turret may be null. AddProjectile then warns and returns null, and the ball is
    /// still registered, but with no projectile, which FireVolley treats as nothing to fire.
    /// </summary>
    public static ItemDrop? Add(Turret? vanilla)
    {
        GameObject? ball = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(PrefabName);
        ItemDrop? itemDrop = ball ? ball.GetComponent<ItemDrop>() : null;
        if (!itemDrop)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {PrefabName} is missing from the asset bundle or has no ItemDrop, the organ cannon has no ammo.");
            return null;
        }

        // The collider goes on the prefab itself, so the item registered below carries it.
        AddCollider(ball);

        ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        shared.m_ammoType = OrganCannon.AmmoType;
        shared.m_description = "$item_mm_cannonball_description";
        shared.m_value = 0;
        shared.m_attackForce = PushForce;
        shared.m_attack.m_attackProjectile = AddProjectile(ball, vanilla);
        shared.m_attack.m_projectileVel = Speed;
        // FireVolley reads this as the half-range in degrees of two random turns per ball. With 3,
        // each ball is turned by up to ±3° in pitch and ±3° in yaw.
        shared.m_attack.m_projectileAccuracy = SpreadDegrees;
        shared.m_attack.m_projectiles = 1;
        ApplyDamage(shared);
        // The handler captures this shared data, so each config change rewrites the damage of the
        // item built here. Each call of Add adds one more handler.
        MainConfig.cannonBallDamage.SettingChanged += (_, _) => ApplyDamage(shared);

        ItemManager.Instance.AddItem(new CustomItem(ball, false, new ItemConfig
        {
            CraftingStation = CraftingStation,
            Amount = 1,
            Requirements = new[] { new RequirementConfig(Material, 1, 0, true) },
        }));

        return itemDrop;
    }

    private static void ApplyDamage(ItemDrop.ItemData.SharedData shared)
    {
        // A fresh DamageTypes replaces the whole set, so any other damage type on the prefab is
        // dropped.
        shared.m_damages = new HitData.DamageTypes { m_blunt = MainConfig.cannonBallDamage.Value };
    }

    // Gives the ball a sphere collider fitted to its mesh when it has no collider of its own.
    private static void AddCollider(GameObject prefab)
    {
        // Only the root is checked, so a collider on a child does not stop a sphere being added.
        if (prefab.GetComponent<Collider>())
        {
            return;
        }

        MeshFilter mesh = prefab.GetComponentInChildren<MeshFilter>(true);
        // The sphere is added even without a mesh, and then keeps Unity's default centre and
        // radius.
        SphereCollider collider = prefab.AddComponent<SphereCollider>();
        if (mesh && mesh.sharedMesh)
        {
            Bounds bounds = mesh.sharedMesh.bounds;
            // The bounds centre is in the mesh's own space, so it is carried to world space and
            // back into the root's space.
            collider.center = prefab.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center));
            // The largest extent is used, so extents (0.2, 0.25, 0.2) give a radius of 0.25.
            collider.radius = Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z);
        }
    }

    // A clone of the vanilla ballista bolt's projectile with its own meshes hidden and the
    // ball's model shown in their place.
    private static GameObject? AddProjectile(GameObject ballPrefab, Turret? vanilla)
    {
        GameObject? source = null;
        if (vanilla)
        {
            // The first allowed ammo with a projectile wins, in list order.
            foreach (Turret.AmmoType ammo in vanilla.m_allowedAmmo)
            {
                if (ammo.m_ammo && ammo.m_ammo.m_itemData.m_shared.m_attack.m_attackProjectile)
                {
                    source = ammo.m_ammo.m_itemData.m_shared.m_attack.m_attackProjectile;
                    break;
                }
            }
        }

        if (!source)
        {
            Jotunn.Logger.LogWarning("[CorewoodFortified] The vanilla ballista bolt's projectile was not found, the organ cannon cannot fire.");
            return null;
        }

        GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, source);
        foreach (Renderer renderer in projectile.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh renderers are hidden, so trail, line or particle renderers of the bolt
            // still show.
            if (renderer is MeshRenderer or SkinnedMeshRenderer)
            {
                renderer.enabled = false;
            }
        }

        Transform? visual = ballPrefab.transform.Find(VisualChild);
        GameObject? shown = null;
        if (visual)
        {
            shown = Object.Instantiate(visual.gameObject, projectile.transform, false);
            shown.name = "cannon_ball_visual";
            // The model is moved so its mesh centre sits at the projectile's origin.
            MeshFilter? mesh = shown.GetComponentInChildren<MeshFilter>(true);
            if (mesh && mesh.sharedMesh)
            {
                // A mesh centre found at (0, 0.1, 0.3) in projectile space moves the model by (0,
                // -0.1, -0.3).
                shown.transform.localPosition -=
                    projectile.transform.InverseTransformPoint(mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center));
            }
        }
        else
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {PrefabName} has no '{VisualChild}' child, cannon balls will fly unseen.");
        }

        Projectile? comp = projectile.GetComponent<Projectile>();
        if (comp)
        {
            comp.m_gravity = Gravity;
            // With these off, the ball neither sticks to what it hits nor drops an item or spawns
            // anything on impact.
            comp.m_stayAfterHitStatic = false;
            comp.m_stayAfterHitDynamic = false;
            comp.m_attachToRigidBody = false;
            comp.m_attachToClosestBone = false;
            comp.m_respawnItemOnHit = false;
            comp.m_spawnOnHit = null;
            if (shown)
            {
                // The visual is hidden on hit only when one was added.
                comp.m_hideOnHit = shown;
            }
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));
        return projectile;
    }
}

// Tags the balls the organ cannon fires.
internal sealed class CannonBallShot : MonoBehaviour { }
