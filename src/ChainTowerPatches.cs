using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

// Keeps the chain towers out of the ordinary build menu when they are switched off.
internal static class ChainTowerPatches
{
    /// <summary>
    /// Only static_solid colliders count as rock for the placement check below.
    /// </summary>
    private static readonly int s_rockMask = LayerMask.GetMask("static_solid");

    private static bool IsTower(Piece piece)
    {
        return piece != null && ChainTowerPieces.IsTemplate(piece.gameObject);
    }

    // The preview card for a chain tower gets the tower's link preview, green when it links and orange when not.
    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    private static class Hud_SetupPieceInfo
    {
        private static void Postfix(Hud __instance, Piece piece)
        {
            // Only the registered templates get the hint; a null piece or any other piece leaves
            // the card untouched.
            if (piece == null || !ChainTowerPieces.IsTemplate(piece.gameObject))
            {
                return;
            }
            if (string.IsNullOrEmpty(ChainTower.PreviewText))
            {
                return;
            }

            // Green when the preview links, orange when it does not.
            string color = ChainTower.PreviewLinks ? "#81c784" : "#ffb74d";
            __instance.m_pieceDescription.text += "\n\n<color=" + color + ">" + ChainTower.PreviewText + "</color>";
        }
    }

    // A shot that hits a net is not handled as a hit at all.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class Projectile_OnHit
    {
        private static bool Prefix(Collider collider)
        {
            // Returning false skips the game's hit handling, so a shot that touches any collider
            // under a NetBarrier is not processed as a hit by it; a null collider still runs the
            // original.
            return collider == null || collider.GetComponentInParent<NetBarrier>() == null;
        }
    }

    // While the placement ghost is for a chain tower and the ray found an upward surface that is neither ground, piece nor water,
    // rock just below the point counts as ground, so the tower can be placed on it.
    [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
    private static class Player_PieceRayTest
    {
        private static void Postfix(Player __instance, bool __result, Vector3 point, Vector3 normal, Piece piece, ref Heightmap heightmap, Collider waterSurface)
        {
            // Only acts when the ray hit something upward-facing (normal.y of 0.5 or more) that
            // the game did not already take as terrain, a piece or water.
            if (!__result || heightmap != null || piece != null || waterSurface != null || normal.y < 0.5f)
            {
                return;
            }

            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || ghost.GetComponent<ChainTower>() == null)
            {
                return;
            }

            // The point the ray reports lies on the surface, so look a little way into it.
            if (Physics.Raycast(point + normal * 0.1f, -normal, 0.3f, s_rockMask, QueryTriggerInteraction.Ignore))
            {
                // Handing back a heightmap makes the game treat the rock point as ground.
                heightmap = Heightmap.FindHeightmap(point);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class Player_UpdatePlacementGhost
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's active ghost is updated, so other players' ghosts and hidden
            // ghosts are skipped.
            if (__instance != Player.m_localPlayer || __instance.m_placementGhost == null || !__instance.m_placementGhost.activeInHierarchy)
            {
                return;
            }

            ChainTower tower = __instance.m_placementGhost.GetComponent<ChainTower>();
            if (tower != null)
            {
                tower.UpdateGhost();
            }
        }
    }

    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class PieceTable_UpdateAvailable
    {
        private static void Postfix(PieceTable __instance)
        {
            // With towers enabled the table is left exactly as the game built it.
            if (MainConfig.enableChainTowers.Value)
            {
                return;
            }

            // The tower has to be taken out of every list, the category tabs included, or it would
            // still show in one of them.
            __instance.m_availablePieces.RemoveWhere(IsTower);
            __instance.m_enabledPieces.RemoveWhere(IsTower);
            foreach (List<Piece> tab in __instance.m_availablePiecesByCategory)
            {
                tab.RemoveAll(IsTower);
            }
        }
    }
}
