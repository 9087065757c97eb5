/*
 * Registers three sizes of chain tower as hammer pieces built at the forge, each loaded from the
 * mod's asset bundle and given a cost, place and wear effects, an icon and the ChainTower
 * behaviour. AddTower runs every step for one size, and only towers it registers in full are
 * recorded. Other code recognises the towers either by the stable hash of a prefab name or by the
 * exact template object, so the two lookups answer different questions.
 */
using System.Collections.Generic;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CorewoodFortified;

// Registers the chain tower pieces that the CoreWood-Fortified asset bundle ships, and knows how
// to recognise them again.
internal static class ChainTowerPieces
{
    public const string SmallPrefab = "mm_corewood_chain_tower_small";
    public const string MediumPrefab = "mm_corewood_chain_tower_medium";
    public const string LargePrefab = "mm_corewood_chain_tower_large";

    /// <summary>
    /// The hashes come from the same name strings as the constants above, so IsTower matches by
    /// name hash even for a size whose asset failed to load.
    /// </summary>
    public static readonly int SmallHash = SmallPrefab.GetStableHashCode();
    public static readonly int MediumHash = MediumPrefab.GetStableHashCode();
    public static readonly int LargeHash = LargePrefab.GetStableHashCode();

    private static readonly HashSet<int> s_hashes = new HashSet<int> { SmallHash, MediumHash, LargeHash };
    /// <summary>
    /// Filled only by AddTower after a tower is registered, so it stays empty until the Add methods
    /// run, and a size missing from the bundle never appears here.
    /// </summary>
    private static readonly HashSet<GameObject> s_templates = new HashSet<GameObject>();

    public static bool IsTower(int prefab)
    {
        return s_hashes.Contains(prefab);
    }

    /// <summary>
    /// Compares object identity against the registered templates, so a placed copy of a tower is
    /// not matched here; use IsTower with a prefab hash for those.
    /// </summary>
    public static bool IsTemplate(GameObject piece)
    {
        return piece != null && s_templates.Contains(piece);
    }

    public static void AddPieceChainTowerSmall()
    {
        AddTower(SmallPrefab, 12, 10, 1, 2);
    }

    public static void AddPieceChainTowerMedium()
    {
        AddTower(MediumPrefab, 20, 16, 2, 4);
    }

    public static void AddPieceChainTowerLarge()
    {
        AddTower(LargePrefab, 30, 24, 3, 6);
    }

    /// <summary>
    /// The four amounts are the counts of round logs, wood, chain and iron; Recover is set on each,
    /// so the materials are given back when the piece is taken down.
    /// </summary>
    private static void AddTower(string prefab, int roundLog, int wood, int chain, int iron)
    {
        GameObject gameObject = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(prefab);
        // A missing asset logs a warning and returns before anything is registered or recorded, so
        // the other sizes still load.
        if (!gameObject)
        {
            Jotunn.Logger.LogWarning("[CorewoodFortified] " + prefab + " is not in the asset bundle, skipping it.");
            return;
        }

        PieceConfig config = new PieceConfig
        {
            CraftingStation = "forge",
            PieceTable = "_HammerPieceTable",
            Category = "CoreWood-Fortified",
            Usage = new[] { PieceUsages.Building, PieceUsages.Defense },
            Requirements = new[]
            {
                new RequirementConfig { Item = "RoundLog", Amount = roundLog, Recover = true },
                new RequirementConfig { Item = "Wood", Amount = wood, Recover = true },
                new RequirementConfig { Item = "Chain", Amount = chain, Recover = true },
                new RequirementConfig { Item = "Iron", Amount = iron, Recover = true }
            }
        };
        CustomPiece customPiece = new CustomPiece(gameObject, true, config);

        // Assumes the prefab carries a Piece component; unlike WearNTear, it is not checked.
        gameObject.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
        SetWearEffects(gameObject, PieceAssets.hitWood, PieceAssets.breakWood);
        Prepare(gameObject);
        PieceManager.Instance.AddPiece(customPiece);
        // Recorded last, after PieceManager has the piece, so IsTemplate only reports towers that
        // reached registration.
        s_templates.Add(gameObject);
    }

    // Gives the piece an icon rendered from its model if the bundle has none, and the tower behaviour.
    private static void Prepare(GameObject gameObject)
    {
        Piece piece = gameObject.GetComponent<Piece>();
        if (piece.m_icon == null)
        {
            gameObject.FixReferences(true);
            // The icon is rendered from a child named "New"; if there is none, the icon stays
            // null.
            Transform model = gameObject.transform.Find("New");
            piece.m_icon = model != null ? TowerIcon.Render(model.gameObject) : null;
        }

        // The check keeps a second ChainTower from being added to a prefab that already has one.
        if (gameObject.GetComponent<ChainTower>() == null)
        {
            gameObject.AddComponent<ChainTower>();
        }
    }

    private static void SetWearEffects(GameObject piece, EffectList hit, EffectList destroyed)
    {
        WearNTear wear = piece.GetComponent<WearNTear>();
        // Without WearNTear the piece keeps its own effects and registration goes on; only this
        // step is skipped.
        if (!wear)
        {
            Jotunn.Logger.LogWarning("[CorewoodFortified] " + piece.name + " has no WearNTear component, skipping its hit and break effects.");
            return;
        }

        wear.m_destroyedEffect = destroyed;
        wear.m_hitEffect = hit;
    }
}
