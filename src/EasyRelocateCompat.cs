/*
 * Keeps this mod's turret move key and the Easy Relocate plugin from both acting on one press. If
 * that plugin is loaded, Apply uses reflection on its controller type to add a Harmony prefix that
 * blocks a relocate from starting while TurretMover.QuietCombat is true, and it binds the
 * controller's static suppress-input getter to a delegate that Busy reads. TurretMover.Tick checks
 * Busy before it starts a turret move, so each side gives way to the other. If either hook cannot
 * be found, a warning is logged and that side of the check stays off.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;

namespace CorewoodFortified
{
    internal static class EasyRelocateCompat
    {
        public const string Guid = "ModdedWolf.EasyRelocate";

        /// <summary>
        /// Set at most once, in Apply. While it is null, Busy reads false, so turret moves are
        /// never held back.
        /// </summary>
        private static Func<bool> s_busy;

        public static bool Busy
        {
            get
            {
                try
                {
                    return s_busy != null && s_busy();
                }
                catch
                {
                    // If the bound getter throws, the delegate is dropped, so later reads return
                    // false without calling into the other plugin again.
                    s_busy = null;
                    return false;
                }
            }
        }

        public static void Apply(Harmony harmony)
        {
            // When the plugin is not loaded or has no instance, nothing is patched and s_busy
            // stays null.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            {
                return;
            }
            try
            {
                Type controller = info.Instance.GetType().Assembly.GetType("EasyRelocate.RelocateController");
                MethodInfo begin = controller?.GetMethod("TryBeginRelocate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo busy = controller?
                    .GetProperty("ShouldSuppressCombatInput",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetGetMethod(true);
                if (begin != null)
                {
                    // A Harmony prefix that returns false skips the original method, so
                    // TryBeginRelocate does nothing while NotWhileMovingTurret returns false.
                    harmony.Patch(begin, prefix: new HarmonyMethod(typeof(EasyRelocateCompat), nameof(NotWhileMovingTurret)));
                }
                // CreateDelegate to Func<bool> needs a bool return type; this check keeps it from
                // throwing on a getter of another type.
                if (busy != null && busy.ReturnType == typeof(bool))
                {
                    s_busy = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), busy);
                }
                if (begin == null || s_busy == null)
                {
                    Logger.LogWarning($"[CorewoodFortified] Easy Relocate {info.Metadata.Version} " +
                                      "has changed: its key and the turret move key may both act on one press.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[CorewoodFortified] Could not keep Easy Relocate and the turret move key apart: {ex.Message}");
            }
        }

        private static bool NotWhileMovingTurret()
        {
            return !TurretMover.QuietCombat;
        }
    }
}
