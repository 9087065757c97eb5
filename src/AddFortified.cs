/*
 * Registers the mod's building, combat, lighting and trap pieces with Jotunn's PieceManager.
 * LoadPieces first initialises PieceAssets, then hands each registration method to
 * CorewoodFortifiedMod.TryAddPiece in a fixed, grouped order. Most methods follow one pattern:
 * load a prefab from the cwfortified bundle (or clone it first), wrap it in a CustomPiece with
 * hammer table, category, crafting station and costs, overwrite its place, hit, break and door
 * effects with PieceAssets lists, attach behaviour components, and register it last. Shared
 * private helpers copy turret, ward and workbench settings from vanilla prefabs fetched by name.
 * When a component or prefab is missing they log a warning and skip or fall back instead of
 * throwing.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// Static-only holder with no fields; everything it configures is stored on the prefab
    /// GameObjects and in Jotunn's managers, so calling a registration method twice would build and
    /// register a second CustomPiece for the same prefab.
    /// </summary>
    internal class AddFortified
    {
        /// <summary>
        /// Passes method groups rather than results, so TryAddPiece receives each registration as a
        /// delegate and controls when it runs. The order here is the order pieces reach
        /// PieceManager, grouped into building, combat, lighting and trap sections.
        /// </summary>
        public static void LoadPieces()
        {
            // Must run before any registration below, because those methods read PieceAssets
            // fields such as buildWood, hitWood, breakWood, doorOpen, fortifiedOpen and fuelCoal,
            // and call PieceAssets.Effects.
            PieceAssets.Init();

            //building pieces:
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedEntrance);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedEntranceDrawbridge);
            // The entrance trap is built through the trap helper, so it gets the artisan-station
            // cost, trap components and derived name tokens rather than the building-piece setup
            // used by its neighbours.
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedEntranceTrap);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWall);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallStairs);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallStairsAlt);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedTjunction);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCorner);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCornerAlt);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCornerCurved);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallElevator);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWatchtower);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedEntranceRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedEntranceDrawbridgeRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallStairsRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedWallStairsAltRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedTjunctionRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCornerRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCornerAltRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedCornerCurvedRoofed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedGates);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedDrawbridge);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedLiftGate);
            CorewoodFortifiedMod.TryAddPiece(AddPieceInternalWall);
            CorewoodFortifiedMod.TryAddPiece(AddPieceInternalDoorway);
            CorewoodFortifiedMod.TryAddPiece(AddPieceInternalCorner);
            CorewoodFortifiedMod.TryAddPiece(AddPieceInternalCurvedCorner);
            CorewoodFortifiedMod.TryAddPiece(AddPieceInternalTjunction);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedFence);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedFenceLarge);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedFenceWindowed);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedFenceGate);

            //combat pieces:
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedBallista);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedOrganCannon);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikes);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikesBronze);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikesIron);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikesBlackMetal);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikesFlametal);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedSpikesBloodgold);
            //light towers:
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedBrazierSmall);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFortifiedBrazierLarge);
            // Chain towers and the zipline post are registered from other classes but go through
            // the same TryAddPiece path, so their order in the lighting group is fixed here.
            CorewoodFortifiedMod.TryAddPiece(ChainTowerPieces.AddPieceChainTowerSmall);
            CorewoodFortifiedMod.TryAddPiece(ChainTowerPieces.AddPieceChainTowerMedium);
            CorewoodFortifiedMod.TryAddPiece(ChainTowerPieces.AddPieceChainTowerLarge);
            CorewoodFortifiedMod.TryAddPiece(ZiplineSetup.AddPieceZiplinePost);

            //traps:
            CorewoodFortifiedMod.TryAddPiece(AddPieceFlameTrap);
            // Flame trap, saw wall, spike floor, floor blades and ground trap all go through
            // AddTrapPiece; the trap controller, both electric fences and the fence controller
            // below build their CustomPiece themselves.
            CorewoodFortifiedMod.TryAddPiece(AddPieceSawWall);
            CorewoodFortifiedMod.TryAddPiece(AddPieceSpikeFloor);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFloorBlades);
            CorewoodFortifiedMod.TryAddPiece(AddPieceGroundTrap);
            CorewoodFortifiedMod.TryAddPiece(AddPieceTrapController);
            CorewoodFortifiedMod.TryAddPiece(AddPieceElectricFence);
            CorewoodFortifiedMod.TryAddPiece(AddPieceElectricFence4m);
            CorewoodFortifiedMod.TryAddPiece(AddPieceFenceController);
        }

        // BUILDING PIECES
        public static void AddPieceFortifiedEntrance()
        {
            // Template for the building pieces: LoadAsset returns the bundle prefab, and because
            // obj is a reference, every edit made after the CustomPiece is constructed lands on
            // the same object the piece wraps. Cost is 30 RoundLog plus 8 Wood, and Recover = true
            // on each requirement means the materials are returned when the piece is
            // deconstructed.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_entrance");
            // The second constructor argument true is Jotunn's fixReference flag, asking it to
            // resolve mock references inside the prefab when the piece is added. CraftingStation
            // names the vanilla station prefab that must be near the player, here the workbench.
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            // Assigns the shared PieceAssets list by reference, so every piece that uses buildWood
            // plays the same EffectList instance when placed. This line assumes the prefab has a
            // Piece component.
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            // Replaces the WearNTear hit and destroy effects; if the prefab has no WearNTear, the
            // helper only logs a warning and the piece keeps whatever it had.
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Registration comes last so the piece is handed to Jotunn only after its effects are
            // set.
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedEntranceDrawbridge()
        {
            // Loads the large drawbridge asset, so the method and asset names differ. It costs the
            // same as the plain entrance (30 RoundLog, 8 Wood) plus 8 Chain.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_drawbridge_large");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true },
                        new RequirementConfig{ Item = "Chain", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Gives the entrance's Door component the fortified open and close sounds; without a
            // Door the helper warns and leaves the piece doorless but still registered.
            SetDoorEffects(obj, PieceAssets.fortifiedOpen, PieceAssets.fortifiedClose);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedEntranceTrap()
        {
            // CreateClonedPrefab copies the bundle asset under a "_cwf_setup" name, so the
            // components that EntranceTrap.Setup and the trap helper add go onto the copy and the
            // loaded asset itself is left unchanged.
            GameObject obj = PrefabManager.Instance.CreateClonedPrefab("mm_corewood_fortified_entrance_trap_cwf_setup", CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_entrance_trap"));
            // Renamed back because AddTrapPiece builds its tokens from gameObject.name: with this
            // rename they become "$piece_mm_corewood_fortified_entrance_trap" and
            // "$piece_mm_corewood_fortified_entrance_trap_description", instead of carrying the
            // "_cwf_setup" suffix.
            obj.name = "mm_corewood_fortified_entrance_trap";
            // Registers the piece at the artisan station for 30 RoundLog plus 8 BlackMetal, adds
            // the enabler and damage components, and calls PieceManager.AddPiece.
            // EntranceTrap.Setup and the sound run afterwards, but they still modify the same
            // object that was registered.
            AddTrapPiece(obj, "RoundLog", 30, "BlackMetal", 8, MainConfig.entranceTrapTriggerRadius, MainConfig.entranceTrapDamage);
            EntranceTrap.Setup(obj);
            // Reuses the saw loop sound at pitch 1 with the entrance trap's own volume setting, so
            // its loudness is configured separately from the saw wall.
            TrapLoopSound.AddTo(obj, "sfx_saw_cwf", MainConfig.entranceTrapSoundVolume, 1f);
        }

        public static void AddPieceFortifiedWall()
        {
            // The straight wall costs 40 RoundLog and 8 Wood, ten logs more than the entrance and
            // the plain corners.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallStairs()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_stairs");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallStairsAlt()
        {
            // Both stair variants share the plain entrance's 30 RoundLog plus 8 Wood cost; only
            // the loaded asset differs.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_stairs_alt");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedTjunction()
        {
            // The T-junction is the costliest unroofed wall section at the workbench: 40 RoundLog
            // plus 12 Wood.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_tjunction");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCorner()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCornerAlt()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_alt");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCornerCurved()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_curved");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallElevator()
        {
            // ElevatorSetup.Prepare runs before AddPiece, so whatever it changes on the prefab is
            // already in place when the piece is registered. The watchtower below is the only
            // other piece in this file prepared this way.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_elevator");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 35, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            ElevatorSetup.Prepare(obj);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWatchtower()
        {
            // Loads the "corner_tower" asset under the watchtower name. It is the only wall
            // section in the building group that needs a forge rather than a workbench, and it
            // costs 60 RoundLog, 20 Wood and 3 Iron.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_tower");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 60, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 3, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            ElevatorSetup.Prepare(obj);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedEntranceRoofed()
        {
            // Roofed variants mostly cost more than their open versions, for example 40 RoundLog
            // plus 10 Wood here against 30 plus 8 for the plain entrance.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_entrance_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 10, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedEntranceDrawbridgeRoofed()
        {
            // The roofed drawbridge costs 40 RoundLog, 12 Wood, 8 Chain and 2 Iron, adding Iron on
            // top of the plain drawbridge entrance, and uses the same fortified door sounds.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_drawbridge_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true },
                        new RequirementConfig{ Item = "Chain", Amount = 8, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            SetDoorEffects(obj, PieceAssets.fortifiedOpen, PieceAssets.fortifiedClose);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallRoofed()
        {
            // Unlike the other roofed sections, the roofed wall costs exactly what the plain wall
            // does: 40 RoundLog plus 8 Wood.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallStairsRoofed()
        {
            // Both roofed stair variants cost 45 RoundLog plus 12 Wood, against 30 plus 8 for the
            // open stairs.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_stairs_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 45, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedWallStairsAltRoofed()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_wall_stairs_alt_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 45, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedTjunctionRoofed()
        {
            // The roofed T-junction is the most expensive roofed section at 50 RoundLog plus 16
            // Wood.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_tjunction_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 50, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 16, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCornerRoofed()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 10, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCornerAltRoofed()
        {
            // The asset key puts "roofed" before "alt", the reverse of the method name. It has to
            // match the bundle exactly, or LoadAsset finds nothing.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_roofed_alt");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedCornerCurvedRoofed()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_corner_curved_roofed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 40, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedGates()
        {
            // Gates need a forge and 1 Bronze, and they get the ordinary door sounds from
            // PieceAssets rather than the fortified ones used by entrances and the lift gate.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_gates");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 6, Recover = true },
                        new RequirementConfig{ Item = "Bronze", Amount = 1, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            SetDoorEffects(obj, PieceAssets.doorOpen, PieceAssets.doorClose);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedDrawbridge()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_drawbridge");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 8, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Chain", Amount = 6, Recover = true },
                        new RequirementConfig{ Item = "Bronze", Amount = 4, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Passes the same drawBridgeOC list as both open and close effect, so both directions
            // play one shared sound set.
            SetDoorEffects(obj, PieceAssets.drawBridgeOC, PieceAssets.drawBridgeOC);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedLiftGate()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_liftgate");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Bronze", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // The lift gate uses the fortified open and close sounds, like the entrance
            // drawbridges; it costs 10 RoundLog, 20 Wood and 8 Bronze at a forge.
            SetDoorEffects(obj, PieceAssets.fortifiedOpen, PieceAssets.fortifiedClose);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceInternalWall()
        {
            // Internal pieces pass only PieceUsages.Building, whereas the fortified walls also
            // pass Defense.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_internal_wall");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceInternalDoorway()
        {
            // The internal doorway is the cheapest internal piece at 15 RoundLog plus 8 Wood; the
            // wall, corner and curved corner take 20 plus 8, and the T-junction 30 plus 12.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_internal_doorway");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 15, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceInternalCorner()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_internal_corner");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceInternalCurvedCorner()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_internal_corner_curved");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceInternalTjunction()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_internal_tjunction");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 30, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 12, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedFence()
        {
            // The fences have a single requirement: 4 RoundLog here, 8 for the large fence and 6
            // for the windowed one.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_fence");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 4, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedFenceLarge()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_fence_large");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 8, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedFenceWindowed()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_fence_windowed");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 6, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedFenceGate()
        {
            // The fence gate is the only fence needing Bronze (1) and gets ordinary door sounds,
            // so it must carry a Door component for those to apply.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_fence_gate");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 4, Recover = true },
                        new RequirementConfig{ Item = "Bronze", Amount = 1, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            SetDoorEffects(obj, PieceAssets.doorOpen, PieceAssets.doorClose);
            PieceManager.Instance.AddPiece(piece);
        }

        // COMBAT PIECES
        public static void AddPieceFortifiedBallista()
        {
            // Combat pieces set explicit Name and Description tokens, whereas the building pieces
            // above leave both unset in their config.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_turret");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_fortified_turret",
                Description = "$piece_mm_corewood_fortified_turret_description",
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "BlackMetal", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "YggdrasilWood", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "MechanicalSpring", Amount = 3, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Copies ammo, targets, effects and range marker from the vanilla turret before
            // TurretSettings and TurretAutoReload are attached, so the Turret is already filled
            // when they are set up. If the Turret or the vanilla prefab is missing, this step only
            // logs a warning.
            SetTurretFromVanilla(obj);
            TurretSettings.Init(obj);
            // The two settings are passed as lambdas, so each call reads the current config Value
            // instead of a value captured once at registration; auto reload counts as on only when
            // both enableTurrets and turretAutoReload are true.
            TurretAutoReload.Init(obj,
                () => MainConfig.enableTurrets.Value && MainConfig.turretAutoReload.Value,
                () => MainConfig.turretAutoReloadRange.Value);
            // Adds the scan-sound emitter only if the "sfx_turret_scan_cwf" prefab can be found;
            // otherwise the ballista works without that sound.
            AddTurretScanSound(obj);
            // The ballista gets MovableTurret unconditionally, while the organ cannon below only
            // gets it when its setup succeeds.
            obj.AddComponent<MovableTurret>();
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedOrganCannon()
        {
            // Cloned and renamed back like the entrance trap, so OrganCannon.Setup's changes go
            // onto a copy while the name used in log messages and lookups stays
            // "mm_corewood_organ_cannon".
            GameObject obj = PrefabManager.Instance.CreateClonedPrefab("mm_corewood_organ_cannon_cwf_setup", CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_organ_cannon"));
            obj.name = "mm_corewood_organ_cannon";
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_organ_cannon",
                Description = "$piece_mm_corewood_organ_cannon_description",
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "BlackMetal", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "YggdrasilWood", Amount = 10, Recover = true },
                        new RequirementConfig{ Item = "MechanicalSpring", Amount = 4, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 4, Recover = true }
                    }
            });
            // Wood place and wear effects are applied before any cannon setup, so they are in
            // place even when the later steps are skipped.
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // PrefabManager.Cache looks up the vanilla turret by prefab name. If it is missing,
            // vanilla is null, and the expression avoids calling GetComponent on null.
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("piece_turret");
            Turret vanilla = prefab ? prefab.GetComponent<Turret>() : null;
            // CannonBall.Add is called even when vanilla is null; a falsy result stops the setup
            // in the condition below.
            ItemDrop projectile = CannonBall.Add(vanilla);
            // The && chain runs left to right: OrganCannon.Setup runs only if a projectile exists,
            // and the vanilla check comes last because SetTurretMarker reads vanilla.m_marker. If
            // any part is false, the marker, auto reload and MovableTurret are all skipped.
            if (projectile && OrganCannon.Setup(obj, projectile, vanilla, GetCannonShotEffect(vanilla)) && vanilla)
            {
                SetTurretMarker(obj, obj.GetComponent<Turret>(), vanilla);
                // Same lambda pattern as the ballista, gated by enableOrganCannon and
                // cannonAutoReload, with its own range setting.
                TurretAutoReload.Init(obj,
                    () => MainConfig.enableOrganCannon.Value && MainConfig.cannonAutoReload.Value,
                    () => MainConfig.cannonAutoReloadRange.Value);
                obj.AddComponent<MovableTurret>();
            }
            // Registered whether or not the cannon setup succeeded, so the piece can still be
            // built with only its wood effects configured.
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Builds the cannon's shot effect: the mod's "sfx_cannon_shot_cwf" entries first, then the
        /// vanilla turret's non-sound entries. For example, if the vanilla list held entries named
        /// "sfx_a" and "fx_b", the result is the mod entries followed by "fx_b".
        /// </summary>
        private static EffectList GetCannonShotEffect(Turret vanilla)
        {
            // new List copies the PieceAssets array entries, so the AddRange below never alters
            // the array inside the shared PieceAssets list.
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>(PieceAssets.Effects("sfx_cannon_shot_cwf").m_effectPrefabs);
            // Entries with a null prefab, and those whose prefab name starts with "sfx_", are
            // dropped. This swaps the vanilla sound for the mod's while keeping the vanilla
            // turret's other shot effects.
            if (vanilla && vanilla.m_shootEffect != null) effects.AddRange(vanilla.m_shootEffect.m_effectPrefabs.Where((effect) => effect.m_prefab && !effect.m_prefab.name.StartsWith("sfx_")));
            // Returns a fresh EffectList, so neither the PieceAssets list nor the vanilla turret's
            // m_shootEffect is modified.
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        public static void AddPieceFortifiedSpikes()
        {
            // The plain spikes cost 2 RoundLog plus 2 Wood at a workbench; each metal variant
            // below adds 2 of its metal and moves to a higher station.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedSpikesBronze()
        {
            // Bronze and iron spikes need a forge, blackmetal spikes the artisan station, flametal
            // spikes the black forge, and the gold variant "piece_FrostFoundry".
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes_bronze");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Bronze", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedSpikesIron()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes_iron");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedSpikesBlackMetal()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes_blackmetal");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_artisanstation",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "BlackMetal", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedSpikesFlametal()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes_flametal");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "blackforge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Flametal", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedSpikesBloodgold()
        {
            // The method name says Bloodgold, but the asset key ends in "_gold" and the item
            // requirement is "Gold"; both strings must match the bundle and the game's item names
            // as written.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_spikes_gold");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "piece_FrostFoundry",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Gold", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedBrazierSmall()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_brazier_small");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Lighting },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Coal", Amount = 5, Recover = false }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Fuel setup is optional: without a Fireplace component the brazier is still
            // registered, only without the coal fuel item and fuel-added effect.
            Fireplace fireplace = obj.GetComponent<Fireplace>();
            if (fireplace)
            {
                // Sets the fuel item the fireplace takes to PieceAssets.fuelCoal, and its
                // fuel-added effect to PieceAssets.addFuel.
                fireplace.m_fuelItem = PieceAssets.fuelCoal;
                fireplace.m_fuelAddedEffects = PieceAssets.addFuel;
            }
            else
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] mm_corewood_fortified_brazier_small has no Fireplace component, skipping its fuel setup.");
            }
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFortifiedBrazierLarge()
        {
            // The large brazier differs from the small one only in its asset and a Wood cost of 4
            // instead of 2.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fortified_brazier_large");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Lighting },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "Wood", Amount = 4, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Coal", Amount = 5, Recover = false }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            Fireplace fireplace = obj.GetComponent<Fireplace>();
            if (fireplace)
            {
                fireplace.m_fuelItem = PieceAssets.fuelCoal;
                fireplace.m_fuelAddedEffects = PieceAssets.addFuel;
            }
            else
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] mm_corewood_fortified_brazier_large has no Fireplace component, skipping its fuel setup.");
            }
            PieceManager.Instance.AddPiece(piece);
        }

        //Trap Pieces

        public static void AddPieceFlameTrap()
        {
            // AddTrapPiece returns the loaded prefab, so the loop sound is attached to the already
            // registered flame trap in one expression. It costs 4 BlackMetal plus 6 Wood at the
            // artisan station.
            TrapLoopSound.AddTo(AddTrapPiece("mm_corewood_flame_trap", "BlackMetal", 4, "Wood", 6, MainConfig.flameTrapTriggerRadius, MainConfig.flameTrapDamage), "sfx_flames_cwf", MainConfig.flameTrapSoundVolume, 1f);
        }

        public static void AddPieceSawWall()
        {
            // The saw wall has the same cost as the flame trap and uses the saw loop sound with
            // its own volume setting.
            TrapLoopSound.AddTo(AddTrapPiece("mm_corewood_saw_wall", "BlackMetal", 4, "Wood", 6, MainConfig.sawWallTriggerRadius, MainConfig.sawWallDamage), "sfx_saw_cwf", MainConfig.sawWallSoundVolume, 1f);
        }

        public static void AddPieceSpikeFloor()
        {
            // Uses TrapStabSound instead of a loop sound, and costs 4 BlackMetal plus 8 Stone.
            TrapStabSound.AddTo(AddTrapPiece("mm_corewood_spike_floor", "BlackMetal", 4, "Stone", 8, MainConfig.spikeFloorTriggerRadius, MainConfig.spikeFloorDamage), "sfx_spikes_cwf", MainConfig.spikeFloorSoundVolume);
        }

        public static void AddPieceFloorBlades()
        {
            // Passing null as the second item makes AddTrapPiece build a single requirement, so
            // floor blades cost only 4 Iron; the 0 amount is never used.
            GameObject obj = AddTrapPiece("mm_corewood_floor_blades", "Iron", 4, null, 0, MainConfig.floorBladesTriggerRadius, MainConfig.floorBladesDamage);
            // Attaches TrapSpinner with the child name "floor_blades" and the value 1080; the
            // piece is already registered at this point.
            TrapSpinner.AddTo(obj, "floor_blades", 1080f);
            // The only trap sound set to pitch 1.5 rather than 1, although it reuses the same saw
            // sound as the saw wall and entrance trap.
            TrapLoopSound.AddTo(obj, "sfx_saw_cwf", MainConfig.floorBladesSoundVolume, 1.5f);
        }

        public static void AddPieceGroundTrap()
        {
            // Cloned and renamed like the entrance trap, so the "$piece_mm_corewood_ground_trap"
            // tokens derive from the plain asset name.
            GameObject obj = PrefabManager.Instance.CreateClonedPrefab("mm_corewood_ground_trap_cwf_setup", CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_ground_trap"));
            obj.name = "mm_corewood_ground_trap";
            // Unlike the entrance trap, GroundTrap.Setup runs before AddTrapPiece, so its changes
            // are on the prefab before registration.
            GroundTrap.Setup(obj);
            // The only trap passing null as the trigger radius entry to TrapEnabler; it costs 2
            // Iron plus 10 Wood.
            AddTrapPiece(obj, "Iron", 2, "Wood", 10, null, MainConfig.groundTrapDamage);
        }

        public static void AddPieceElectricFence()
        {
            // Electric fences need the mage table and Eitr, and they use the metal place, hit and
            // break effects instead of wood.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_electric_fence");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_electric_fence",
                Description = "$piece_mm_corewood_electric_fence_description",
                CraftingStation = "piece_magetable",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Eitr", Amount = 2, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildMetal;
            SetWearEffects(obj, PieceAssets.hitMetal, PieceAssets.breakMetal);
            // Reuses the vanilla workbench's place effect as the fence's effect, or an empty list
            // if the workbench prefab is not found.
            ElectricFence.AddTo(obj, GetWorkbenchPlaceEffect());
            // Gets TrapDamage but no TrapEnabler, unlike the pieces built through AddTrapPiece,
            // and so has no trigger radius setting.
            TrapDamage.AddTo(obj, MainConfig.electricFenceDamage);
            ElectricFenceArcs.AddTo(obj);
            // The arcs and the loop sound are added before AddPiece, so this piece, unlike the
            // helper-built traps, is registered with all its components present.
            TrapLoopSound.AddTo(obj, "sfx_electric_fence_cwf", MainConfig.electricFenceSoundVolume, 1f);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceElectricFence4m()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_electric_fence_4m");
            // The 4m fence doubles the Eitr to 4 and has its own name token, but shares the short
            // fence's description token.
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_electric_fence_4m",
                Description = "$piece_mm_corewood_electric_fence_description",
                CraftingStation = "piece_magetable",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Eitr", Amount = 4, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildMetal;
            SetWearEffects(obj, PieceAssets.hitMetal, PieceAssets.breakMetal);
            ElectricFence.AddTo(obj, GetWorkbenchPlaceEffect());
            TrapDamage.AddTo(obj, MainConfig.electricFenceDamage);
            ElectricFenceArcs.AddTo(obj);
            TrapLoopSound.AddTo(obj, "sfx_electric_fence_cwf", MainConfig.electricFenceSoundVolume, 1f);
            PieceManager.Instance.AddPiece(piece);
        }

        public static void AddPieceFenceController()
        {
            // Loads the "mm_corewood_fence_controller_new" asset, while its tokens use the name
            // without the "_new" suffix.
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_fence_controller_new");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_fence_controller",
                Description = "$piece_mm_corewood_fence_controller_description",
                CraftingStation = "piece_magetable",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "RoundLog", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Crystal", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Eitr", Amount = 2, Recover = true },
                        new RequirementConfig{ Item = "Iron", Amount = 4, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildMetal;
            SetWearEffects(obj, PieceAssets.hitMetal, PieceAssets.breakMetal);
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("guard_stone");
            // Takes the vanilla ward's PrivateArea as the source for switch effects and range
            // marker; it is null if guard_stone is missing.
            PrivateArea vanilla = prefab ? prefab.GetComponent<PrivateArea>() : null;
            // Without the ward, empty EffectLists are passed, so FenceController.AddTo never
            // receives null effects and the controller just switches silently.
            FenceController.AddTo(obj,
                vanilla ? vanilla.m_activateEffect : new EffectList(),
                vanilla ? vanilla.m_deactivateEffect : new EffectList());
            // Reads back the FenceController that AddTo attached and gives it the first usable
            // range marker, or null if none survives SetMarkerFrom.
            obj.GetComponent<FenceController>().m_areaMarker = SetMarkerFrom(obj,
                vanilla ? vanilla.m_areaMarker : null);
            TrapLoopSound.AddTo(obj, "sfx_fence_controller_cwf", MainConfig.fenceControllerSoundVolume, 1f);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Returns the vanilla workbench's place effect for reuse on traps and electric fences,
        /// falling back to an empty list if the workbench prefab is not found.
        /// </summary>
        private static EffectList GetWorkbenchPlaceEffect()
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("piece_workbench");
            if (!prefab) { return new EffectList(); }
            // Returns the workbench's own EffectList instance, so every caller shares it with the
            // vanilla piece. This line assumes the workbench prefab has a Piece component.
            return prefab.GetComponent<Piece>().m_placeEffect;
        }

        /// <summary>
        /// Convenience overload for traps that need no cloning: it loads the prefab by asset name,
        /// configures and registers it, and returns it so callers can add sound or spinner
        /// components.
        /// </summary>
        private static GameObject AddTrapPiece(string prefabName, string item1, int amount1, string item2, int amount2, ConfigEntry<float> triggerRadius, ConfigEntry<float> damage)
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>(prefabName);
            AddTrapPiece(obj, item1, amount1, item2, amount2, triggerRadius, damage);
            return obj;
        }

        /// <summary>
        /// Shared trap setup: it builds the CustomPiece at the artisan station, applies wood
        /// effects, attaches TrapEnabler and TrapDamage, and registers the piece. Callers that
        /// clone first pass the renamed clone here.
        /// </summary>
        private static void AddTrapPiece(GameObject gameObject, string item1, int amount1, string item2, int amount2, ConfigEntry<float> triggerRadius, ConfigEntry<float> damage)
        {
            // Read once because the tokens derive from it: "mm_corewood_saw_wall" gives Name
            // "$piece_mm_corewood_saw_wall" and Description
            // "$piece_mm_corewood_saw_wall_description", so the prefab's name must match the
            // localisation keys.
            string name = gameObject.name;
            CustomPiece piece = new CustomPiece(gameObject, true, new PieceConfig
            {
                Name = "$piece_" + name,
                Description = "$piece_" + name + "_description",
                CraftingStation = "piece_artisanstation",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = item2 == null
                    ? new RequirementConfig[] { new RequirementConfig(item1, amount1, recover: true) }
                    : new RequirementConfig[]
                    {
                        new RequirementConfig(item1, amount1, recover: true),
                        new RequirementConfig(item2, amount2, recover: true)
                    }
            });
            gameObject.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(gameObject, PieceAssets.hitWood, PieceAssets.breakWood);
            // Looked up once and passed as both effect arguments to TrapEnabler, so both of those
            // effects play the same workbench place effect.
            EffectList repairEffect = GetWorkbenchPlaceEffect();
            // triggerRadius is the caller's config entry and can be null, as for the ground trap.
            TrapEnabler.AddTo(gameObject, repairEffect, repairEffect, triggerRadius);
            TrapDamage.AddTo(gameObject, damage);
            // Registers before returning, so anything the caller attaches afterwards modifies an
            // already registered prefab.
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// The trap controller needs the artisan station and costs 20 Stone plus 6 Coal; here Coal
        /// has Recover = true, unlike in the braziers.
        /// </summary>
        public static void AddPieceTrapController()
        {
            GameObject obj = CorewoodFortifiedMod.cwfortified.LoadAsset<GameObject>("mm_corewood_trap_controller");
            CustomPiece piece = new CustomPiece(obj, true, new PieceConfig
            {
                Name = "$piece_mm_corewood_trap_controller",
                Description = "$piece_mm_corewood_trap_controller_description",
                CraftingStation = "piece_artisanstation",
                PieceTable = "_HammerPieceTable",
                Category = "CoreWood-Fortified",
                Usage = new string[] { PieceUsages.Building, PieceUsages.Defense },
                Requirements = new RequirementConfig[]{
                        new RequirementConfig{ Item = "Stone", Amount = 20, Recover = true },
                        new RequirementConfig{ Item = "Coal", Amount = 6, Recover = true }
                    }
            });
            obj.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            SetWearEffects(obj, PieceAssets.hitWood, PieceAssets.breakWood);
            // Added here rather than expected on the prefab, so the asset needs no TrapController
            // of its own; the ward's effects and marker are then copied onto it.
            TrapController controller = obj.AddComponent<TrapController>();
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("guard_stone");
            PrivateArea vanilla = prefab ? prefab.GetComponent<PrivateArea>() : null;
            // With the vanilla ward present, the controller plays the ward's activate and
            // deactivate effects; otherwise those fields keep whatever TrapController starts with,
            // and a warning is logged.
            if (vanilla)
            {
                controller.m_activateEffect = vanilla.m_activateEffect;
                controller.m_deactivateEffect = vanilla.m_deactivateEffect;
            }
            else
            {
                Jotunn.Logger.LogWarning("[CorewoodFortified] Vanilla guard_stone not found, the trap controller will switch silently.");
            }
            // The marker is still set up when the ward is missing: SetMarkerFrom receives null and
            // keeps only projectors that already carry a segment prefab.
            controller.m_areaMarker = SetMarkerFrom(obj, vanilla ? vanilla.m_areaMarker : null);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Configures every CircleProjector under the piece from a source marker and returns the
        /// first one left usable, or null. Projectors still lacking a segment prefab after copying
        /// are removed.
        /// </summary>
        private static CircleProjector SetMarkerFrom(GameObject piece, CircleProjector source)
        {
            CircleProjector marker = null;
            // Passing true includes inactive children, so markers disabled on the prefab are found
            // and configured too.
            CircleProjector[] projectors = piece.GetComponentsInChildren<CircleProjector>(true);
            // With no projectors at all, it warns and returns null, and the caller's m_areaMarker
            // ends up null.
            if (projectors.Length == 0)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no AreaMarker, its range will not be shown.");
                return null;
            }
            foreach (CircleProjector projector in projectors)
            {
                // Settings are copied only when the source has a segment prefab, so a source
                // without one leaves each projector's own values unchanged.
                if (source && source.m_prefab)
                {
                    projector.m_prefab = source.m_prefab;
                    projector.m_mask = source.m_mask;
                    projector.m_nrOfSegments = source.m_nrOfSegments;
                    projector.m_speed = source.m_speed;
                    projector.m_sliceLines = source.m_sliceLines;
                }
                if (!projector.m_prefab)
                {
                    Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} marker '{projector.name}' has no segment prefab, removing it so its range will not be shown.");
                    // The second argument allows removing the component from a prefab asset, which
                    // DestroyImmediate otherwise refuses. Removing it leaves the controller
                    // without a marker it cannot draw.
                    Object.DestroyImmediate(projector, true);
                } else if (!marker) {
                    // Only the first surviving projector is returned. For example, with three
                    // projectors, a null source and no prefab on the first, the first is destroyed
                    // and the second becomes the marker.
                    marker = projector;
                }
            }
            return marker;
        }

        /// <summary>
        /// Fills the piece's Turret from the vanilla turret prefab. It stops early, changing
        /// nothing, if the piece has no Turret or the vanilla turret cannot be found.
        /// </summary>
        private static void SetTurretFromVanilla(GameObject piece)
        {
            Turret turret = piece.GetComponent<Turret>();
            if (!turret)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no Turret component, skipping its turret setup.");
                return;
            }
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("piece_turret");
            Turret vanilla = prefab ? prefab.GetComponent<Turret>() : null;
            if (!vanilla)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] Vanilla piece_turret not found, {piece.name} will have no ammo or effects.");
                return;
            }
            // Copies the Piece's display name onto the Turret; this assumes the piece has a Piece
            // component.
            turret.m_name = piece.GetComponent<Piece>().m_name;
            turret.m_defaultAmmo = vanilla.m_defaultAmmo;
            turret.m_ammoType = vanilla.m_ammoType;
            // Rebuilt as a new list rather than reusing vanilla's, because each vanilla entry's
            // visual points into the vanilla turret's hierarchy and has to be remapped to this
            // piece's own children.
            turret.m_allowedAmmo = new List<Turret.AmmoType>();
            foreach (Turret.AmmoType ammo in vanilla.m_allowedAmmo)
            {
                // Looks up a child of this piece with the same name as the vanilla visual. Ammo
                // with no vanilla visual gets null without a search or a warning.
                Transform visual = ammo.m_visual ? Utils.FindChild(piece.transform, ammo.m_visual.name) : null;
                // Warns only when a vanilla visual exists but this piece has no child of that
                // name; the ammo stays allowed, it just has no visual on the turret.
                if (ammo.m_visual && !visual)
                {
                    Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{ammo.m_visual.name}' child, {ammo.m_ammo.name} will not show on the turret.");
                }
                // Keeps the vanilla ammo item but points the visual at this piece's own child, or
                // at null.
                turret.m_allowedAmmo.Add(new Turret.AmmoType
                {
                    m_ammo = ammo.m_ammo,
                    m_visual = visual ? visual.gameObject : null
                });
            }
            // Copied into a new list so that changing this turret's configured targets cannot
            // alter the vanilla turret's list.
            turret.m_configTargets = new List<Turret.TrophyTarget>(vanilla.m_configTargets);
            turret.m_maxConfigTargets = vanilla.m_maxConfigTargets;
            // The effect lists are assigned by reference, so this turret plays the same EffectList
            // instances as the vanilla turret.
            turret.m_shootEffect = vanilla.m_shootEffect;
            turret.m_addAmmoEffect = vanilla.m_addAmmoEffect;
            turret.m_reloadEffect = vanilla.m_reloadEffect;
            turret.m_warmUpStartEffect = vanilla.m_warmUpStartEffect;
            turret.m_newTargetEffect = vanilla.m_newTargetEffect;
            turret.m_lostTargetEffect = vanilla.m_lostTargetEffect;
            turret.m_setTargetEffect = vanilla.m_setTargetEffect;
            turret.m_markerHideTime = vanilla.m_markerHideTime;
            // The marker is set up last, and only when a vanilla turret was found, because
            // SetTurretMarker reads the vanilla marker.
            SetTurretMarker(piece, turret, vanilla);
        }

        /// <summary>
        /// Points turret.m_marker at the first projector under the piece that ends up with a
        /// segment prefab, copying settings from the vanilla turret's marker. It requires a
        /// non-null vanilla.
        /// </summary>
        private static void SetTurretMarker(GameObject piece, Turret turret, Turret vanilla)
        {
            // Cleared first so the turret can only end up holding a projector chosen below, or
            // null when none qualifies.
            turret.m_marker = null;
            CircleProjector[] projectors = piece.GetComponentsInChildren<CircleProjector>(true);
            if (projectors.Length == 0)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no AreaMarker, its range will not be shown.");
                return;
            }
            // A source is kept only if it has a segment prefab; otherwise the first vanilla
            // projector that has one is used. So the source is either null or has a prefab.
            CircleProjector source = vanilla.m_marker;
            if (!source || !source.m_prefab)
            {
                source = vanilla.GetComponentsInChildren<CircleProjector>(true).FirstOrDefault((projector) => projector.m_prefab);
            }
            foreach (CircleProjector projector in projectors)
            {
                // Because any non-null source carries a prefab, copying from it gives each
                // projector a prefab, so none of them is destroyed below.
                if (source)
                {
                    projector.m_prefab = source.m_prefab;
                    projector.m_mask = source.m_mask;
                    projector.m_nrOfSegments = source.m_nrOfSegments;
                    projector.m_speed = source.m_speed;
                    projector.m_sliceLines = source.m_sliceLines;
                }
                // A projector is destroyed only when there was no source and it had no segment
                // prefab of its own.
                if (!projector.m_prefab)
                {
                    Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} marker '{projector.name}' has no segment prefab, removing it so its range will not be shown.");
                    Object.DestroyImmediate(projector, true);
                } else if (!turret.m_marker) {
                    // The first surviving projector becomes the turret's marker; any later ones
                    // stay configured but unreferenced.
                    turret.m_marker = projector;
                }
            }
        }

        /// <summary>
        /// Adds the scan-sound emitter only if the "sfx_turret_scan_cwf" prefab can be found
        /// through PrefabManager; otherwise it logs a warning and adds nothing.
        /// </summary>
        private static void AddTurretScanSound(GameObject piece)
        {
            GameObject scanSound = PrefabManager.Instance.GetPrefab("sfx_turret_scan_cwf");
            if (!scanSound)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] Sound prefab 'sfx_turret_scan_cwf' not found, {piece.name} will scan silently.");
                return;
            }
            TurretScanSound emitter = piece.AddComponent<TurretScanSound>();
            // The emitter is given the found prefab immediately, so a TurretScanSound added here
            // never has a null m_soundPrefab.
            emitter.m_soundPrefab = scanSound;
        }

        /// <summary>
        /// Sets the hit and destroyed effects on the piece's WearNTear. It warns and skips when the
        /// component is missing, so the missing component never raises an exception here.
        /// </summary>
        private static void SetWearEffects(GameObject piece, EffectList hit, EffectList destroyed)
        {
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (!wear)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no WearNTear component, skipping its hit and break effects.");
                return;
            }
            wear.m_destroyedEffect = destroyed;
            wear.m_hitEffect = hit;
        }

        /// <summary>
        /// Sets the door's open and close effects, or warns and returns when the piece has no Door;
        /// callers may pass the same list for both, as the drawbridge does.
        /// </summary>
        private static void SetDoorEffects(GameObject piece, EffectList open, EffectList close)
        {
            Door door = piece.GetComponent<Door>();
            if (!door)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no Door component, skipping its open and close effects.");
                return;
            }
            door.m_openEffects = open;
            door.m_closeEffects = close;
        }
    }
}
