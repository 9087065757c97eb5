using System.Collections.Generic;
using HarmonyLib;

namespace CorewoodFortified
{
  // The elevator pieces can be turned off, which makes them drop out of the build menu.
  // This runs after the piece table has worked out what is available and filters its result.
  internal static class ElevatorPatches
  {
    private static readonly HashSet<string> s_elevatorPrefabs = new HashSet<string>
    {
      "mm_corewood_fortified_wall_elevator",
      "mm_corewood_fortified_corner_tower",
    };

    private static bool IsElevator( Piece piece ) =>
      piece != null && s_elevatorPrefabs.Contains( piece.gameObject.name );

    // When the setting is off, the pieces must not show up in the build menu.
    [HarmonyPatch( typeof( PieceTable ), "UpdateAvailable" )]
    private static class PieceTableUpdateAvailablePatch
    {
      private static void Postfix( PieceTable __instance )
      {
        if( MainConfig.enableElevators.Value )
          return;
        // All three collections are filtered so the pieces disappear both from the list of
        // available pieces and from every category tab.
        __instance.m_availablePieces.RemoveWhere( IsElevator );
        __instance.m_enabledPieces.RemoveWhere( IsElevator );
        foreach( List<Piece> list in __instance.m_availablePiecesByCategory )
          list.RemoveAll( IsElevator );
      }
    }
  }
}
