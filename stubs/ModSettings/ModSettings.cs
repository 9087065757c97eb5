// Stand-in for CyvaNix.ModSettings, the author's settings library, which is not here: written from its one caller.
using BepInEx;

namespace CyvaNix.ModSettings
{
    public static class ModSettings
    {
        // Saves the plug-in's bound settings, so its file lists every setting.
        public static void Init(BaseUnityPlugin plugin)
        {
            plugin.Config.Save();
        }
    }
}
