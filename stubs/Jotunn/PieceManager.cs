// Stand-in for Jotunn.Managers (library): PieceManager and ItemManager, which put custom pieces and items into the game's tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance { get; } = new PieceManager();

        private static bool GameReady => ZNetScene.instance && ObjectDB.instance;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.Piece)
            {
                Logger.LogError($"{customPiece.PiecePrefab.name} has no Piece component, it is not added.");
                return false;
            }
            // No duplicate check here: a piece added twice is listed twice, while Jotunn rejects
            // it and returns false.
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            if (GameReady)
            {
                Register(customPiece);
            }
            return true;
        }

        // The category named so: one of the game's, or a custom one added by a piece.
        public Piece.PieceCategory? GetPieceCategory(string categoryName)
        {
            if (Enum.GetNames(typeof(Piece.PieceCategory)).Contains(categoryName))
            {
                return (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), categoryName);
            }
            return categories.TryGetValue(categoryName, out Piece.PieceCategory category) ? category : null;
        }

        // The piece table held by one of the game's items (the hammer holds "_HammerPieceTable").
        public PieceTable GetPieceTable(string name)
        {
            // Only a table object named exactly so is found; Jotunn also accepts short names such
            // as Hammer.
            foreach (GameObject item in ObjectDB.instance ? ObjectDB.instance.m_items : new List<GameObject>())
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table && table.name == name)
                {
                    return table;
                }
            }
            return null;
        }

        internal void RegisterAll()
        {
            if (GameReady)
            {
                pieces.ForEach(Register);
            }
        }

        private void Register(CustomPiece custom)
        {
            PieceTable table = GetPieceTable(custom.PieceTable);
            if (!table)
            {
                Logger.LogWarning($"Piece table {custom.PieceTable} not found, {custom.PiecePrefab.name} cannot be built.");
                return;
            }
            if (table.m_pieces.Contains(custom.PiecePrefab))
            {
                return;
            }
            custom.Piece.m_resources = Requirements(custom.Config.Requirements);
            custom.Piece.m_craftingStation = Station(custom.Config.CraftingStation);
            if (!string.IsNullOrEmpty(custom.Category))
            {
                Piece.PieceCategory category = GetPieceCategory(custom.Category) ?? AddCategory(custom.Category);
                custom.Piece.m_category = category;
                if (!table.m_categories.Contains(category))
                {
                    table.m_categories.Add(category);
                    table.m_categoryLabels.Add(custom.Category);
                }
            }
            table.m_pieces.Add(custom.PiecePrefab);
        }

        // A custom category gets the next value after every value the game and earlier custom categories use.
        private Piece.PieceCategory AddCategory(string name)
        {
            int next = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Concat(categories.Values.Cast<int>()).Max() + 1;
            categories[name] = (Piece.PieceCategory)next;
            return (Piece.PieceCategory)next;
        }

        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? Array.Empty<RequirementConfig>())
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(config.Item);
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    Logger.LogWarning($"Requirement item {config.Item} not found, it is left out.");
                    continue;
                }
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = config.Amount,
                    m_amountPerLevel = config.AmountPerLevel,
                    m_recover = config.Recover
                });
            }
            return requirements.ToArray();
        }

        internal static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            CraftingStation station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (!station)
            {
                Logger.LogWarning($"Crafting station {name} not found.");
            }
            return station;
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            if (ObjectDB.instance)
            {
                Register(customItem);
            }
            return true;
        }

        internal void RegisterAll()
        {
            if (ObjectDB.instance)
            {
                items.ForEach(Register);
            }
        }

        private static void Register(CustomItem custom)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db.m_items.Contains(custom.ItemPrefab))
            {
                custom.ItemDrop.m_itemData.m_dropPrefab = custom.ItemPrefab;
                db.m_items.Add(custom.ItemPrefab);
            }
            if (!custom.Recipe && custom.Config.Requirements is { Length: > 0 })
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + custom.ItemPrefab.name;
                recipe.m_item = custom.ItemDrop;
                recipe.m_amount = custom.Config.Amount;
                recipe.m_enabled = true;
                recipe.m_craftingStation = PieceManager.Station(custom.Config.CraftingStation);
                recipe.m_resources = PieceManager.Requirements(custom.Config.Requirements);
                custom.Recipe = recipe;
            }
            if (custom.Recipe && !db.m_recipes.Contains(custom.Recipe))
            {
                db.m_recipes.Add(custom.Recipe);
            }
        }
    }
}
