/*
 * Replaces the stock rotation update for organ cannons, and for turrets with TurretSettings when
 * predictive aim is on. Other turrets run the stock method. UpdateRotation picks an aim: ahead of
 * the target through LeadTarget, tipped slightly down when there is no ammo, or swinging between
 * both horizontal limits when idle. It then clamps the yaw around the turret's facing, eases the
 * body toward the result, turns the neck with the body's yaw and roll, and records how closely the
 * body matches the aim.
 */
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
	// Stock turrets aim straight at where their target is. This aims ahead of a moving target,
	// keeps within the turret's horizontal angle, and keeps the stock scan sweep when there is
	// nothing to fire at.
	internal static class TurretAiming
	{
		[HarmonyPatch(typeof(Turret), "UpdateTurretRotation")]
		private static class Turret_UpdateTurretRotation
		{
			private static bool Prefix(Turret __instance)
			{
				if (!__instance.GetComponent<OrganCannon>())
				{
					if (!MainConfig.turretPredictiveAim.Value || !__instance.GetComponent<TurretSettings>()) { return true;
					}
				}

				UpdateRotation(__instance);

				// Returning false skips the stock UpdateTurretRotation.
				return false;
			}
		}

		/// <summary>
		/// Each pass re-estimates flight time from the latest lead point. MaxLeadTime caps that
		/// time at 2 seconds, so far or fast targets are not led without bound.
		/// </summary>
		private const int InterceptPasses = 3;
		private const float MaxLeadTime = 2f;

		private static void UpdateRotation(Turret turret)
		{
			if (turret.IsCoolingDown()) { return; }

			float dt = Time.fixedDeltaTime;

			bool hasTarget = turret.m_target && turret.HasAmmo();

			Vector3 aim;

			if (hasTarget)
			{
				if (turret.m_lastAmmo == null) {
					turret.m_lastAmmo = turret.GetAmmoItem();
				}

				if (turret.m_lastAmmo == null)
				{
					ZLog.LogWarning("Turret had invalid ammo, resetting ammo");
					turret.m_nview.GetZDO().Set(ZDOVars.s_ammo, 0);
					return;
				}

				Transform pivot = turret.m_turretBody.transform;
				Transform eye = turret.m_eye.transform;

				// The eye's offset from the pivot, less its part along the eye's forward, is added
				// to the pivot, so the aim is measured from a point on the eye's line of sight.
				Vector3 bodyPoint = pivot.position + Vector3.ProjectOnPlane(eye.position - pivot.position, eye.forward);

				aim = LeadTarget(turret.m_target, turret.m_lastAmmo, eye.position) - bodyPoint;
			}
			else if (!turret.HasAmmo())
			{
				aim = turret.transform.forward + new Vector3(0f, -0.3f, 0f);
			}
			else
			{
				turret.m_scan += dt;
				// m_scan runs from 0 to twice the scan rate and then wraps. With a rate of 1, a
				// scan of 0.5 aims at minus the horizontal angle and 1.5 aims at plus it.
				if (turret.m_scan > turret.m_noTargetScanRate * 2f)
				{
					turret.m_scan = 0f;
				}

				aim = Quaternion.Euler(0f, turret.transform.rotation.eulerAngles.y + ((turret.m_scan - turret.m_noTargetScanRate) > 0 ? 1f : -1f) * turret.m_horizontalAngle, 0f) * Vector3.forward;
			}

			aim.Normalize();

			Quaternion desired = Quaternion.LookRotation(aim, Vector3.up);

			// Clamp the yaw to the horizontal angle around the turret's own facing.
			Vector3 local = desired.eulerAngles;
			float parent = turret.transform.rotation.eulerAngles.y;

			local.y -= parent;

			// A negative horizontal angle turns the clamp off.
			if (turret.m_horizontalAngle >= 0f)
			{
				float yaw = local.y;

				// This wraps the relative yaw into -180 to 180. For example, 350 becomes -10,
				// which is then inside a 60 degree limit.
				if (yaw > 180f)
				{
					yaw -= 360f;
				}
				else if (yaw < -180f)
				{
					yaw += 360f;
				}

				if (yaw > turret.m_horizontalAngle)
				{
					// The limit is relative to the turret, so the parent yaw is added back before
					// the rotation is rebuilt.
					local = new Vector3(local.x, turret.m_horizontalAngle + parent, local.z);
					desired.eulerAngles = local;
				}
				else if (yaw < -turret.m_horizontalAngle)
				{
					local = new Vector3(local.x, -turret.m_horizontalAngle + parent, local.z);
					desired.eulerAngles = local;
				}
			}

			Quaternion target = Utils.RotateTorwardsSmooth(
				turret.m_turretBody.transform.rotation, desired, turret.m_lastRotation,
				turret.m_turnRate * dt,
				turret.m_lookAcceleration, turret.m_lookDeacceleration, turret.m_lookMinDegreesDelta);

			turret.m_lastRotation = turret.m_turretBody.transform.rotation;
			turret.m_turretBody.transform.rotation = turret.m_baseBodyRotation * target;

			Quaternion facing = turret.m_turretBody.transform.rotation;
			turret.m_turretNeck.transform.rotation = turret.m_baseNeckRotation * Quaternion.Euler(0f, facing.eulerAngles.y, facing.eulerAngles.z);

			// The dot product is about 1 when the body is on the aim. Without a target it is
			// forced to -1.
			turret.m_aimDiffToTarget = hasTarget ? Quaternion.Dot(target, desired) : -1f;
		}

		// Where the target will be when a projectile fired now reaches it, raised by the
		// projectile's drop over that time.
		private static Vector3 LeadTarget(Character target, ItemDrop.ItemData ammo, Vector3 eye)
		{
			Vector3 point = target.GetCenterPoint();
			float speed = ammo.m_shared.m_attack.m_projectileVel;

			// A zero or negative speed would make the flight time meaningless, so the centre point
			// is used.
			if (speed <= 0f)
			{
				return point;
			}

			Vector3 velocity = target.GetVelocity();

			// Vertical speed is dropped on the ground, so small bumps do not tilt the lead.
			if (target.IsOnGround()) {
				velocity.y = 0f;
			}

			GameObject projectile = ammo.m_shared.m_attack.m_attackProjectile;
			Projectile script = projectile ? projectile.GetComponent<Projectile>() : null;
			float gravity = script ? script.m_gravity : 0f;

			Vector3 lead = point;
			float lifetime = 0f;

			for (int i = 0; i < InterceptPasses; i++)
			{
				// For example, a lead point 30 m away at 20 m/s gives 1.5 s. At 60 m it gives 3 s,
				// which is capped to 2.
				lifetime = Mathf.Min(Vector3.Distance(eye, lead) / speed, MaxLeadTime);
				lead = point + velocity * lifetime;
			}

			// The drop is added to y. With an m_gravity of 5 and a lifetime of 2 s, the lead point
			// moves 10 up.
			lead.y += 0.5f * gravity * lifetime * lifetime;

			return lead;
		}
	}
}
