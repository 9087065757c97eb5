// Stand-in for Jotunn.Configs (library): the piece, item and requirement settings mods fill in.
namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public string[] Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class ItemConfig
    {
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public static class PieceUsages
    {
        public const string Building = "Building";
        public const string Defense = "Defense";
        public const string Lighting = "Lighting";
    }
}
