/*
 * Marks a building piece as an electric fence that is live whenever any registered FenceController
 * in range reports itself live. Each networked fence registers in s_all and polls CheckState on a
 * timer. CheckState turns the piece's enabled child on or off to match and plays the switch effect
 * on a change. Hover text walks the same controller list to explain why the fence is on or off,
 * and AddTo attaches the component to a prefab with its effect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified
{
    internal sealed class ElectricFence : MonoBehaviour, Hoverable
    {
        public EffectList m_switchEffect = new EffectList();
        private ZNetView m_nview;
        private Piece m_piece;
        private GameObject m_enabledObject;

        private const string EnabledChild = "_enabled";

        private const float CheckInterval = 0.5f;

        public static readonly List<ElectricFence> s_all = new List<ElectricFence>();
        /// <summary>
        /// Stays false until the first CheckState, so matching the enabled child to its state on
        /// load plays no switch effect.
        /// </summary>
        private bool m_checkedOnce;

        private void Awake()
        {
            m_piece = GetComponent<Piece>();
            m_nview = GetComponent<ZNetView>();
            m_enabledObject = TrapEnabler.FindEnabledObject(transform);
            // Instances without a valid ZNetView are neither registered nor polled.
            if (!m_nview || !m_nview.IsValid())
            {
                return;
            }
            s_all.Add(this);
            // The random first delay, between 0 and 0.5 s, spreads the polling of many fences over
            // the interval instead of running them all in one frame.
            InvokeRepeating(nameof(CheckState), UnityEngine.Random.Range(0f, CheckInterval), CheckInterval);
        }

        private void Update()
        {
            // Only an instance without a valid ZNetView gets past this check, and it shows the
            // area marker of every controller whose range covers it.
            if (m_nview && m_nview.IsValid())
            {
                return;
            }
            foreach (FenceController controller in FenceController.s_all)
            {
                if (controller && controller.InRange(transform.position))
                {
                    controller.ShowAreaMarker();
                }
            }
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        private void CheckState()
        {
            bool live = IsLive();
            if (m_enabledObject && m_enabledObject.activeSelf != live)
            {
                m_enabledObject.SetActive(live);
                if (m_checkedOnce)
                {
                    m_switchEffect.Create(transform.position, transform.rotation);
                }
            }
            m_checkedOnce = true;
        }

        private bool IsLive()
        {
            foreach (FenceController controller in FenceController.s_all)
            {
                if (controller && controller.InRange(transform.position) && controller.IsLive())
                {
                    return true;
                }
            }
            return false;
        }

        public string GetHoverText()
        {
            if (!m_piece)
            {
                return "";
            }
            bool hasController = false;
            bool anyOn = false;
            foreach (FenceController controller in FenceController.s_all)
            {
                if (!controller || !controller.InRange(transform.position))
                {
                    continue;
                }
                if (controller.IsLive())
                {
                    return Localization.instance.Localize(m_piece.m_name + " ($piece_guardstone_active)");
                }
                hasController = true;
                anyOn |= !controller.IsTurnedOff();
            }
            // Example: two controllers in range, neither live, one turned off and one on, gives
            // "no power"; both turned off gives "inactive"; none in range gives the
            // needs-controller line.
            string status = !hasController
                ? "\n$text_fence_needs_controller"
                : anyOn ? " ($text_fence_no_power)" : " ($piece_guardstone_inactive)";
            return Localization.instance.Localize(m_piece.m_name + status);
        }

        public string GetHoverName()
        {
            if (!m_piece)
            {
                return "";
            }
            return m_piece.m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public static void AddTo(GameObject piece, EffectList switchEffect)
        {
            if (!TrapEnabler.FindEnabledObject(piece.transform))
            {
                // The component is still added without the child; the warning names EnabledChild.
                Jotunn.Logger.LogWarning("[CorewoodFortified] " + piece.name + " has no '" + EnabledChild + "' child, it will never be live.");
            }
            piece.AddComponent<ElectricFence>().m_switchEffect = switchEffect;
        }
    }
}
