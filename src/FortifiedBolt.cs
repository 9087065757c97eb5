using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
	// Tags bolts fired by a fortified turret, so they can be set to spare what is built.
	internal sealed class FortifiedBolt : MonoBehaviour
	{
		[HarmonyPatch(typeof(Turret), "ShootProjectile")]
		private static class Turret_ShootProjectile
		{
			private static void Postfix(Turret __instance)
			{
				// Only turrets that carry TurretSettings count as fortified, and a shot that left
				// no projectile is skipped.
				if (__instance.m_lastProjectile && __instance.GetComponent<TurretSettings>()) {
					__instance.m_lastProjectile.AddComponent<FortifiedBolt>();
				}
			}
		}

		// When set to, tagged bolts and cannon balls deal nothing to anything with a WearNTear.
		// The damage is restored after the hit.
		[HarmonyPatch(typeof(Projectile), "OnHit")]
		private static class Projectile_OnHit
		{
			/// <summary>
			/// __state carries the original damage from Prefix to Postfix; null means nothing was
			/// zeroed, so Postfix leaves the damage as it is.
			/// </summary>
			private static void Prefix(Projectile __instance, Collider collider, out HitData.DamageTypes? __state)
			{
				__state = null;

				if (!collider || !SparesBuildings(__instance)) {
					return;
				}

				GameObject hitObject = Projectile.FindHitObject(collider);

				if (hitObject && hitObject.GetComponent<WearNTear>())
				{
					__state = __instance.m_damage;
					// Zeroes every damage type for this one hit only.
					__instance.m_damage = default;
				}
			}

			private static bool SparesBuildings(Projectile projectile)
			{
				// A tagged bolt follows the turret setting alone, even if it is also a cannon
				// ball.
				if (projectile.GetComponent<FortifiedBolt>()) {
					return MainConfig.turretSpareBuildings.Value;
				}

				return projectile.GetComponent<CannonBallShot>() && MainConfig.cannonSpareBuildings.Value;
			}

			private static void Postfix(Projectile __instance, HitData.DamageTypes? __state)
			{
				if (__state.HasValue) {
					__instance.m_damage = __state.Value;
				}
			}
		}
	}
}
