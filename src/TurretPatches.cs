/*
 * Turns the mod's two turret kinds off according to config flags. When either flag is off, the
 * build menu lists are filtered after each availability update. A placed turret of a turned-off
 * kind skips FixedUpdate, refuses interaction and item use, and shows a disabled notice instead of
 * its usual hover text. Organ cannons follow enableOrganCannon only; other turrets follow
 * enableTurrets only when they carry TurretSettings.
 */
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
    internal static class TurretPatches
    {
        private const string TurretPrefab = "mm_corewood_fortified_turret";

        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        private static class PieceTableUpdateAvailablePatch
        {
            private static void Postfix(PieceTable __instance)
            {
                // With both kinds enabled, the lists are left exactly as the game built them.
                if (MainConfig.enableTurrets.Value && MainConfig.enableOrganCannon.Value)
                {
                    return;
                }

                // The pieces are removed from the flat sets and from each per-category list so
                // that no menu view still shows them.
                __instance.m_availablePieces.RemoveWhere(IsTurret);
                __instance.m_enabledPieces.RemoveWhere(IsTurret);

                foreach (System.Collections.Generic.List<Piece> pieces in __instance.m_availablePiecesByCategory)
                {
                    pieces.RemoveAll(IsTurret);
                }
            }
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.FixedUpdate))]
        private static class TurretFixedUpdatePatch
        {
            private static bool Prefix(Turret __instance)
            {
                // Skipping FixedUpdate stops all of the turret's per-tick behaviour while it is
                // turned off.
                return !IsDisabled(__instance);
            }
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
        private static class TurretInteractPatch
        {
            private static bool Prefix(Turret __instance, Humanoid character, bool hold, ref bool __result)
            {
                // When the interaction is held, no character is passed, so the refusal runs
                // without a message.
                return AllowLoading(__instance, hold ? null : character, ref __result);
            }
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
        private static class TurretUseItemPatch
        {
            private static bool Prefix(Turret __instance, Humanoid user, ref bool __result)
            {
                return AllowLoading(__instance, user, ref __result);
            }
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        private static class TurretGetHoverTextPatch
        {
            private static bool Prefix(Turret __instance, ref string __result)
            {
                if (IsDisabled(__instance))
                {
                    __result = Localization.instance.Localize(__instance.m_name + "\n" + DisabledText(__instance));
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns true to let the original method run. When the turret is turned off, it reports
        /// false as the original's result, messages the user if there is one, and skips the
        /// original.
        /// </summary>
        private static bool AllowLoading(Turret turret, Humanoid user, ref bool result)
        {
            if (!IsDisabled(turret))
            {
                return true;
            }
            if (user)
            {
                user.Message(MessageHud.MessageType.Center, DisabledText(turret));
            }
            result = false;
            return false;
        }

        private static bool IsDisabled(Turret turret)
        {
            // The organ cannon check comes first, so an organ cannon follows only its own flag
            // even if it also carries TurretSettings.
            if (turret.GetComponent<OrganCannon>())
            {
                return !MainConfig.enableOrganCannon.Value;
            }
            // A turret with neither component is never treated as turned off.
            return !MainConfig.enableTurrets.Value && turret.GetComponent<TurretSettings>();
        }

        private static string DisabledText(Turret turret)
        {
            return turret.GetComponent<OrganCannon>() ? "$text_organ_cannons_disabled" : "$text_turrets_disabled";
        }

        private static bool IsTurret(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }
            string name = piece.gameObject.name;
            // Matches on the exact prefab name and removes only the kinds whose flag is off.
            return (name == TurretPrefab && !MainConfig.enableTurrets.Value)
                || (name == OrganCannon.PrefabName && !MainConfig.enableOrganCannon.Value);
        }
    }
}
