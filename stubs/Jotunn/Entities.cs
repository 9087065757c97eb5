// Stand-in for Jotunn.Entities (library): custom prefabs, pieces and items.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            Config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>();
            // This stub copies only the name and description from the config onto the Piece.
            // Jotunn's own constructor also applies the rest of the PieceConfig to it, such as
            // requirements and crafting station.
            if (Piece && pieceConfig.Name != null)
            {
                Piece.m_name = pieceConfig.Name;
            }
            if (Piece && pieceConfig.Description != null)
            {
                Piece.m_description = pieceConfig.Description;
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; }
        public string PieceTable => Config.PieceTable;
        public string Category => Config.Category;
        internal PieceConfig Config { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            FixReference = fixReference;
            Config = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }
        public Recipe Recipe { get; internal set; }
        internal ItemConfig Config { get; }
    }
}
