// Stand-in for the game's own types (game stand-in): the host's start of the game world.
using System.IO;
using UnityEngine;

// Host API: starts the game once: network, databases, localisation, the flat ground, the game
// prefabs and a local player at the origin with its camera. Later calls do nothing.
public static class GameHost
{
    private static GameObject[] s_prefabs;

    public static void Start()
    {
        if (ZNet.instance)
        {
            return;
        }
        new ZDOMan();
        new ZRoutedRpc();
        Localization.instance = new Localization();
        Localization.instance.SetupLanguage("English");

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<MonoUpdaters>();
        main.AddComponent<MaterialMan>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();

        GameObject body = new GameObject("Player");
        body.layer = LayerMask.NameToLayer("character");
        body.AddComponent<ZNetView>();
        body.AddComponent<Rigidbody>();
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        Transform eye = new GameObject("EyePos").transform;
        eye.SetParent(body.transform, false);
        eye.localPosition = new Vector3(0f, 1.6f, 0f);
        Player player = body.AddComponent<Player>();
        player.m_eye = eye;
        Player.m_localPlayer = player;

        GameObject view = new GameObject("GameCamera");
        view.transform.position = eye.position;
        view.AddComponent<Camera>();
        view.AddComponent<GameCamera>();
    }

    // The game's placeholder prefabs and items, loaded once from this assembly.
    internal static GameObject[] LoadPrefabs()
    {
        if (s_prefabs == null)
        {
            using Stream stream = typeof(GameHost).Assembly.GetManifestResourceStream("Stubs.Game.game_prefabs");
            s_prefabs = AssetBundle.LoadFromStream(stream).LoadAllAssets<GameObject>();
        }
        return s_prefabs;
    }
}
