namespace CorewoodFortified;

/// <summary>
/// Keeps the traps and controllers out of the build menu when they are disabled.
/// </summary>
internal static class TrapPatches
{
    private static bool IsTrapPiece(Piece piece)
    {
        return piece && (piece.GetComponent<TrapEnabler>() || piece.GetComponent<TrapController>());
    }

    [HarmonyLib.HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class PieceTableUpdateAvailablePatch
    {
        private static void Postfix(PieceTable __instance)
        {
            // With traps enabled the list is left as the game built it.
            if (MainConfig.enableTraps.Value)
            {
                return;
            }

            // Drops the trap pieces from what the build menu offers:
            __instance.m_availablePieces.RemoveWhere(IsTrapPiece);
            // Every list the menu reads is filtered, so the pieces vanish from each view of it.
            __instance.m_enabledPieces.RemoveWhere(IsTrapPiece);

            foreach (System.Collections.Generic.List<Piece> list in __instance.m_availablePiecesByCategory)
            {
                list.RemoveAll(IsTrapPiece);
            }

        }
    }
}
