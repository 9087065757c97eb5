using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified;

// Bends a turret's projectile towards the turret's target.
internal sealed class HomingBolt : MonoBehaviour
{
    private const float TurnRate = 65f; // Degrees per second.
    private const float HomingRange = 25f; // No steering beyond this distance.
    private const float MinDistance = 0.4f; // Too close to steer.

    private Projectile? m_projectile;
    private Character? m_target;

    public void Init(Projectile projectile, Character target)
    {
        m_projectile = projectile;
        m_target = target;
    }

    private void FixedUpdate()
    {
        if (!m_projectile || !m_target || m_target.IsDead())
        {
            return;
        }

        // Each client runs its own copy, but only the owner's moves the bolt.
        if (m_projectile.m_nview && m_projectile.m_nview.IsValid() && !m_projectile.m_nview.IsOwner())
        {
            return;
        }

        Vector3 velocity = m_projectile.m_vel;
        float speed = velocity.magnitude;
        // Speeds under 1 are left unsteered.
        if (speed < 1f)
        {
            return;
        }

        Vector3 toTarget = m_target.GetCenterPoint() - transform.position;
        float distance = toTarget.magnitude;
        if (distance < MinDistance || distance > HomingRange)
        {
            return;
        }

        // Once the target falls behind, the bolt never turns back toward it.
        if (Vector3.Dot(velocity, toTarget) <= 0f)
        {
            enabled = false;
            return;
        }

        // The speed is kept while the heading turns at most TurnRate degrees per second. Example:
        // 65 degrees per second over a 0.02 s step is 1.3 degrees.
        m_projectile.m_vel = Vector3.RotateTowards(velocity, toTarget / distance * speed, TurnRate * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
    }

    // Only while the option is on, and only for turrets that carry TurretSettings.
    [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
    private static class Turret_ShootProjectile
    {
        private static void Postfix(Turret __instance)
        {
            // It does nothing unless the turret has a target at the moment it fires.
            if (!MainConfig.turretHomingBolts.Value || !__instance.GetComponent<TurretSettings>() || !__instance.m_lastProjectile || !__instance.m_target)
            {
                return;
            }

            Projectile? projectile = __instance.m_lastProjectile.GetComponent<Projectile>();
            if (projectile)
            {
                __instance.m_lastProjectile.AddComponent<HomingBolt>().Init(projectile, __instance.m_target);
            }
        }
    }
}
