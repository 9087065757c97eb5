using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CorewoodFortified;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CorewoodFortified.Tests;

/// <summary>
/// Starts the add-on once per test run as the host does: the loader creates the plug-in, then the
/// game stand-in makes its prefabs available.
/// </summary>
public static class AddOn
{
    private static readonly object s_lock = new object();
    private static CorewoodFortifiedMod s_mod;

    public static string ConfigPath { get; } = Path.Combine(Path.GetTempPath(), "cwf-tests-" + Guid.NewGuid().ToString("N"));

    public static string ConfigFile => Path.Combine(ConfigPath, "CyvaNix.CorewoodFortified.cfg");

    public static CorewoodFortifiedMod Start()
    {
        lock (s_lock)
        {
            if (s_mod == null)
            {
                Directory.CreateDirectory(ConfigPath);
                Paths.SetConfigPath(ConfigPath);
                Chainloader.Start(typeof(Jotunn.Main), typeof(CorewoodFortifiedMod));
                s_mod = (CorewoodFortifiedMod)Chainloader.PluginInfos["CyvaNix.CorewoodFortified"].Instance;
                GameHost.Start();
            }
            return s_mod;
        }
    }
}
