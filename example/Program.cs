// The start: does the host's part (the loader, then the game) and lists what the add-on registered.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CorewoodFortified;
using Jotunn.Managers;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The config folder comes from the first argument, or else BepInEx/config under the
        // working directory. It is set first because each plug-in's constructor opens its .cfg
        // file under Paths.ConfigPath.
        Paths.SetConfigPath(Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config")));
        // Plug-ins are created in dependency order before the game starts.
        Chainloader.Start(typeof(Jotunn.Main), typeof(CorewoodFortifiedMod));
        GameHost.Start();

        // The indexer throws if this GUID was never loaded, for example when a hard dependency was
        // missing or adding the mod's component failed.
        BaseUnityPlugin mod = Chainloader.PluginInfos["CyvaNix.CorewoodFortified"].Instance;
        System.Console.WriteLine($"{mod.Info.Metadata.Name} {mod.Info.Metadata.Version}");
        System.Console.WriteLine($"Config: {mod.Config.ConfigFilePath}");

        Piece.PieceCategory? category = PieceManager.Instance.GetPieceCategory("CoreWood-Fortified");
        foreach (GameObject prefab in PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece.m_category != category)
            {
                continue;
            }
            // A missing station tests false through Unity's object conversion and is shown as
            // none.
            string station = piece.m_craftingStation ? piece.m_craftingStation.name : "none";
            string requirements = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
            System.Console.WriteLine($"{prefab.name}: {Localization.instance.Localize(piece.m_name)} [{station}] {requirements}");
        }

        GameObject ball = ObjectDB.instance.GetItemPrefab("mm_cannon_ball");
        if (ball)
        {
            ItemDrop item = ball.GetComponent<ItemDrop>();
            // First throws if no recipe makes the item.
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item == item);
            System.Console.WriteLine($"Item {ball.name}: {Localization.instance.Localize(item.m_itemData.m_shared.m_name)} " +
                $"[{recipe.m_craftingStation.name}] " + string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
        }
        return 0;
    }
}
