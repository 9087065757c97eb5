// Stand-in for the game's own types (game stand-in): the HUD, menus and input, whose open states the host sets.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_pieceSelectionVisible;
    public static bool s_inRadial;

    public Image m_crosshair;
    public TextMeshProUGUI m_pieceDescription;

    private void Awake()
    {
        instance = this;
    }

    public void SetupPieceInfo(Piece piece)
    {
        if (m_pieceDescription)
        {
            m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
        }
    }

    public static void HidePieceSelection() => s_pieceSelectionVisible = false;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
    public static bool InRadial() => s_inRadial;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_hasFocus;
}

public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Minimap
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

// The game's named buttons, read from the engine's keys; the scroll wheel is set by the host.
public static class ZInput
{
    public static float s_mouseScrollWheel;

    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "Block", KeyCode.Mouse1 },
    };

    /// <summary>
    /// The game's ZInput knows many more buttons. In this stub any other name reads as not pressed.
    /// </summary>
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => s_mouseScrollWheel;
}
