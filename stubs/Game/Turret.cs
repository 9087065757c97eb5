// Stand-in for the game's own types (game stand-in): the ballista turret, which aims, reloads and shoots.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

// Each fixed step the owner picks the nearest character in view that it is set to target, turns
// towards it (or sweeps while idle), and shoots once the aim is close enough, the warm-up is
// over and the cooldown has passed. Ammo and its type live in the ZDO.
public class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    [Serializable]
    public class TrophyTarget
    {
    }

    public string m_name = "Turret";
    public GameObject m_turretBody;
    public GameObject m_turretBodyArmed;
    public GameObject m_turretBodyUnarmed;
    public GameObject m_turretNeck;
    public GameObject m_eye;
    public float m_turnRate = 45f;
    public float m_horizontalAngle = 50f;
    public float m_viewDistance = 10f;
    public float m_noTargetScanRate = 10f;
    public float m_lookAcceleration = 1.2f;
    public float m_lookDeacceleration = 0.05f;
    public float m_lookMinDegreesDelta = 0.005f;
    public float m_attackCooldown = 1f;
    public float m_attackWarmup = 1f;
    public float m_hitNoise = 10f;
    public float m_shootWhenAimDiff = 0.99f;
    public float m_updateTargetIntervalNear = 1f;
    public float m_updateTargetIntervalFar = 10f;
    public float m_holdRepeatInterval = 0.2f;
    public float m_markerHideTime = 0.5f;
    public int m_maxAmmo = 40;
    public string m_ammoType = "$ammo_turretbolt";
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetEnemies = true;
    public bool m_targetTamedConfig;
    public int m_maxConfigTargets = 1;
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
    public CircleProjector m_marker;
    public EffectList m_shootEffect = new EffectList();
    public EffectList m_addAmmoEffect = new EffectList();
    public EffectList m_reloadEffect = new EffectList();
    public EffectList m_warmUpStartEffect = new EffectList();
    public EffectList m_newTargetEffect = new EffectList();
    public EffectList m_lostTargetEffect = new EffectList();
    public EffectList m_setTargetEffect = new EffectList();

    public ZNetView m_nview;
    public Character m_target;
    public ItemDrop.ItemData m_lastAmmo;
    public GameObject m_lastProjectile;
    public float m_scan;
    public float m_aimDiffToTarget = -1f;
    public Quaternion m_lastRotation = Quaternion.identity;
    public Quaternion m_baseBodyRotation = Quaternion.identity;
    public Quaternion m_baseNeckRotation = Quaternion.identity;
    private float m_updateTargetTimer;
    private float m_warmup;
    private float m_lastHoverTime = float.MinValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_turretBody)
        {
            m_baseBodyRotation = m_turretBody.transform.localRotation;
            m_lastRotation = m_turretBody.transform.rotation;
        }
        if (m_turretNeck)
        {
            m_baseNeckRotation = m_turretNeck.transform.localRotation;
        }
    }

    public void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        if (m_marker)
        {
            m_marker.gameObject.SetActive(Time.time - m_lastHoverTime < m_markerHideTime);
        }
        if (m_nview.IsOwner())
        {
            UpdateTarget(dt);
        }
        UpdateTurretRotation();
        UpdateVisualBolt();
        if (!m_nview.IsOwner())
        {
            return;
        }
        if (m_target && HasAmmo() && !IsCoolingDown() && m_aimDiffToTarget > m_shootWhenAimDiff)
        {
            if (m_warmup == 0f)
            {
                m_warmUpStartEffect.Create(m_turretBody.transform.position, m_turretBody.transform.rotation);
            }
            m_warmup += dt;
            if (m_warmup >= m_attackWarmup)
            {
                m_warmup = 0f;
                ShootProjectile();
            }
        }
        else
        {
            m_warmup = 0f;
        }
    }

    private void UpdateTarget(float dt)
    {
        if (m_target && (m_target.IsDead() || !InView(m_target)))
        {
            m_target = null;
            m_lostTargetEffect.Create(transform.position, transform.rotation);
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f)
        {
            return;
        }
        m_updateTargetTimer = m_target ? m_updateTargetIntervalNear : m_updateTargetIntervalFar;
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            // This stub ignores m_targetTamed and m_configTargets, and counts every non-player
            // character as an enemy. The game's turret also tells tamed creatures apart, and can
            // be set by trophies to shoot only chosen kinds.
            bool wanted = character is Player ? m_targetPlayers : m_targetEnemies;
            float distance = Vector3.Distance(transform.position, character.transform.position);
            if (wanted && !character.IsDead() && distance < bestDistance && InView(character))
            {
                best = character;
                bestDistance = distance;
            }
        }
        if (best && best != m_target)
        {
            m_newTargetEffect.Create(transform.position, transform.rotation);
        }
        m_target = best ? best : m_target;
    }

    private bool InView(Character character)
    {
        Vector3 to = character.GetCenterPoint() - transform.position;
        to.y = 0f;
        return to.magnitude <= m_viewDistance && Vector3.Angle(transform.forward, to) <= m_horizontalAngle;
    }

    public void UpdateTurretRotation()
    {
        if (IsCoolingDown() || !m_turretBody)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        bool hasTarget = m_target && HasAmmo();
        Vector3 aim;
        if (hasTarget)
        {
            aim = m_target.GetCenterPoint() - m_eye.transform.position;
        }
        else if (!HasAmmo())
        {
            aim = transform.forward + Vector3.down * 0.3f;
        }
        else
        {
            m_scan = (m_scan + dt) % (m_noTargetScanRate * 2f);
            float side = m_scan < m_noTargetScanRate ? -1f : 1f;
            aim = Quaternion.Euler(0f, side * m_horizontalAngle, 0f) * transform.forward;
        }
        Quaternion desired = Quaternion.LookRotation(aim.normalized, Vector3.up);
        Quaternion current = m_turretBody.transform.rotation;
        Quaternion next = Utils.RotateTorwardsSmooth(current, desired, m_lastRotation, m_turnRate * dt, m_lookAcceleration, m_lookDeacceleration, m_lookMinDegreesDelta);
        m_lastRotation = current;
        m_turretBody.transform.rotation = next;
        if (m_turretNeck)
        {
            m_turretNeck.transform.rotation = Quaternion.Euler(0f, next.eulerAngles.y, 0f);
        }
        m_aimDiffToTarget = hasTarget ? Quaternion.Dot(next, desired) : -1f;
    }

    public void ShootProjectile()
    {
        m_lastAmmo = GetAmmoItem();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_lastAttack, (float)ZNet.instance.GetTimeSeconds());
        Transform eye = m_eye.transform;
        m_shootEffect.Create(eye.position, eye.rotation);
        if (m_lastAmmo == null || !m_lastAmmo.m_shared.m_attack.m_attackProjectile)
        {
            return;
        }
        Attack attack = m_lastAmmo.m_shared.m_attack;
        Vector3 dir = Quaternion.Euler(Random.Range(-attack.m_projectileAccuracy, attack.m_projectileAccuracy), Random.Range(-attack.m_projectileAccuracy, attack.m_projectileAccuracy), 0f) * eye.forward;
        GameObject projectile = Object.Instantiate(attack.m_attackProjectile, eye.position, Quaternion.LookRotation(dir));
        HitData hit = new HitData { m_hitType = HitData.HitType.Turret, m_pushForce = m_lastAmmo.m_shared.m_attackForce };
        hit.m_damage.Add(m_lastAmmo.GetDamage());
        projectile.GetComponent<IProjectile>()?.Setup(null, dir * attack.m_projectileVel, m_hitNoise, hit, null, m_lastAmmo);
        m_lastProjectile = projectile;
        zdo.Set(ZDOVars.s_ammo, GetAmmo() - 1);
    }

    public bool IsCoolingDown()
    {
        return m_nview && m_nview.IsValid()
            && ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat(ZDOVars.s_lastAttack, float.MinValue) < m_attackCooldown;
    }

    public int GetAmmo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo) : 0;

    public bool HasAmmo() => GetAmmo() > 0;

    public string GetAmmoType()
    {
        string fallback = m_defaultAmmo ? m_defaultAmmo.name : "";
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, fallback) : fallback;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(GetAmmoType()) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData : null;
    }

    public bool IsItemAllowed(string itemName)
    {
        foreach (AmmoType ammo in m_allowedAmmo)
        {
            if (ammo.m_ammo && ammo.m_ammo.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public void UpdateVisualBolt()
    {
        string loaded = HasAmmo() ? GetAmmoType() : null;
        foreach (AmmoType ammo in m_allowedAmmo)
        {
            if (ammo.m_visual)
            {
                ammo.m_visual.SetActive(ammo.m_ammo && ammo.m_ammo.name == loaded);
            }
        }
        if (m_turretBodyArmed)
        {
            m_turretBodyArmed.SetActive(loaded != null);
        }
        if (m_turretBodyUnarmed)
        {
            m_turretBodyUnarmed.SetActive(loaded == null);
        }
    }

    public string GetHoverText()
    {
        m_lastHoverTime = Time.time;
        return Localization.instance.Localize(m_name + " (" + GetAmmo() + " / " + m_maxAmmo + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo");
    }

    public string GetHoverName() => m_name;

    // Loads one of the first allowed ammo the user carries.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid())
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
        {
            if (item.m_dropPrefab && IsItemAllowed(item.m_dropPrefab.name))
            {
                return UseItem(character, item);
            }
        }
        return false;
    }

    // Loads one of the item when it is allowed, the turret has room and holds no other ammo.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (!m_nview.IsValid() || !IsItemAllowed(name) || GetAmmo() >= m_maxAmmo || (HasAmmo() && GetAmmoType() != name))
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ammo, GetAmmo() + 1);
        zdo.Set(ZDOVars.s_ammoType, name);
        m_addAmmoEffect.Create(m_turretBody.transform.position, m_turretBody.transform.rotation);
        UpdateVisualBolt();
        return true;
    }
}
