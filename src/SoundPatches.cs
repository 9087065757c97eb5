/*
 * Harmony patches that route the mod's custom sounds into the vanilla sound effects mixer and
 * scale the volume of gate sounds. When the scene wakes, the mixer group of a vanilla door sound
 * is copied onto each mod sound prefab. Door.SetState's prefix records in a shared static whether
 * the door is a large drawbridge, and its finalizer clears that flag. The ZSFX Awake postfix reads
 * the flag, so scaling only happens for sounds created during SetState.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CorewoodFortified
{
	public class SoundPatches
	{
		private const string VanillaSfxPrefab = "sfx_door_open";
		private static readonly string[] LargeDrawbridgePrefabs = new string[]
		{
			"mm_corewood_fortified_drawbridge_large",
			"mm_corewood_fortified_drawbridge_roofed"
		};
		private static readonly string[] GateSfxPrefabs = new string[]
		{
			"sfx_open_fortified_cwf",
			"sfx_close_fortified_cwf",
			"sfx_oc_drawbridge_cwf"
		};
		// Null outside Door.SetState.
		private static bool? s_largeDrawbridgePlaying;

		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		private static class ZNetSceneAwakePatch
		{
			// Route the custom sound effects through the same mixer group as a vanilla sound effect.
			private static void Postfix()
			{
				// Any exception is logged instead of escaping the Awake postfix, and sources
				// assigned before it keep their new mixer.
				try
				{
					GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaSfxPrefab);
					AudioSource vanillaSource = vanilla ? vanilla.GetComponentInChildren<AudioSource>() : null;
					var mixerGroup = vanillaSource ? vanillaSource.outputAudioMixerGroup : null;
					if (!mixerGroup)
					{
						Logger.LogWarning("[CorewoodFortified] Could not find the sound effects mixer on '" + VanillaSfxPrefab + "', custom sounds keep their default output.");
						return;
					}

					foreach (string name in CorewoodFortifiedMod.SfxPrefabs)
					{
						GameObject go = PrefabManager.Instance.GetPrefab(name);
						var src = go ? go.GetComponentInChildren<AudioSource>() : null;
						if (!src)
						{
							Logger.LogWarning("[CorewoodFortified] No AudioSource found on '" + name + "', skipping mixer assignment.");
							continue;
						}

						src.outputAudioMixerGroup = mixerGroup;
					}
				}
				catch (Exception e)
				{
					Logger.LogError("Error with SoundPatches ZNetSceneAwakePatch: " + e);
				}
			}
		}

		[HarmonyPatch(typeof(Door), "SetState")]
		private static class DoorSetStatePatch
		{
			private static void Prefix(Door __instance)
			{
				// Any other door yields false, not null, so its gate sounds still get the ordinary
				// gate volume.
				s_largeDrawbridgePlaying = Array.IndexOf(LargeDrawbridgePrefabs, Utils.GetPrefabName(__instance.gameObject)) >= 0;
			}

			private static void Finalizer()
			{
				// A Harmony finalizer runs even when SetState throws, so the flag never leaks to
				// sounds spawned later outside a door.
				s_largeDrawbridgePlaying = null;
			}
		}

		[HarmonyPatch(typeof(ZSFX), "Awake")]
		private static class ZSFXAwakePatch
		{
			private static void Postfix(ZSFX __instance)
			{
				string sfxName = Utils.GetPrefabName(__instance.gameObject);
				// Only the three gate sounds spawned by a door are scaled; every other ZSFX keeps its own volume.
				if (Array.IndexOf(GateSfxPrefabs, sfxName) < 0 || s_largeDrawbridgePlaying == null)
				{
					return;
				}

				// Relies on the sound object being spawned inside Door.SetState.
				__instance.SetVolumeModifier(s_largeDrawbridgePlaying.Value
					? MainConfig.largeDrawbridgeSoundVolume.Value
					: MainConfig.gateSoundVolume.Value);
			}
		}
	}
}
