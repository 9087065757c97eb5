namespace CorewoodFortified
{
    internal static class ChainSettings
    {
        /// <summary>
        /// Any prefab other than the large and medium towers gets the small tower's limit.
        /// </summary>
        public static float MaxSpan(int prefab)
        {
            if (prefab == ChainTowerPieces.LargeHash)
            {
                return MainConfig.chainMaxSpanLarge.Value;
            }
            if (prefab == ChainTowerPieces.MediumHash)
            {
                return MainConfig.chainMaxSpanMedium.Value;
            }
            return MainConfig.chainMaxSpanSmall.Value;
        }

        /// <summary>
        /// Shortest span in metres allowed between two towers.
        /// </summary>
        public static float MinSpan = 6f;
        /// <summary>How far off the link may face for the two towers still to count as meaning each other.</summary>
        public static float FacingTolerance = 75f;
        /// <summary>How far above the water the lowest point may come to rest.</summary>
        public static float RaisedClearance = 1.5f;

        /// <summary>
        /// The distance between one link and the next along the span. Shorter is smoother and heavier.
        /// </summary>
        public static float MeshSpacing = 1.25f;

        /// <summary>Heights a second: raising is what the ships wait for.</summary>
        public static float RaiseSpeed = 0.8f;
        /// <summary>
        /// Lowering is the faster of the two.
        /// </summary>
        public static float LowerSpeed = 1.5f;

        /// <summary>When set, hits on the net are not passed on to the towers.</summary>
        public static bool Invulnerable = false;

        /// <summary>Share of a hit on the net passed on to each tower.</summary>
        public static float DamageToTowers = 0.5f;

        /// <summary>
        /// Inside this distance of the camera the chain is simulated; beyond it the net is held in a
        /// simple pose.
        /// </summary>
        public static float SimulationDistance = 40f;

        /// <summary>Beyond this there is nothing of the net to see and it is not drawn at all.</summary>
        public static float DrawDistance = 200f;
    }
}
