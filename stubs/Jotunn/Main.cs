// Stand-in for Jotunn (library): its plug-in, which hooks the game's prefab and language set-up, its Logger, and FixReferences.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private static Harmony harmony;

        public void Awake()
        {
            if (harmony != null)
            {
                return;
            }
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(Main), nameof(AfterZNetSceneAwake)));
            harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"),
                postfix: new HarmonyMethod(typeof(Main), nameof(AfterSetupLanguage)));
        }

        // Registers the custom prefabs, tells the mods the game's prefabs are there, then puts
        // the custom pieces and items into the game's tables.
        private static void AfterZNetSceneAwake(ZNetScene __instance)
        {
            PrefabManager.Instance.RegisterAll(__instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PieceManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
        }

        private static void AfterSetupLanguage(Localization __instance, string language)
        {
            LocalizationManager.Instance.AddTo(__instance, language);
        }
    }

    public static class Logger
    {
        // Every line logged, in order, for the host to read.
        public static readonly List<string> Lines = new List<string>();

        public static void LogDebug(object data) => Log("Debug", data);
        public static void LogInfo(object data) => Log("Info", data);
        public static void LogWarning(object data) => Log("Warning", data);
        public static void LogError(object data) => Log("Error", data);

        private static void Log(string level, object data)
        {
            string line = $"[{level}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }
            System.Console.WriteLine(line);
        }
    }

    public static class PrefabExtension
    {
        // Bundled prefabs here hold real references, no mock ones, so there is nothing to replace.
        public static void FixReferences(this GameObject gameObject, bool recursive)
        {
        }
    }
}
