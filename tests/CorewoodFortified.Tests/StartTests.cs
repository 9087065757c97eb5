using System.IO;

namespace CorewoodFortified.Tests;

public class StartTests
{
    [Fact]
    public void PluginStartBindsSettingsIntoItsConfigFile()
    {
        CorewoodFortifiedMod mod = AddOn.Start();

        Assert.NotNull(mod);
        Assert.True(MainConfig.modEnabled.Value);
        string cfg = File.ReadAllText(AddOn.ConfigFile);
        Assert.Contains("[1 - General Settings]", cfg);
        Assert.Contains("Enable Plugin = true", cfg);
        Assert.Contains("[8 - Sounds]", cfg);
        Assert.Equal(((IDictionary<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase>)mod.Config).Count,
            cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
    }
}
