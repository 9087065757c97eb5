using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// A fence controller's own store only ever holds Eitr: every way of adding an item to an
/// inventory refuses anything else there, and dragging onto an occupied slot is patched
/// separately.
/// </summary>
internal static class FencePatches
{
	private static bool IsFenceStore(Inventory inventory)
	{
		// Matched by name, so any inventory with this name gets the Eitr-only rule.
		return inventory != null && inventory.m_name == FenceController.ContainerName;
	}

	private static bool Refuses(Inventory inventory, ItemDrop.ItemData item)
	{
		return IsFenceStore(inventory) && !FenceController.IsEitr(item);
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
	private static class AddItemPatch
	{
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
		{
			// Sets the result and, when refused, skips the original so nothing is added.
			return __result = !Refuses(__instance, item);
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
	private static class AddItemAtPatch
	{
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
		{
			return __result = !Refuses(__instance, item);
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
	private static class AddItemAmountPatch
	{
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
		{
			return __result = !Refuses(__instance, item);
		}
	}

	[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
	private static class CanAddItemPatch
	{
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
		{
			return __result = !Refuses(__instance, item);
		}
	}

	/// <summary>
	/// Dragging anything else onto an occupied slot swaps the occupant back into that store, which
	/// bypasses the AddItem checks: refuse then too.
	/// </summary>
	[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
	private static class DropItemPatch
	{
		private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
		{
			Inventory inventory = __instance.GetInventory();
			ItemDrop.ItemData occupant = inventory.GetItemAt(pos.x, pos.y);
			// Refused when the item dropped is not Eitr, or when the displaced occupant would go
			// back into a fence store it may not enter.
			if (Refuses(inventory, item) || (occupant != null && occupant != item && Refuses(fromInventory, occupant)))
			{
				__result = false;
				return false;
			}
			return true;
		}
	}
}
