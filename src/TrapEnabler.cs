using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Turns on a piece's '<c>_enabled</c>' objects while an active <see cref="TrapController"/>
/// has it in range and, if it has a '<see cref="ProximityChild"/>' trigger, somebody came
/// near it lately.
/// </summary>
internal sealed class TrapEnabler : MonoBehaviour, Hoverable
{
    private const string EnabledChild = "_enabled";
    private const string ProximityChild = "Trigger";
    private const string KeyEnabled = "cwf_trap_enabled";
    private const float CheckInterval = 0.5f;
    private const float NearHoldTime = 2f;

    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();

    // The animators outside the _enabled objects are told through an 'Enabled' bool.
    private static readonly int AnimEnabled = Animator.StringToHash("Enabled");
    /// <summary>
    /// Local only, never synced; it also depends on the local time a character was last near.
    /// </summary>
    public bool IsRunning { get; private set; }
    private readonly List<Animator> m_animators = new List<Animator>();
    private float m_lastNearTime = float.NegativeInfinity;
    private ZNetView m_nview;
    private Piece m_piece;
    private List<GameObject> m_enabledObjects;
    private bool m_checkedOnce;
    private bool m_hasProximity;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        m_enabledObjects = FindEnabledObjects(transform);
        // Only a trap with a proximity trigger needs someone near to run.
        m_hasProximity = GetComponentInChildren<TrapProximity>(true);

        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        m_nview.Register<bool>("CWF_TrapSwitchEffect", RPC_SwitchEffect);

        UpdateEnabledObject();

        // A random start spreads the checks of many traps over the interval.
        InvokeRepeating(nameof(CheckState), Random.Range(0f, CheckInterval), CheckInterval);
    }

    private void Start()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        // Gathered in Start, once children have woken; animators inside _enabled objects switch
        // with those objects.
        Animator[] animators = GetComponentsInChildren<Animator>();

        for (int i = 0; i < animators.Length; i++)
        {
            Animator animator = animators[i];

            if (m_enabledObjects.Exists(enabledObject => animator.transform.IsChildOf(enabledObject.transform)))
            {
                continue;
            }

            // Only the ones that have an 'Enabled' bool to drive:
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.nameHash == AnimEnabled && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    m_animators.Add(animator);
                    break;
                }
            }
        }

        UpdateEnabledObject();
    }

    // Only a piece without a valid ZNetView, such as the placement ghost, shows the areas
    // of the controllers it is in range of.
    private void Update()
    {
        if (m_nview && m_nview.IsValid())
        {
            return;
        }

        foreach (TrapController controller in TrapController.s_all)
        {
            if (controller && controller.InRange(transform.position))
            {
                controller.ShowAreaMarker();
            }
        }
    }

    private void CheckState()
    {
        if (!m_nview.IsValid())
        {
            return;
        }

        // Only the owner writes the state, everybody applies it from the zdo.
        if (m_nview.IsOwner())
        {
            bool shouldBeEnabled = ShouldBeEnabled();

            // The zdo is written only on a real change, so each check does not resend the same
            // value.
            if (shouldBeEnabled != IsEnabled())
            {
                m_nview.GetZDO().Set(KeyEnabled, shouldBeEnabled);

                // Only a real switch, not the catch-up of the first check.
                if (m_checkedOnce)
                {
                    m_nview.InvokeRPC(ZNetView.Everybody, "CWF_TrapSwitchEffect", shouldBeEnabled);
                }
            }
        }

        // Set on every client, but only the owner's value decides whether the effect is sent.
        m_checkedOnce = true;

        UpdateEnabledObject();
    }

    private void RPC_SwitchEffect(long sender, bool enabled)
    {
        (enabled ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
    }

    /// <summary>
    /// Whether traps are enabled and an active controller has this trap in range.
    /// </summary>
    private bool ShouldBeEnabled()
    {
        if (!MainConfig.enableTraps.Value)
        {
            return false;
        }

        foreach (TrapController controller in TrapController.s_all)
        {
            if (controller && controller.InRange(transform.position) && controller.IsActive())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///  Only tells the player why a trap does nothing.
    /// </summary>
    private bool HasControllerInRange()
    {
        foreach (TrapController controller in TrapController.s_all)
        {
            if (controller && controller.InRange(transform.position))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsEnabled()
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyEnabled, false);
    }

    /// <summary>
    /// Called by its <see cref="TrapProximity">proximity</see> trigger while a character is near,
    /// so the trap keeps running for a while after. No synced write in here, only the local time.
    /// </summary>
    public void OnCharacterNear()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }

        m_lastNearTime = Time.time;

        UpdateEnabledObject();
    }

    private void UpdateEnabledObject()
    {
        // With a proximity trigger the trap only runs for a while after somebody was near.
        bool active = IsEnabled()
            && (!m_hasProximity || Time.time - m_lastNearTime < NearHoldTime);

        // The ground trap reads this to open its cover:
        IsRunning = active;

        foreach (GameObject enabledObject in m_enabledObjects)
        {
            if (enabledObject && enabledObject.activeSelf != active)
            {
                enabledObject.SetActive(active);
            }

        }

        foreach (Animator animator in m_animators)
        {
            // An inactive animator cannot take the bool, so it is only set on ones that run.
            if (animator && animator.isActiveAndEnabled && animator.GetBool(AnimEnabled) != active)
            {
                animator.SetBool(AnimEnabled, active);
            }
        }
    }

    public static GameObject FindEnabledObject(Transform root)
    {
        List<GameObject> enabledObjects = FindEnabledObjects(root);

        return enabledObjects.Count > 0 ? enabledObjects[0] : null;
    }

    public static List<GameObject> FindEnabledObjects(Transform root)
    {
        List<GameObject> enabledObjects = new List<GameObject>();

        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            // Not the piece's own root, should it be named the same.
            if (child != root && child.name == EnabledChild)
            {
                enabledObjects.Add(child.gameObject);
            }
        }

        return enabledObjects;
    }

    // --------------------------------------------------------------------
    // Hoverable: the same look as for the controller:
    // the state and why it isn't enabled.
    //

    public string GetHoverText()
    {
        if (!m_piece)
        {
            return "";
        }

        if (!MainConfig.enableTraps.Value)
        {
            return Localization.instance.Localize($"{m_piece.m_name}\n$text_traps_disabled");
        }

        if (!HasControllerInRange())
        {
            return Localization.instance.Localize($"{m_piece.m_name}\n$text_trap_needs_controller");
        }

        // Shows the synced state only; a proximity trap may show active while idle.
        string state = IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive";

        return Localization.instance.Localize($"{m_piece.m_name} ({state})");
    }

    public string GetHoverName()
    {
        return m_piece ? m_piece.m_name : "";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }
    
    public static void AddTo(GameObject piece, EffectList activate, EffectList deactivate, ConfigEntry<float> triggerRadius)
    {
        // A piece with no _enabled object gets no enabler, so controllers never switch it.
        if (!FindEnabledObject(piece.transform))
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{EnabledChild}' child, " +
                                     $"it will not work as a trap.");
            return;
        }

        // Searches direct children only, unlike the _enabled lookup.
        Transform proximity = piece.transform.Find(ProximityChild);
        if (proximity && proximity.GetComponent<Collider>())
        {
            TrapProximity.AddTo(proximity.gameObject, piece.name, triggerRadius);
        }
        else
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{ProximityChild}' trigger, " +
                                     $"it will run the whole time it is on.");
        }

        TrapEnabler trapEnabler = piece.AddComponent<TrapEnabler>();

        trapEnabler.m_activateEffect = activate;
        trapEnabler.m_deactivateEffect = deactivate;
    }
}
