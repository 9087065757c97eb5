// Stand-in for the optional Easy Relocate plug-in: the members EasyRelocateCompat reaches.
using BepInEx;

namespace EasyRelocate
{
    [BepInPlugin("ModdedWolf.EasyRelocate", "EasyRelocate", "1.0.0")]
    public class EasyRelocatePlugin : BaseUnityPlugin
    {
        public RelocateController Controller { get; } = new RelocateController();
    }

    public class RelocateController
    {
        // While true the game's attack and block input belong to the relocation.
        public static bool ShouldSuppressCombatInput { get; set; }

        public bool Relocating { get; private set; }

        public bool TryBeginRelocate()
        {
            if (Relocating)
            {
                return false;
            }
            Relocating = true;
            ShouldSuppressCombatInput = true;
            return true;
        }
    }
}
