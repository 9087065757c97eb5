/*
 * Decides whether an auto-jump ledge belongs to one of the four fortified stairs prefabs. A flag
 * stored on the object can send a stairs piece back to the game's own ledge handling.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CorewoodFortified;

internal static class LadderManager
{
    public const int IsEligibleOverrideHash = 1026132609;
    public const int IsEligibleOverrideUseVanilla = 1;

    private static readonly HashSet<int> EligiblePrefabs = new()
    {
        "mm_corewood_fortified_wall_stairs".GetStableHashCode(),
        "mm_corewood_fortified_wall_stairs_alt".GetStableHashCode(),
        "mm_corewood_fortified_wall_stairs_roofed".GetStableHashCode(),
        "mm_corewood_fortified_wall_stairs_alt_roofed".GetStableHashCode(),
    };

    public static bool IsEligibleLadder(AutoJumpLedge autoJumpLedge)
    {
        var znetView = autoJumpLedge.GetComponentInParent<ZNetView>();
        if (!znetView || !znetView.IsValid())
        {
            return false;
        }

        var zdo = znetView.GetZDO();
        // A stored value of exactly 1 under this key opts the piece out; any other value leaves
        // the prefab check to decide.
        if (zdo.GetInt(IsEligibleOverrideHash) == IsEligibleOverrideUseVanilla)
        {
            return false;
        }

        return EligiblePrefabs.Contains(zdo.GetPrefab());
    }
}
