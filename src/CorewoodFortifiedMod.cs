using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CorewoodFortified
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    // The Easy Relocate plugin is optional, so it is a soft dependency.
    [BepInDependency(EasyRelocateCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class CorewoodFortifiedMod : BaseUnityPlugin
    {
        public const string PluginName = "CorewoodFortified";
        public const string PluginVersion = "1.0.5";
        public const string PluginAuthor = "CyvaNix";
        internal const string PluginGUID = PluginAuthor + "." + PluginName;
        internal const string PluginCopy = "Copyright © " + PluginAuthor + " 2026";
        public const string PluginLink = "https://community.example/corewood-fortified";

        public static CorewoodFortifiedMod plugininstance;
        public static AssetBundle cwfortified;

        private static char pds = Path.DirectorySeparatorChar;
        public static readonly string _basePath = BepInEx.Paths.ConfigPath + pds + "CorewoodFortified";
        public static readonly string TranslationFilePath = _basePath + pds + "Translations";
        private Harmony harmony;

        public static string bundleName = "corewood_fortified";

        // Sound prefabs embedded in the asset bundle. If a prefab is missing from the built bundle the mod still loads.
        internal static readonly string[] SfxPrefabs = new[]
        {
            "sfx_open_fortified_cwf",
            "sfx_close_fortified_cwf",
            "sfx_oc_drawbridge_cwf",
            "sfx_tower_chains_cwf",
            "sfx_elevator_cwf",
            "sfx_turret_scan_cwf",
            "sfx_flames_cwf",
            "sfx_saw_cwf",
            "sfx_spikes_cwf",
            "sfx_electric_fence_cwf",
            "sfx_fence_controller_cwf",
            "sfx_cannon_shot_cwf",
        };

        /// <summary>
        /// Volatile because the watcher sets it from a background thread while Update reads and
        /// clears it on the main thread.
        /// </summary>
        private volatile bool translationsChanged;
        /// <summary>
        /// A negative value means no reload is pending.
        /// </summary>
        private float translationReloadAt = -1f;

        public void Awake()
        {
            plugininstance = this;
            MainConfig.InitConfigs(Config);
            CyvaNix.ModSettings.ModSettings.Init(this);
            if (MainConfig.modEnabled.Value)
            {
                // The folders must exist before they are read or watched.
                CheckForFolders();
                // A broken translation file (bad JSON, unreadable, ...) must not stop the whole mod
                // from loading, so localisation is loaded defensively: a failure is logged and the
                // pieces simply keep their built-in names.
                try
                {
                    LoadLocalisationData(TranslationFilePath);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[CorewoodFortified] Could not load the translation files: " + e.Message);
                }
                // Runs even after a failed load, so every piece still gets at least its built-in
                // English name.
                int missing = LocalisedText.AddMissingLocalisations();
                if (missing > 0)
                {
                    Jotunn.Logger.LogWarning("[CorewoodFortified] " + missing +
                                             " English translation(s) missing from " + TranslationFilePath +
                                             ", using built-in names for them.");
                }
                // The translation files are watched and reloaded on change (in Update).
                FileWatcher.WatchTranslationChanges(TranslationFilePath, () => translationsChanged = true);
                // Load asset bundles
                if (!LoadAssetBundles())
                {
                    Jotunn.Logger.LogError("CorewoodFortified pieces will not be loaded because the asset bundle is missing.");
                    // Without the bundle there are no sounds or pieces to add, so the Harmony
                    // patches and the relocation compatibility are also left out.
                    return;
                }
                // Add FX sound asset
                AddFXAssets();
                // Create and add custom pieces
                PrefabManager.OnVanillaPrefabsAvailable += LoadCoreWoodFortified;
                // Apply all the harmony patches
                harmony = new Harmony(PluginGUID);
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                // The soft dependency may be absent; this call is given the same Harmony instance
                // that holds the mod's patches.
                EasyRelocateCompat.Apply(harmony);
                Game.isModded = true;
            }
        }

        /// <summary>
        /// Runs every frame, so it only checks a flag and a time; the actual reload happens once
        /// per burst of file changes.
        /// </summary>
        public void Update()
        {
            // Reload, off the file watcher's background thread, once translations change. Defer a
            // little after the last change so a file that is still being written out is not loaded
            // half-finished.
            ReloadTranslationsIfChanged();

            TurretMover.Tick();
        }

        /// <summary>
        /// Called from Update, not from the file watcher's callback, so the localisation data is
        /// only touched on the main thread.
        /// </summary>
        private void ReloadTranslationsIfChanged()
        {
            if (translationsChanged)
            {
                // Each new change clears the flag and pushes the deadline back, so a burst of
                // saves leads to a single reload 0.5 s after the last one. For example, changes at
                // 10.0 s and 10.3 s give a reload at 10.8 s.
                translationsChanged = false;
                translationReloadAt = Time.time + 0.5f;
            }
            if (translationReloadAt >= 0f && Time.time >= translationReloadAt)
            {
                // The deadline is cleared before the reload is tried, so a failing reload is not
                // retried every frame.
                translationReloadAt = -1f;
                try
                {
                    LocalisedText.Reload(() => LoadLocalisationData(TranslationFilePath));
                }
                catch (Exception e)
                {
                    // Same rule as on startup: a bad file is logged, not fatal.
                    Jotunn.Logger.LogWarning("[CorewoodFortified] Could not apply the reloaded translations: " + e.Message);
                }
            }
        }

        public static void CheckForFolders()
        {
            if (!Directory.Exists(_basePath))
            {
                Jotunn.Logger.LogInfo("Creating CorewoodFortified directory");
                Directory.CreateDirectory(_basePath);
            }
            if (!Directory.Exists(TranslationFilePath))
            {
                Jotunn.Logger.LogInfo("Creating Translations folder");
                Directory.CreateDirectory(TranslationFilePath);
            }
        }

        public void LoadLocalisationData(string directory)
        {
            // Translation files must live in a language folder, e.g. Translations/English/...: the
            // folder name is the language. A file sitting straight in Translations/ is skipped.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The search includes subfolders, so nested files are found too; their language is the
            // name of their nearest parent folder.
            foreach (string file in Directory.GetFileSystemEntries(directory, "*.json", SearchOption.AllDirectories))
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(file));
                // Both sides are full paths with no trailing separator, so a file directly in the
                // root compares equal whatever form the path was given in.
                if (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase))
                {
                    Jotunn.Logger.LogWarning("[CorewoodFortified] Skipping " + file +
                                             ": translation files must be in a language folder, e.g. Translations" + pds +
                                             "English.");
                    continue;
                }
                string language = new DirectoryInfo(folder).Name;
                LocalisedText.Localization.AddJsonFile(language, File.ReadAllText(file));
            }
        }

        public static bool LoadAssetBundles()
        {
            // Load asset bundle from resources folder (Has to be like this because of how jotunn loads bundles)
            cwfortified = AssetUtils.LoadAssetBundleFromResources(bundleName, Assembly.GetExecutingAssembly());
            if (cwfortified == null)
            {
                Jotunn.Logger.LogError("Failed to load asset bundle with name: " + bundleName);
                return false;
            }
            return true;
        }

        public static void AddFXAssets()
        {
            foreach (string sfxName in SfxPrefabs)
            {
                try
                {
                    // The try is per sound, so one bad prefab does not stop the rest from being
                    // added.
                    var prefab = cwfortified.LoadAsset<GameObject>(sfxName);
                    if (!prefab)
                    {
                        Jotunn.Logger.LogWarning("[CorewoodFortified] Sound prefab '" + sfxName + "' not found in the asset bundle, skipping.");
                        continue;
                    }
                    CustomPrefab sfxPrefab = new CustomPrefab(prefab, false);
                    PrefabManager.Instance.AddPrefab(sfxPrefab);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError("Exception caught while loading custom sound '" + sfxName + "': " + e.Message);
                }
            }
        }

        private void LoadCoreWoodFortified()
        {
            try
            {
                AddFortified.LoadPieces();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Exception caught while loading CoreWoodFortified Pieces: " + e);
            }
            finally
            {
                // Unsubscribes even when loading throws, so the pieces are registered at most once
                // even if vanilla prefabs become available again.
                PrefabManager.OnVanillaPrefabsAvailable -= LoadCoreWoodFortified;
            }
        }

        /// <summary>
        /// Runs a piece registration, logging any exception together with the name of the method
        /// that failed instead of letting it escape.
        /// </summary>
        internal static void TryAddPiece(Action addPiece)
        {
            try
            {
                addPiece();
            }
            catch (Exception e)
            {
                // Method.Name identifies the failing registration; one failure does not stop the
                // other pieces from being added.
                Jotunn.Logger.LogError("Exception caught while adding " + addPiece.Method.Name + ": " + e);
            }
        }
    }
}
