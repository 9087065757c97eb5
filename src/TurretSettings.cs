using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace CorewoodFortified
{
	/// <summary>
	/// Applies the config values to a turret prefab and keeps every live turret cloned from it in
	/// step when a setting in the turret section changes.
	/// </summary>
	internal sealed class TurretSettings : MonoBehaviour
	{
		public static void Init(GameObject prefab)
		{
			// We need a Turret component in the prefab to copy all its values from.
			if (!prefab.GetComponent<Turret>())
			{
				Jotunn.Logger.LogWarning("[CorewoodFortified] " + prefab.name + " has no Turret component, its config settings will not apply.");
				return;
			}
			// The handler is subscribed only on the first call with a turret, so later calls do
			// not add duplicate listeners.
			if (!s_prefab)
			{
				// Listen for turret setting updates and apply them
				MainConfig.turretRange.ConfigFile.SettingChanged += OnSettingChanged;
			}
			s_prefab = prefab;

			// Save default Look Acceleration and De-Acceleration and Min degree delta
			Turret turret = prefab.GetComponent<Turret>();
			// These defaults are captured before Apply runs so that turning fast turning off
			// restores the prefab's own values.
			s_lookAcceleration = turret.m_lookAcceleration;
			s_lookDeacceleration = turret.m_lookDeacceleration;
			s_lookMinDegreesDelta = turret.m_lookMinDegreesDelta;
			// Clones of the prefab carry this component, so each spawned turret registers itself
			// in Awake.
			prefab.AddComponent<TurretSettings>();

			Apply(turret);
		}

		// Static list of all turrets bound to this component
		private static readonly List<Turret> s_turrets = new List<Turret>();

		// Static prefab for new turrets
		private static GameObject s_prefab;

		// Look Acceleration and De-Acceleration and Min degree delta to use with fast turning
		private const float FastLookAcceleration = 8f;
		private const float FastLookDeacceleration = 8f;
		private const float FastLookMinDegreesDelta = 0.01f;

		// Look Acceleration and De-Acceleration and Min degree delta of default turret
		private static float s_lookAcceleration;
		private static float s_lookDeacceleration;
		private static float s_lookMinDegreesDelta;

		private Turret m_turret;


		private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
		{
			// The whole config file raises this event, so changes outside the turret section are
			// ignored.
			if (e.ChangedSetting.Definition.Section != MainConfig.turretRange.Definition.Section)
			{
				return; // the event wasn't for the turret settings
			}
			if (s_prefab)
			{
				Apply(s_prefab.GetComponent<Turret>());
			}

			foreach (Turret turret in s_turrets)
			{
				Apply(turret);
			}
		}


		private static void Apply(Turret turret)
		{
			// The scan arc setting covers both sides, while the turret field is the angle to one
			// side, so an arc of 90 gives 45.
			turret.m_horizontalAngle = MainConfig.turretScanArc.Value / 2f;
			turret.m_noTargetScanRate = MainConfig.turretSweepTime.Value;
			turret.m_turnRate = MainConfig.turretTurnRate.Value;
			bool fastTurning = MainConfig.turretFastTurning.Value;
			turret.m_lookAcceleration = fastTurning ? FastLookAcceleration : s_lookAcceleration;
			turret.m_lookDeacceleration = fastTurning ? FastLookDeacceleration : s_lookDeacceleration;
			turret.m_lookMinDegreesDelta = fastTurning ? FastLookMinDegreesDelta : s_lookMinDegreesDelta;
			turret.m_viewDistance = MainConfig.turretRange.Value;
			turret.m_targetPlayers = MainConfig.turretTargetPlayers.Value;
			turret.m_targetTamed = MainConfig.turretTargetTamed.Value;
			turret.m_targetEnemies = MainConfig.turretTargetEnemies.Value;
			turret.m_maxConfigTargets = MainConfig.turretMaxTrophies.Value;
			turret.m_maxAmmo = MainConfig.turretMaxAmmo.Value;

			// Update the marker to the new range if it has one
			if (turret.m_marker)
			{
				turret.m_marker.m_radius = turret.m_viewDistance;
			}
		}


		private void Awake()
		{
			m_turret = GetComponent<Turret>();
			if (m_turret)
			{
				// Only objects that actually have a Turret are tracked, so Apply never receives a
				// null from this list.
				s_turrets.Add(m_turret);
			}
		}


		private void OnDestroy()
		{
			// Remove returns false when the turret was never added, so this is harmless for
			// objects without a Turret.
			s_turrets.Remove(m_turret);
		}
	}
}
