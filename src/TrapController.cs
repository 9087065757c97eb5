/*
 * Runs a switchable controller piece whose synced active flag decides which nearby traps may run.
 * Networked instances join s_all, which TrapEnabler scans through InRange and IsActive. A toggle
 * reaches the owner, which flips the turned-off flag, broadcasts the effect and rechecks at once;
 * every half second the owner derives the active flag and every client refreshes its visuals from
 * the ZDO.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Makes this piece (the <a href="https://valheim.fandom.com/wiki/Guardstone">Guardstone</a> style plug)
/// act as a controller for nearby <see cref="TrapEnabler">traps</see>.
/// </summary>
internal sealed class TrapController : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>All active controllers, the traps check these against their own position.</summary>
    public static readonly List<TrapController> s_all = new List<TrapController>();
    /// <summary>
    /// Read from the config on each use, so a changed radius applies to range checks and the marker
    /// without a restart.
    /// </summary>
    public static float Radius => MainConfig.trapControllerRadius.Value;

    private const string KeyActive = "cwf_trap_active";
    private const string KeyTurnedOff = "cwf_trap_turned_off";
    private const float CheckInterval = 0.5f;
    private const float MarkerShowTime = 0.5f;

    public CircleProjector m_areaMarker;
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;
    private GameObject m_onVisual;
    private GameObject m_offVisual;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_onVisual = transform.Find("_enabled")?.gameObject;
        m_offVisual = transform.Find("_disabled")?.gameObject;

        // Set before the validity check, so an instance without a valid ZNetView, such as the
        // placement ghost, also draws the current radius.
        if (m_areaMarker)
        {
            m_areaMarker.m_radius = Radius;
        }

        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        if (m_areaMarker)
        {
            m_areaMarker.gameObject.SetActive(false);
        }

        m_nview.Register("CWF_ToggleTrapController", RPC_Toggle);
        m_nview.Register<bool>("CWF_TrapControllerEffect", RPC_SwitchEffect);

        // Only networked instances are listed, so traps never check a ghost controller.
        s_all.Add(this);

        UpdateVisuals();

        InvokeRepeating(nameof(CheckState), Random.Range(0f, CheckInterval), CheckInterval);
    }

    private void Update()
    {
        // Keep the marker radius current while it shows: the setting can change any time.
        if (m_areaMarker && m_areaMarker.gameObject.activeSelf)
        {
            m_areaMarker.m_radius = Radius;
        }
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    private void CheckState()
    {
        if (!m_nview.IsValid())
        {
            return;
        }

        if (m_nview.IsOwner())
        {
            // Active needs the global trap setting on and the piece not switched off; turning the
            // setting off clears the flag on the owner's next check even while the switch reads
            // on.
            bool shouldBeActive = MainConfig.enableTraps.Value && !IsTurnedOff();

            if (shouldBeActive != IsActive())
            {
                m_nview.GetZDO().Set(KeyActive, shouldBeActive);
            }
        }

        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        bool active = IsActive();

        if (m_onVisual)
        {
            m_onVisual.SetActive(active);
        }

        if (m_offVisual)
        {
            m_offVisual.SetActive(!active);
        }
    }

    public bool IsActive()
    {
        // A ZDO without the key reads as inactive, so a newly placed controller enables no traps
        // until its owner's first check.
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyActive, false);
    }

    public bool IsTurnedOff()
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyTurnedOff, false);
    }

    public bool InRange(Vector3 position)
    {
        // Horizontal distance only: a trap 4m away sideways and 10m higher is in range of a 5m
        // radius.
        return Utils.DistanceXZ(position, transform.position) <= Radius;
    }

    // --------------------------------------------------------------------
    // Interaction.
    //

    private void RPC_Toggle(long sender)
    {
        // Only the owner writes the flag, so a toggle reaching any other client is dropped.
        if (!m_nview.IsOwner())
        {
            return;
        }

        bool turnedOff = !IsTurnedOff();

        m_nview.GetZDO().Set(KeyTurnedOff, turnedOff);
        m_nview.InvokeRPC(ZNetView.Everybody, "CWF_TrapControllerEffect", turnedOff);

        // So the traps know right away instead of on the next check.
        CheckState();
    }

    private void RPC_SwitchEffect(long sender, bool turnedOff)
    {
        (turnedOff ? m_deactivateEffect : m_activateEffect).Create(transform.position, transform.rotation);
    }

    /// <summary>
    /// Shows the controlled area while looked at, along with the state and how to switch it.
    /// </summary>
    public string GetHoverText()
    {
        ShowAreaMarker();

        string pieceName = GetHoverName();

        if (!MainConfig.enableTraps.Value)
        {
            return Localization.instance.Localize(pieceName + "\n$text_traps_disabled");
        }

        // No flash and no ward check while merely hovering; Interact runs its own access check
        // before toggling.
        if (!PrivateArea.CheckAccess(transform.position, 0f, flash: false, wardCheck: false))
        {
            return Localization.instance.Localize(pieceName + "\n$piece_noaccess");
        }

        // State and hint follow the player's switch, not the synced active flag, which also
        // depends on the global setting.
        string state = IsTurnedOff() ? "$text_trap_controller_off" : "$piece_guardstone_active";
        string hint = IsTurnedOff() ? "$piece_guardstone_activate" : "$piece_guardstone_deactivate";

        return Localization.instance.Localize($"{pieceName} ({state})\n" +
                                              $"[<color=yellow><b>$KEY_Use</b></color>] {hint}");
    }

    public string GetHoverName()
    {
        return m_piece ? m_piece.m_name : "";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return true;
        }

        if (!MainConfig.enableTraps.Value)
        {
            user.Message(MessageHud.MessageType.Center, "$text_traps_disabled");
            return true;
        }

        if (!PrivateArea.CheckAccess(transform.position))
        {
            return true;
        }

        // The message is chosen from the state before the toggle: a controller that is off now
        // reports being turned on.
        user.Message(MessageHud.MessageType.Center, IsTurnedOff() ? "$text_trap_controller_turned_on" : "$text_trap_controller_turned_off");
        m_nview.InvokeRPC("CWF_ToggleTrapController");

        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void ShowAreaMarker()
    {
        if (!m_areaMarker)
        {
            return;
        }

        m_areaMarker.gameObject.SetActive(true);

        // Restarting the timer on each call keeps the marker shown while calls keep coming, and
        // hides it half a second after the last one.
        CancelInvoke(nameof(HideAreaMarker));
        Invoke(nameof(HideAreaMarker), MarkerShowTime);
    }

    private void HideAreaMarker()
    {
        if (m_areaMarker)
        {
            m_areaMarker.gameObject.SetActive(false);
        }
    }
}
