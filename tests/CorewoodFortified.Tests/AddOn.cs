using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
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
                Chainloader.Start(typeof(Jotunn.Main), typeof(CorewoodFortifiedMod), typeof(EasyRelocate.EasyRelocatePlugin));
                s_mod = (CorewoodFortifiedMod)Chainloader.PluginInfos["CyvaNix.CorewoodFortified"].Instance;
                GameHost.Start();
            }
            return s_mod;
        }
    }

    private static readonly List<GameObject> s_placed = new List<GameObject>();

    /// <summary>
    /// Places a registered piece as the local player does; <see cref="GameTest"/> removes it after the test.
    /// </summary>
    public static GameObject Place(string prefab, Vector3 position, float yaw = 0f)
    {
        Start();
        GameObject placed = Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(),
            position, Quaternion.Euler(0f, yaw, 0f));
        s_placed.Add(placed);
        return placed;
    }

    public static void RemovePlaced()
    {
        foreach (GameObject placed in s_placed)
        {
            if (placed)
            {
                ZNetScene.instance.Destroy(placed);
            }
        }
        s_placed.Clear();
        FrameLoop.Step();
    }

    /// <summary>
    /// Sets a setting for the length of a using block.
    /// </summary>
    public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>
/// A test that drives the started game; what it placed is removed afterwards.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected GameTest()
    {
        AddOn.Start();
    }

    public virtual void Dispose()
    {
        AddOn.RemovePlaced();
    }
}
