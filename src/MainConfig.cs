/*
 * Declares every setting of the plugin as a static BepInEx config entry and binds them all to the
 * given config file in one pass. It then moves values left under outdated section names onto the
 * matching current entries. InitConfigs must run before any other code reads a field here, because
 * each field stays null until its bind call assigns it. Each bind goes through Jotunn's
 * BindConfigInOrder extension, whose synced flag separates entries that come from the server from
 * entries each player keeps locally. After the last bind, CarryOverOldSections reads the file's
 * orphaned entries by reflection and uses SectionName and OldSections to pair each one with a
 * bound entry that has the same key. It copies the stored text only into entries still at their
 * default, then saves the file once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// Holds only static state and is never instantiated, so every field is shared by the whole
    /// process. A field's place in the declarations does not decide its section in the file; the
    /// section string in its bind call does. For example, the sound volume fields declared among
    /// the gate, elevator, zipline, turret, trap and fence groups are all written under Sounds. The
    /// trap trigger radius and damage fields declared near the end are written under Traps.
    /// </summary>
    internal class MainConfig
    {
        /// <summary>
        /// modEnabled and the four volume fields beside it are all bound with synced: false. Like
        /// every ...SoundVolume field further down, these volumes are bound under the Sounds
        /// section with a 0 to 1 range, so each player sets them alone.
        /// </summary>
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<float> gateSoundVolume;
        public static ConfigEntry<float> largeDrawbridgeSoundVolume;
        public static ConfigEntry<float> chainTowerSoundVolume;
        public static ConfigEntry<float> elevatorSoundVolume;

        /// <summary>
        /// A local key binding bound with synced: false. Whether a picked-up ballista or cannon may
        /// be moved at all is decided separately, by the synced turretAllowMoving and
        /// cannonAllowMoving entries.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> turretMoveKey;

        /// <summary>
        /// These three are bound under General Settings, not a section of their own, and all three
        /// are synced. Only elevatorSpeed carries a range.
        /// </summary>
        public static ConfigEntry<bool> enableElevators;
        public static ConfigEntry<bool> autoTriggers;
        public static ConfigEntry<float> elevatorSpeed;

        /// <summary>
        /// The three span limits share a 15 metre floor, so the small tower's default of 15 already
        /// sits at its minimum.
        /// </summary>
        public static ConfigEntry<bool> enableChainTowers;
        public static ConfigEntry<float> chainMaxSpanSmall;
        public static ConfigEntry<float> chainMaxSpanMedium;
        public static ConfigEntry<float> chainMaxSpanLarge;

        /// <summary>
        /// The zipline entries split in two. Everything from enableZiplines to ziplineArrivalSpeed
        /// is synced. The ride pose, hang height, rope thickness, mid-air grab, logout placement
        /// and messages are bound with synced: false and can differ per player, as does
        /// ziplineSoundVolume, which is bound under Sounds.
        /// </summary>
        public static ConfigEntry<bool> enableZiplines;
        public static ConfigEntry<float> ziplineMaxRopeLength;
        public static ConfigEntry<float> ziplineMaxSlope;
        public static ConfigEntry<int> ziplineMaxRopesPerPost;
        public static ConfigEntry<bool> ziplineRequireClearance;
        public static ConfigEntry<float> ziplineRopeSag;
        public static ConfigEntry<float> ziplineMaxSpeed;
        public static ConfigEntry<float> ziplineGravity;
        public static ConfigEntry<float> ziplineCrawlSpeed;
        public static ConfigEntry<float> ziplinePullSpeed;
        public static ConfigEntry<float> ziplinePullStamina;
        public static ConfigEntry<float> ziplineBrakeStrength;
        public static ConfigEntry<bool> ziplineAutoBrake;
        public static ConfigEntry<float> ziplineArrivalSpeed;
        public static ConfigEntry<string> ziplineRideAnimation;
        public static ConfigEntry<float> ziplineHangHeight;
        public static ConfigEntry<float> ziplineRopeWidth;
        public static ConfigEntry<bool> ziplineGrabOnTouch;
        public static ConfigEntry<bool> ziplineGroundAfterLogout;
        /// <summary>
        /// An enum-typed entry. BepInEx writes the enum member's name, so the file shows the level
        /// by name and reads it back by name rather than as a number.
        /// </summary>
        public static ConfigEntry<ZiplineMessages.Level> ziplineMessages;
        public static ConfigEntry<float> ziplineSoundVolume;

        /// <summary>
        /// All ballista entries are synced except turretSoundVolume, which is bound under Sounds.
        /// Arc, turn rate, range, trophies and ammo are int entries, so the file holds whole
        /// numbers for them, while sweep time and reload range are floats.
        /// </summary>
        public static ConfigEntry<bool> enableTurrets;
        public static ConfigEntry<int> turretScanArc;
        public static ConfigEntry<float> turretSweepTime;
        public static ConfigEntry<int> turretTurnRate;
        public static ConfigEntry<bool> turretFastTurning;
        public static ConfigEntry<int> turretRange;
        public static ConfigEntry<bool> turretPredictiveAim;
        public static ConfigEntry<bool> turretHomingBolts;
        public static ConfigEntry<bool> turretSpareBuildings;
        public static ConfigEntry<bool> turretTargetPlayers;
        public static ConfigEntry<bool> turretTargetTamed;
        public static ConfigEntry<bool> turretTargetEnemies;
        public static ConfigEntry<int> turretMaxTrophies;
        public static ConfigEntry<int> turretMaxAmmo;
        public static ConfigEntry<bool> turretAutoReload;
        public static ConfigEntry<float> turretAutoReloadRange;
        public static ConfigEntry<float> turretSoundVolume;
        public static ConfigEntry<bool> turretAllowMoving;

        /// <summary>
        /// enableTraps and trapControllerRadius open the Traps section. The per-trap trigger radius
        /// and damage entries that are also bound under Traps are declared further down, from
        /// flameTrapTriggerRadius onward.
        /// </summary>
        public static ConfigEntry<bool> enableTraps;
        public static ConfigEntry<float> trapControllerRadius;
        public static ConfigEntry<float> flameTrapSoundVolume;
        public static ConfigEntry<float> sawWallSoundVolume;
        public static ConfigEntry<float> spikeFloorSoundVolume;
        public static ConfigEntry<float> entranceTrapSoundVolume;

        /// <summary>
        /// The radius, minutes and damage entries go under the Electric Fence section. The two
        /// fence volume fields go under Sounds.
        /// </summary>
        public static ConfigEntry<float> fenceControllerRadius;
        public static ConfigEntry<float> fenceEitrMinutes;
        public static ConfigEntry<float> electricFenceSoundVolume;
        public static ConfigEntry<float> electricFenceDamage;
        public static ConfigEntry<float> fenceControllerSoundVolume;

        /// <summary>
        /// The organ cannon section reuses several keys from the ballista section, such as Range,
        /// Max Ammo, Auto Reload, Target Players and Allow Moving. A key alone therefore does not
        /// identify an entry, which is why CarryOverOldSections also compares section names when it
        /// pairs old values with current entries.
        /// </summary>
        public static ConfigEntry<bool> enableOrganCannon;
        public static ConfigEntry<int> cannonRange;
        public static ConfigEntry<int> cannonFireArc;
        public static ConfigEntry<float> cannonReloadTime;
        public static ConfigEntry<int> cannonVolleySize;
        public static ConfigEntry<float> cannonBallDamage;
        public static ConfigEntry<int> cannonMaxAmmo;
        public static ConfigEntry<bool> cannonSpareBuildings;
        public static ConfigEntry<bool> cannonTargetPlayers;
        public static ConfigEntry<bool> cannonTargetTamed;
        public static ConfigEntry<bool> cannonTargetEnemies;
        public static ConfigEntry<bool> cannonAutoReload;
        public static ConfigEntry<float> cannonAutoReloadRange;
        public static ConfigEntry<bool> cannonAllowMoving;

        /// <summary>
        /// Among all entries bound under Traps, groundTrapGrass is the only one bound with synced:
        /// false. floorBladesSoundVolume, declared in this group, is bound under Sounds.
        /// </summary>
        public static ConfigEntry<float> flameTrapTriggerRadius;
        public static ConfigEntry<float> sawWallTriggerRadius;
        public static ConfigEntry<float> spikeFloorTriggerRadius;
        public static ConfigEntry<float> entranceTrapTriggerRadius;
        public static ConfigEntry<float> floorBladesTriggerRadius;
        public static ConfigEntry<float> floorBladesDamage;
        public static ConfigEntry<float> floorBladesSoundVolume;
        public static ConfigEntry<bool> groundTrapIgnoresPlayers;
        public static ConfigEntry<bool> groundTrapGrass;
        public static ConfigEntry<float> groundTrapDamage;
        public static ConfigEntry<float> flameTrapDamage;
        public static ConfigEntry<float> sawWallDamage;
        public static ConfigEntry<float> spikeFloorDamage;
        public static ConfigEntry<float> entranceTrapDamage;

        /// <summary>
        /// Assigns every field above from a bind call on the given file, then runs the section
        /// carry-over. The carry-over has to come last: it can only move an old value onto an entry
        /// that is already bound, so an entry bound after it would keep its default even if a value
        /// for it sat under an older section name. Each call returns the entry for its section and
        /// key, and the field keeps that entry for the rest of the session.
        /// </summary>
        public static void InitConfigs(ConfigFile config)
        {
            // General Settings mixes local and synced entries. This switch and turretMoveKey are
            // bound with synced: false, while the three elevator entries are bound with synced:
            // true.
            modEnabled = config.BindConfigInOrder(
                "General Settings",
                "Enable Plugin",
                true,
                "Enable the CorewoodFortified plugin.\n(Restart required. It is read before connecting to a server, so it is a local setting).\n",
                synced: false);
            enableElevators = config.BindConfigInOrder("General Settings", "Enable Elevators", true, "If Off, elevators are hidden from the build menu and placed elevators do not move. Synced from the server.", synced: true);
            autoTriggers = config.BindConfigInOrder("General Settings", "Automatic Elevators", true, "If On, elevators move automatically when a player steps on the platform. Synced from the server.", synced: true);
            // AcceptableValueRange clamps values into its bounds, so a file value of 20 is read as
            // 10 and 0.1 as 0.5.
            elevatorSpeed = config.BindConfigInOrder("General Settings", "Elevator Speed", 2f, "How fast elevator platforms move, in metres per second. A trip already under way keeps the speed it started with. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0.5f, 10f), synced: true);

            // new KeyboardShortcut(KeyCode.U) has no modifier keys, so the default is U pressed
            // alone.
            turretMoveKey = config.BindConfigInOrder("General Settings", "Turret Move Key", new KeyboardShortcut(KeyCode.U),
                "Look at a fortified ballista or organ cannon and press this key to pick it up and put it down somewhere else: " +
                "aim where it should go, scroll to turn it, attack to put it down, block or this key again to leave it where it was.",
                synced: false);

            enableChainTowers = config.BindConfigInOrder("Chain Towers", "Enable Chain Towers", true, "If Off, chain towers are hidden from the build menu, and placed towers stay but their winches cannot be used. A net keeps the height it had. Synced from the server.", synced: true);
            chainMaxSpanSmall = config.BindConfigInOrder("Chain Towers", "Max Span Small", 15f, "The longest net a small chain tower can hold, in metres (ring to ring). Two towers of different sizes together hold the shorter of their two. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(15f, 64f), synced: true);
            chainMaxSpanMedium = config.BindConfigInOrder("Chain Towers", "Max Span Medium", 30f, "The longest net a medium chain tower can hold, in metres (ring to ring). Two towers of different sizes together hold the shorter of their two. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(15f, 64f), synced: true);
            // The large span's range stops at 60 while the small and medium ranges go to 64, so
            // the large default of 60 sits at its own maximum.
            chainMaxSpanLarge = config.BindConfigInOrder("Chain Towers", "Max Span Large", 60f, "The longest net a large chain tower can hold, in metres (ring to ring). Two towers of different sizes together hold the shorter of their two. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(15f, 60f), synced: true);

            enableZiplines = config.BindConfigInOrder("Ziplines", "Enable Ziplines", true, "If Off, the zipline post is hidden from the build menu, placed posts and their ropes stay but cannot be used, and ropes cannot be caught in mid-air. Synced from the server.", synced: true);
            // With the range clamp, a rope length of 500 written in the file is read as 400, and 5
            // as 10.
            ziplineMaxRopeLength = config.BindConfigInOrder("Ziplines", "Max Rope Length", 150f, "The longest rope you can tie between two zipline posts, in metres. Ropes over about 250 m may not show from the far end. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(10f, 400f), synced: true);
            ziplineMaxSlope = config.BindConfigInOrder("Ziplines", "Max Slope", 60f, "The steepest rope allowed, in degrees from horizontal. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(10f, 80f), synced: true);
            // An int range of 1 to 8, so every post can hold at least one rope.
            ziplineMaxRopesPerPost = config.BindConfigInOrder("Ziplines", "Max Ropes Per Post", 4, "How many ropes one zipline post can hold. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(1, 8), synced: true);
            ziplineRequireClearance = config.BindConfigInOrder("Ziplines", "Require Clearance", true, "If On, ropes are refused where a rider would scrape the ground, water, trees, rocks or buildings on the way. Synced from the server.", synced: true);
            ziplineRopeSag = config.BindConfigInOrder("Ziplines", "Rope Sag", 0.02f, "How much a new rope sags in the middle, as a share of its length (0.02 = 2 m on a 100 m rope). Ropes already tied keep the sag they were tied with. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0f, 0.1f), synced: true);
            ziplineMaxSpeed = config.BindConfigInOrder("Ziplines", "Max Speed", 20f, "Top speed on a zipline, in metres per second. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(4f, 40f), synced: true);
            ziplineGravity = config.BindConfigInOrder("Ziplines", "Gravity", 1f, "How strongly a downhill rope speeds you up. 1 = real gravity. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0.2f, 3f), synced: true);
            ziplineCrawlSpeed = config.BindConfigInOrder("Ziplines", "Crawl Speed", 0f, "Minimum speed towards the far post, in metres per second, so riders arrive without pulling. 0 = off: uphill you hold Forward to pull yourself up. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0f, 6f), synced: true);
            ziplinePullSpeed = config.BindConfigInOrder("Ziplines", "Pull Speed", 4f, "Speed, in metres per second, when you hold Forward to pull yourself along the rope. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0f, 10f), synced: true);
            ziplinePullStamina = config.BindConfigInOrder("Ziplines", "Pull Stamina", 6f, "Stamina used per second while pulling yourself along. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0f, 50f), synced: true);
            ziplineBrakeStrength = config.BindConfigInOrder("Ziplines", "Brake Strength", 10f, "How fast Backward (or Block) slows you down, in metres per second per second. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 40f), synced: true);
            ziplineAutoBrake = config.BindConfigInOrder("Ziplines", "Auto Brake", true, "If On, riders slow down automatically before the far post. Synced from the server.", synced: true);
            ziplineArrivalSpeed = config.BindConfigInOrder("Ziplines", "Arrival Speed", 3f, "Speed, in metres per second, that Auto Brake slows riders to before the far post. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(0.5f, 10f), synced: true);
            // AcceptableValueList accepts only the five strings listed, matched exactly as
            // written. A file value outside the list is replaced by the list's first entry, hang.
            ziplineRideAnimation = config.BindConfigInOrder("Ziplines", "Ride Animation", "hang", "Body pose while riding. hang = hanging from the trolley with both arms up, repell = the rappel pose, grappling = arms forward, attach_chair = sitting, none = no pose.", acceptableValues: new AcceptableValueList<string>("hang", "repell", "grappling", "attach_chair", "none"), synced: false);
            // This entry, ziplineRopeWidth, ziplineGrabOnTouch, ziplineGroundAfterLogout and
            // ziplineMessages are bound with synced: false, unlike the zipline entries above them.
            ziplineHangHeight = config.BindConfigInOrder("Ziplines", "Hang Height", 2.30f, "Distance from the rope down to your feet while riding, in metres.", acceptableValues: new AcceptableValueRange<float>(1.2f, 3f), synced: false);
            ziplineRopeWidth = config.BindConfigInOrder("Ziplines", "Rope Thickness", 0.05f, "Thickness of the drawn zipline ropes, in metres.", acceptableValues: new AcceptableValueRange<float>(0.01f, 0.2f), synced: false);
            ziplineGrabOnTouch = config.BindConfigInOrder("Ziplines", "Grab Rope In Mid-Air", true, "If On, jumping or falling into a zipline rope catches it and rides on in the direction you were going. If Off, you only get on at a post.", synced: false);
            ziplineGroundAfterLogout = config.BindConfigInOrder("Ziplines", "Log Back In On The Ground", true, "If On, logging out while riding brings you back on the ground by a post of that rope, not in the air where you hung.", synced: false);
            ziplineMessages = config.BindConfigInOrder("Ziplines", "Messages", ZiplineMessages.Level.Short, "Short: a few words in the top-left corner. All: the full help in the middle of the screen. Off: no messages.", synced: false);

            enableTurrets = config.BindConfigInOrder("Fortified Ballista", "Enable Fortified Ballista", true, "If Off, the fortified ballista is hidden from the build menu, and placed ones stay but do not turn, fire or take bolts, by hand or from chests. Synced from the server.", synced: true);
            // An int range of 10 to 178 degrees, so the sweep stays below a half turn.
            turretScanArc = config.BindConfigInOrder("Fortified Ballista", "Scan Arc", 100, "How wide the fortified ballista sweeps while looking for a target, in degrees from one side to the other. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(10, 178), synced: true);
            turretSweepTime = config.BindConfigInOrder("Fortified Ballista", "Sweep Time", 7f, "Seconds the fortified ballista takes to sweep from one side of its scan arc to the other. Lower sweeps faster. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 15f), synced: true);
            turretTurnRate = config.BindConfigInOrder("Fortified Ballista", "Turn Rate", 45, "How fast the fortified ballista turns, in degrees per second, both while sweeping and while following a target. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(15, 90), synced: true);
            turretFastTurning = config.BindConfigInOrder("Fortified Ballista", "Fast Turning", true, "If On, the fortified ballista gets up to its turn rate and settles on its aim quickly, so it keeps up with moving targets and fires sooner. If Off, it speeds up and slows down as gently as the vanilla ballista. Synced from the server.", synced: true);
            // An int range of 3 to 50 metres. The organ cannon's own Range entry, further down, is
            // separate and accepts 10 to 60.
            turretRange = config.BindConfigInOrder("Fortified Ballista", "Range", 30, "How far away the fortified ballista finds and shoots at targets, in metres. The range circle matches it. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(3, 50), synced: true);
            turretPredictiveAim = config.BindConfigInOrder("Fortified Ballista", "Predictive Aiming", true, "If On, the fortified ballista aims where a moving target will be when the bolt reaches it, and allows for the bolt dropping on the way. If Off, it aims like the vanilla ballista. Synced from the server.", synced: true);
            turretHomingBolts = config.BindConfigInOrder("Fortified Ballista", "Homing Bolts", true, "If On, bolts from the fortified ballista turn in flight towards the target they were fired at, once within 25 m of it. They turn only so fast, so a dodging target can still be missed. Synced from the server.", synced: true);
            turretSpareBuildings = config.BindConfigInOrder("Fortified Ballista", "Spare Buildings", true, "If On, bolts from the fortified ballista that miss do no damage to building pieces, including other ballistas. If Off, they damage whatever they hit, like the vanilla ballista. Synced from the server.", synced: true);
            turretTargetPlayers = config.BindConfigInOrder("Fortified Ballista", "Target Players", false, "If On, the fortified ballista can shoot at players. Synced from the server.", synced: true);
            turretTargetTamed = config.BindConfigInOrder("Fortified Ballista", "Target Tames", false, "If On, the fortified ballista can shoot at tamed creatures. Synced from the server.", synced: true);
            turretTargetEnemies = config.BindConfigInOrder("Fortified Ballista", "Target Enemies", true, "If On, the fortified ballista shoots at enemies. Synced from the server.", synced: true);
            // The default of 10 equals the top of the 1 to 10 range, so a file can lower this
            // limit but not raise it.
            turretMaxTrophies = config.BindConfigInOrder("Fortified Ballista", "Max Target Trophies", 10, "How many trophies can be loaded into a fortified ballista to pick which creatures it shoots at. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(1, 10), synced: true);
            // An int range of 5 to 100 with a default of 40. cannonMaxAmmo is its own entry with
            // its own range.
            turretMaxAmmo = config.BindConfigInOrder("Fortified Ballista", "Max Ammo", 40, "How many bolts a fortified ballista holds. Bolts already loaded above a lowered limit stay until they are fired. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(5, 100), synced: true);
            turretAutoReload = config.BindConfigInOrder("Fortified Ballista", "Auto Reload", true, "If On, a fortified ballista that is not full takes bolts from chests nearby, every few seconds. It only uses chests its builder may open, never while someone has the chest open, and only the kind of bolt already loaded. Synced from the server.", synced: true);
            turretAutoReloadRange = config.BindConfigInOrder("Fortified Ballista", "Auto Reload Range", 10f, "How far from a fortified ballista a chest can be for it to take bolts from, in metres. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(2f, 20f), synced: true);
            turretAllowMoving = config.BindConfigInOrder("Fortified Ballista", "Allow Moving", true, "If On, a placed fortified ballista can be picked up with the Turret Move Key and put down somewhere else, keeping its bolts and trophies. Synced from the server.", synced: true);

            enableOrganCannon = config.BindConfigInOrder("Organ Cannon", "Enable Organ Cannon", true, "If Off, the organ cannon is hidden from the build menu, and placed ones stay but do not aim, fire or take cannon balls. Synced from the server.", synced: true);
            cannonRange = config.BindConfigInOrder("Organ Cannon", "Range", 40, "How far away the organ cannon finds and fires at enemies, in metres. The range circle matches it. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(10, 60), synced: true);
            cannonFireArc = config.BindConfigInOrder("Organ Cannon", "Fire Arc", 60, "How far the organ cannon turns from one side to the other, in degrees. It only fires at enemies inside this arc in front of it. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(10, 120), synced: true);
            cannonReloadTime = config.BindConfigInOrder("Organ Cannon", "Reload Time", 6f, "Seconds between the organ cannon's volleys. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 30f), synced: true);
            // An int range of 1 to 13. The default of 13 sits at the top of that range.
            cannonVolleySize = config.BindConfigInOrder("Organ Cannon", "Volley Size", 13, "How many of the organ cannon's 13 barrels fire in each volley. Each barrel fires one cannon ball. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(1, 13), synced: true);
            cannonBallDamage = config.BindConfigInOrder("Organ Cannon", "Cannon Ball Damage", 40f, "Blunt damage of each cannon ball. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(5f, 300f), synced: true);
            // The floor of 13 equals one full volley at the largest volley size. The default of 65
            // is five such volleys and the cap of 260 is twenty.
            cannonMaxAmmo = config.BindConfigInOrder("Organ Cannon", "Max Ammo", 65, "How many cannon balls an organ cannon holds. Balls already loaded above a lowered limit stay until they are fired. Synced from the server.", acceptableValues: new AcceptableValueRange<int>(13, 260), synced: true);
            cannonSpareBuildings = config.BindConfigInOrder("Organ Cannon", "Spare Buildings", true, "If On, cannon balls that miss do no damage to building pieces. If Off, they damage whatever they hit. Synced from the server.", synced: true);
            cannonTargetPlayers = config.BindConfigInOrder("Organ Cannon", "Target Players", false, "If On, the organ cannon can fire at players. Synced from the server.", synced: true);
            cannonTargetTamed = config.BindConfigInOrder("Organ Cannon", "Target Tames", false, "If On, the organ cannon can fire at tamed creatures. Synced from the server.", synced: true);
            cannonTargetEnemies = config.BindConfigInOrder("Organ Cannon", "Target Enemies", true, "If On, the organ cannon fires at enemies. Synced from the server.", synced: true);
            cannonAutoReload = config.BindConfigInOrder("Organ Cannon", "Auto Reload", true, "If On, an organ cannon that is not full takes cannon balls from chests nearby, every few seconds. It only uses chests its builder may open, and never while someone has the chest open. Synced from the server.", synced: true);
            cannonAutoReloadRange = config.BindConfigInOrder("Organ Cannon", "Auto Reload Range", 10f, "How far from an organ cannon a chest can be for it to take cannon balls from, in metres. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(2f, 20f), synced: true);
            cannonAllowMoving = config.BindConfigInOrder("Organ Cannon", "Allow Moving", true, "If On, a placed organ cannon can be picked up with the Turret Move Key and put down somewhere else, keeping its cannon balls and trophies. Synced from the server.", synced: true);

            enableTraps = config.BindConfigInOrder("Traps", "Enable Traps", true, "If Off, the traps and the trap controller are hidden from the build menu, and placed traps stay but are switched off and do no damage. Synced from the server.", synced: true);
            // A range of 15 to 200 metres. fenceControllerRadius below has its own entry and a
            // lower floor of 5.
            trapControllerRadius = config.BindConfigInOrder("Traps", "Trap Controller Radius", 30f, "How far from a trap controller its traps can be, in metres. Placed controllers and their range circles change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(15f, 200f), synced: true);
            flameTrapTriggerRadius = config.BindConfigInOrder("Traps", "Flame Trap Trigger Radius", 8f, "How close a creature or player has to come to a switched-on flame trap for it to go off, in metres. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: true);
            sawWallTriggerRadius = config.BindConfigInOrder("Traps", "Saw Wall Trigger Radius", 8f, "How close a creature or player has to come to a switched-on saw wall for it to go off, in metres. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: true);
            spikeFloorTriggerRadius = config.BindConfigInOrder("Traps", "Spike Floor Trigger Radius", 8f, "How close a creature or player has to come to a switched-on spike floor for it to go off, in metres. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: true);
            entranceTrapTriggerRadius = config.BindConfigInOrder("Traps", "Entrance Trap Trigger Radius", 6f, "How close a creature or player has to come to a switched-on fortified entrance trap for its spikes to close in, in metres. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: true);
            // Floor blades default to a 2 metre trigger radius, where the other traps default to 6
            // or 8, but all five radii share the 1 to 20 range.
            floorBladesTriggerRadius = config.BindConfigInOrder("Traps", "Floor Blades Trigger Radius", 2f, "How close a creature or player has to come to switched-on floor blades for them to spin, in metres. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: true);
            // All seven trap damage entries share the 1 to 1000 range, and groundTrapDamage is
            // bound after floorBladesDamage.
            flameTrapDamage = config.BindConfigInOrder("Traps", "Flame Trap Damage", 100f, "How much fire damage the flame trap does each time it hits. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            sawWallDamage = config.BindConfigInOrder("Traps", "Saw Wall Damage", 50f, "How much slash damage each of the saw wall's blades does each time it hits. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            spikeFloorDamage = config.BindConfigInOrder("Traps", "Spike Floor Damage", 100f, "How much pierce damage the spike floor does each time it hits. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            entranceTrapDamage = config.BindConfigInOrder("Traps", "Entrance Trap Damage", 100f, "How much slash damage each of the fortified entrance trap's spiked rollers does each time it hits. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            floorBladesDamage = config.BindConfigInOrder("Traps", "Floor Blades Damage", 50f, "How much slash damage the floor blades do each time they hit. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            groundTrapDamage = config.BindConfigInOrder("Traps", "Ground Trap Damage", 50f, "How much pierce damage the ground trap's spikes do each time they hit. Placed traps change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);
            groundTrapIgnoresPlayers = config.BindConfigInOrder("Traps", "Ground Trap Ignores Players", false, "If On, players never open a ground trap or keep it open, so they can walk over it safely; only creatures do. Synced from the server.", synced: true);
            // The last Traps entry, bound with synced: false, so each player's own setting
            // applies.
            groundTrapGrass = config.BindConfigInOrder("Traps", "Ground Trap Grass", true, "If On, grass like the grass round it grows on a ground trap's cover and frame, so it is harder to spot. Placed traps change too.", synced: false);

            // fenceControllerRadius accepts 5 to 200 metres, fenceEitrMinutes 1 to 120 minutes,
            // and electricFenceDamage 1 to 1000.
            fenceControllerRadius = config.BindConfigInOrder("Electric Fence", "Fence Controller Radius", 50f, "How far from a fence controller its electric fences can be, in metres. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(5f, 200f), synced: true);
            fenceEitrMinutes = config.BindConfigInOrder("Electric Fence", "Minutes Per Eitr", 10f, "How many minutes one Eitr keeps a fence controller's fences live. It only burns while the controller is on and has a fence in range. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 120f), synced: true);
            electricFenceDamage = config.BindConfigInOrder("Electric Fence", "Electric Fence Damage", 100f, "How much lightning damage a live electric fence does each time it shocks. Placed fences change too. Synced from the server.", acceptableValues: new AcceptableValueRange<float>(1f, 1000f), synced: true);

            // Every Sounds entry is a 0 to 1 float bound with synced: false. Elevator, chain
            // tower, ballista scan and fence controller volumes default to 0.5; the others default
            // to 1.
            gateSoundVolume = config.BindConfigInOrder("Sounds", "Gate Sound Volume", 1f, "Volume of the fortified lift gate and drawbridge sounds, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            largeDrawbridgeSoundVolume = config.BindConfigInOrder("Sounds", "Large Drawbridge Sound Volume", 1f, "Volume of the large and roofed fortified drawbridge sounds, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            elevatorSoundVolume = config.BindConfigInOrder("Sounds", "Elevator Sound Volume", 0.5f, "Volume of the elevator sound, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            chainTowerSoundVolume = config.BindConfigInOrder("Sounds", "Chain Tower Sound Volume", 0.5f, "Volume of the chain tower winch sounds, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            ziplineSoundVolume = config.BindConfigInOrder("Sounds", "Zipline Sound Volume", 1f, "Volume of the rope sound while riding, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            turretSoundVolume = config.BindConfigInOrder("Sounds", "Ballista Scan Sound Volume", 0.5f, "Volume of the fortified ballista's sound while it sweeps looking for a target, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            flameTrapSoundVolume = config.BindConfigInOrder("Sounds", "Flame Trap Sound Volume", 1f, "Volume of the flame trap's sound while it burns, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            sawWallSoundVolume = config.BindConfigInOrder("Sounds", "Saw Wall Sound Volume", 1f, "Volume of the saw wall's sound while it cuts, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            spikeFloorSoundVolume = config.BindConfigInOrder("Sounds", "Spike Floor Sound Volume", 1f, "Volume of the spike floor's sound each time its spikes go up or down, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            entranceTrapSoundVolume = config.BindConfigInOrder("Sounds", "Entrance Trap Sound Volume", 1f, "Volume of the fortified entrance trap's sound while its spikes spin, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            floorBladesSoundVolume = config.BindConfigInOrder("Sounds", "Floor Blades Sound Volume", 1f, "Volume of the floor blades' sound while they spin, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            electricFenceSoundVolume = config.BindConfigInOrder("Sounds", "Electric Fence Sound Volume", 1f, "Volume of the electric fence's hum while it is live, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);
            fenceControllerSoundVolume = config.BindConfigInOrder("Sounds", "Fence Controller Sound Volume", 0.5f, "Volume of the fence controller's sound while it powers its fences, from 0 (silent) to 1 (full).", acceptableValues: new AcceptableValueRange<float>(0f, 1f), synced: false);

            // Runs after the final bind so every current entry exists to receive a value. By this
            // point, any file value whose section and key matched a bind exactly has already been
            // claimed by that bind, so only unclaimed leftovers remain.
            CarryOverOldSections(config);
        }

        // Settings left in the file under an older section name are moved to the setting with
        // the same key under its current section, as long as that setting still holds its default.
        private static void CarryOverOldSections(ConfigFile config)
        {
            // Orphaned entries are the key and value pairs BepInEx read from the file but no bound
            // entry claimed. The property is fetched by reflection, searching non-public members
            // as well as public ones.
            Dictionary<ConfigDefinition, string> orphaned;
            try
            {
                // If the property is not found, ?. yields null, and the as cast yields null for
                // any other type. Both cases end at the early return below.
                orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(config) as Dictionary<ConfigDefinition, string>;
            }
            catch (Exception ex)
            {
                // A reflection failure skips the whole carry-over. The entries bound above keep
                // whatever values their binds produced.
                Jotunn.Logger.LogWarning("[CorewoodFortified] Could not look for settings under old section names: " + ex.Message);
                return;
            }
            // With no leftovers there is nothing to carry, and the file is not saved again.
            if (orphaned == null || orphaned.Count == 0)
                return;

            // carried counts values actually written. matched counts orphans that found a current
            // entry, including those left alone because the entry had changed from its default or
            // the write threw.
            int carried = 0;
            int matched = 0;
            // With SaveOnConfigSet on, BepInEx saves the file after each value change. Turning it
            // off avoids one write per carried value; a single Save runs after the loop instead.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // Iterates over a copy of the keys because orphans are removed from the dictionary
                // inside the loop, which would otherwise invalidate the live key enumeration.
                foreach (ConfigDefinition old in orphaned.Keys.ToList())
                {
                    // Only the orphan's section is normalised here. For example, an old section "5
                    // - Organ Cannon" becomes "Organ Cannon".
                    string oldName = SectionName(old.Section);
                    // Searches every bound entry for one with the same key, a different raw
                    // section, and either the same section name after SectionName or an
                    // OldSections list naming the old section. For example, orphan ("5 - Organ
                    // Cannon", "Range") pairs with ("Organ Cannon", "Range") but never with
                    // ("Fortified Ballista", "Range"). An entry whose raw section equals the
                    // orphan's is skipped, since that bind would already have claimed the value.
                    // If several entries qualify, FirstOrDefault takes whichever the enumeration
                    // yields first.
                    ConfigEntryBase entry = ((IDictionary<ConfigDefinition, ConfigEntryBase>)config).Values.FirstOrDefault(e =>
                        e.Definition.Key == old.Key
                        && e.Definition.Section != old.Section
                        && (SectionName(e.Definition.Section) == oldName
                            || OldSections.TryGetValue(SectionName(e.Definition.Section), out string[] names) && names.Contains(oldName)));
                    // An orphan with no current match stays in the dictionary and is counted in
                    // neither total.
                    if (entry == null)
                        continue;

                    // Only an entry still at its default is overwritten, so a value already set
                    // under the current section wins over the old one. For example, with
                    // elevatorSpeed at its default of 2 and an orphan value of "3.5", the entry
                    // becomes 3.5; if it were already 4, it stays 4 and the orphan is still
                    // dropped. object.Equals compares the boxed values, so 2f against 2f counts as
                    // equal.
                    if (object.Equals(entry.BoxedValue, entry.DefaultValue))
                    {
                        try
                        {
                            // The stored text is converted to the entry's type, and setting the
                            // value applies its acceptable values. An old cannon Max Ammo of 300
                            // arrives as 260.
                            entry.SetSerializedValue(orphaned[old]);
                            carried++;
                        }
                        catch (Exception ex)
                        {
                            // A throwing write is logged and not counted in carried. The orphan is
                            // still removed and counted in matched below.
                            Jotunn.Logger.LogWarning("[CorewoodFortified] Could not carry over " + old.Section + " / " + old.Key + ": " + ex.Message);
                        }
                    }
                    // The orphan is removed whether or not its value was written, so each leftover
                    // is paired at most once.
                    orphaned.Remove(old);
                    matched++;
                }
            }
            finally
            {
                // Restored in finally so the caller's saving behaviour returns even if something
                // in the loop throws.
                config.SaveOnConfigSet = saveOnSet;
            }

            // Saves whenever any orphan matched, even if none was carried. BepInEx writes the
            // remaining orphaned entries along with the bound ones, so matched orphans are left
            // out of the rewritten file, and carried values are written under their current
            // sections.
            if (matched > 0)
            {
                config.Save();
                // Reports carried, not matched, so orphans skipped because their entry was no
                // longer at its default do not appear in this count.
                Jotunn.Logger.LogInfo("[CorewoodFortified] Carried " + carried + " setting(s) over from old section names in the config file.");
            }
        }

        /// <summary>
        /// Strips a leading number, optional spaces, a dash and optional spaces, so section names
        /// compare without any numbering prefix. "12 - Traps" and "3-Sounds" become "Traps" and
        /// "Sounds"; "Traps" is unchanged; null becomes an empty string.
        /// </summary>
        private static string SectionName(string section)
        {
            // The pattern is anchored at the start and requires the dash. "5 Traps" and "Traps 2"
            // pass through unchanged, and the comparison that uses the result stays
            // case-sensitive.
            return System.Text.RegularExpressions.Regex.Replace(section ?? "", @"^\d+\s*-\s*", "");
        }

        // Current section name -> the names it was stored under before.
        private static readonly Dictionary<string, string[]> OldSections = new Dictionary<string, string[]>();
    }
}
