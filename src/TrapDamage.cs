/*
 * Rescales the damage of a trap's hit areas to a per-prefab config value and keeps it there when
 * the setting changes. AddTo stores the entry under the prefab's name and adds the component; each
 * instance looks the entry up in Awake, scales every Aoe below it, including inactive ones, and
 * re-applies on each change.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Scales a trap's hit area damage so its total matches one config.
/// </summary>
internal sealed class TrapDamage : MonoBehaviour
{
    private static readonly Dictionary<string, ConfigEntry<float>> s_damageConfigs = new();

    private ConfigEntry<float> m_damageConfig;
    private Aoe[] m_aoes;

    private void Awake()
    {
        // Pieces whose prefab was never passed to AddTo keep their damage and never subscribe,
        // which is why OnDestroy checks for null.
        if (!s_damageConfigs.TryGetValue(Utils.GetPrefabName(gameObject), out m_damageConfig))
        {
            return;
        }

        m_aoes = GetComponentsInChildren<Aoe>(true);

        ApplyDamage();

        m_damageConfig.SettingChanged += OnDamageChanged;
    }

    private void OnDestroy()
    {
        if (m_damageConfig != null)
        {
            m_damageConfig.SettingChanged -= OnDamageChanged;
        }
    }

    private void OnDamageChanged(object sender, System.EventArgs e)
    {
        ApplyDamage();
    }

    private void ApplyDamage()
    {
        foreach (Aoe aoe in m_aoes)
        {
            if (!aoe)
            {
                continue;
            }

            // Scaled by the damage it has now, so the total becomes the setting's value
            // whatever it was before.
            float total = aoe.m_damage.GetTotalDamage();

            // A hit area with no damage is skipped, since the factor would divide by zero.
            if (total > 0f)
            {
                // Each hit area gets the full value on its own: 30 blunt plus 10 fire with a
                // setting of 60 gives factor 1.5, so 45 and 15; a later setting of 90 scales those
                // 60 by 1.5 again.
                aoe.m_damage.Modify(m_damageConfig.Value / total);
            }
        }
    }

    public static void AddTo(GameObject piece, ConfigEntry<float> damageConfig)
    {
        Aoe[] aoes = piece.GetComponentsInChildren<Aoe>(true);

        if (aoes.Length == 0)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no hit area, " +
                                     $"its damage setting does nothing.");
            return;
        }

        foreach (Aoe aoe in aoes)
        {
            if (aoe.m_damage.GetTotalDamage() <= 0f)
            {
                Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name}'s hit area '{aoe.name}' does no damage, " +
                                         $"its damage setting cannot scale it.");
            }
        }

        piece.AddComponent<TrapDamage>();
        s_damageConfigs[piece.name] = damageConfig;
    }
}
