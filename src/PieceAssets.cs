/*
 * Loads shared sound and visual effect lists plus two fuel item drops once, and keeps them in
 * static fields for piece setup code to read. Init fills every field through Effects, which turns
 * prefab names into an EffectList. It then marks itself done, so repeat calls return at once.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CorewoodFortified
{
	internal static class PieceAssets
	{
		public static EffectList buildWood;
		public static EffectList breakWood;
		public static EffectList hitWood;

		public static EffectList buildMetal;
		public static EffectList breakMetal;
		public static EffectList hitMetal;

		public static EffectList doorOpen;
		public static EffectList doorClose;
		public static EffectList chestOpen;
		public static EffectList chestClose;

		public static EffectList fortifiedOpen;
		public static EffectList fortifiedClose;

		public static EffectList drawBridgeOC;

		public static EffectList addFuel;

		public static ItemDrop fuelCoal;
		public static ItemDrop fuelResin;

		/// <summary>
		/// Set only after every field is assigned, so if a lookup throws part way, the next Init
		/// call redoes all of them.
		/// </summary>
		private static bool s_built;

		public static void Init()
		{
			if (s_built)
			{
				return;
			}

			buildWood = Effects("sfx_build_hammer_wood");
			breakWood = Effects("sfx_wood_break");
			hitWood = Effects("sfx_wood_hit");

			buildMetal = Effects("sfx_build_hammer_metal");
			breakMetal = Effects("sfx_metal_blocked");
			hitMetal = Effects("sfx_metal_blocked");

			doorOpen = Effects("sfx_door_open");
			doorClose = Effects("sfx_door_close");
			chestOpen = Effects("sfx_chest_open");
			chestClose = Effects("sfx_chest_close");

			fortifiedOpen = Effects("sfx_open_fortified_cwf");
			fortifiedClose = Effects("sfx_close_fortified_cwf");

			drawBridgeOC = Effects("sfx_oc_drawbridge_cwf");

			// Both prefabs play together, since Effects builds one EffectData per name in the
			// order given.
			addFuel = Effects("vfx_walltorch_addFuel", "sfx_FireAddFuel");

			fuelCoal = PrefabManager.Cache.GetPrefab<GameObject>("Coal").GetComponent<ItemDrop>();
			fuelResin = PrefabManager.Cache.GetPrefab<GameObject>("Resin").GetComponent<ItemDrop>();

			s_built = true;
		}

		public static EffectList Effects(params string[] prefabNames)
		{
			var data = new List<EffectList.EffectData>(prefabNames.Length);
			foreach (string sfxPrefab in prefabNames)
			{
				GameObject prefab = PrefabManager.Instance.GetPrefab(sfxPrefab);
				// A missing prefab is skipped rather than failing, so the list can be shorter than
				// the names given, or empty when none are found.
				if (!prefab)
				{
					Logger.LogWarning("[CorewoodFortified] Effect prefab '" + sfxPrefab + "' not found, skipping.");
					continue;
				}
				data.Add(new EffectList.EffectData
				{
					m_prefab = prefab
				});
			}

			return new EffectList
			{
				m_effectPrefabs = data.ToArray()
			};
		}
	}
}
