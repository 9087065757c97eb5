// Stand-in for the game's own types (game stand-in): the host's start of the game world.
using System.IO;
using UnityEngine;

// Host API: starts the game once: network, databases, localisation, the flat ground and its grass,
// the game prefabs and a local player at the origin with its camera. Later calls do nothing.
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
        Object.Instantiate(ZNetScene.instance.GetPrefab("_ClutterSystem"), main.transform);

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
        // The body's humanoid rig: each arm hangs from its shoulder; the equipment holds the right hand.
        Animator rig = new GameObject("Visual").AddComponent<Animator>();
        rig.isHuman = true;
        rig.transform.SetParent(body.transform, false);
        foreach (string side in new[] { "Left", "Right" })
        {
            Transform bone = rig.transform;
            foreach ((string part, Vector3 at) in new[] { ("UpperArm", new Vector3(side == "Left" ? -0.2f : 0.2f, 1.45f, 0f)), ("LowerArm", new Vector3(0f, -0.28f, 0f)), ("Hand", new Vector3(0f, -0.25f, 0f)) })
            {
                Transform child = new GameObject(side + part).transform;
                child.SetParent(bone, false);
                child.localPosition = at;
                bone = child;
            }
        }
        body.AddComponent<VisEquipment>().m_rightHand = rig.transform.Find("RightUpperArm/RightLowerArm/RightHand");
        Player player = body.AddComponent<Player>();
        player.m_eye = eye;
        Player.m_localPlayer = player;

        GameObject view = new GameObject("GameCamera");
        view.transform.position = eye.position;
        view.AddComponent<Camera>();
        view.AddComponent<GameCamera>();

        // The HUD: the crosshair and the build menu's piece description.
        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_crosshair = new GameObject("crosshair", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
        hud.m_crosshair.transform.SetParent(hud.transform, false);
        hud.m_pieceDescription = new GameObject("PieceDescription", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        hud.m_pieceDescription.transform.SetParent(hud.transform, false);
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
