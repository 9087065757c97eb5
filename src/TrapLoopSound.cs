/*
 * Plays a looping sound on a networked trap while its first '_enabled' object is active in the
 * hierarchy, at a volume scaled by a per-prefab config. AddTo resolves the sound prefab and
 * records the config under the piece name; Start builds the source and Update feeds it the state
 * every frame.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Keeps a sound looping at its position while its '<c>_enabled</c>' object is active.
/// </summary>
internal sealed class TrapLoopSound : MonoBehaviour
{
    private const float SoundFadeOut = 0.3f;

    public GameObject m_soundPrefab;
    public float m_pitch = 1f;

    private GameObject m_enabledObject;
    private AudioSource m_sound;
    private float m_soundVolume;
    private static readonly Dictionary<string, ConfigEntry<float>> s_volumeConfigs = new();
    private ConfigEntry<float> m_volumeConfig;

    private void Start()
    {
        ZNetView nview = GetComponent<ZNetView>();

        m_enabledObject = TrapEnabler.FindEnabledObject(transform);

        // Disabled when there is nothing to follow or no valid network view, such as on the
        // placement ghost, so Update never runs without them.
        if (!m_enabledObject || !nview || !nview.IsValid())
        {
            enabled = false;
            return;
        }

        s_volumeConfigs.TryGetValue(Utils.GetPrefabName(gameObject), out m_volumeConfig);

        m_sound = LoopingSound.Create(m_soundPrefab, transform, "trap_loop_sound", out m_soundVolume);

        if (!m_sound)
        {
            enabled = false;
            return;
        }

        m_sound.pitch = m_pitch;
    }

    private void Update()
    {
        // Without a config entry the base volume is used as is; with a base of 0.8 and a setting
        // of 0.5 the target is 0.4.
        LoopingSound.Update(m_sound, m_enabledObject.activeInHierarchy, m_soundVolume * (m_volumeConfig != null ? m_volumeConfig.Value : 1f), SoundFadeOut);
    }

    public static void AddTo(GameObject piece, string soundPrefabName, ConfigEntry<float> volumeConfig, float pitch = 1f)
    {
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(soundPrefabName);

        if (!prefab)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] Sound prefab '{soundPrefabName}' not found, " +
                                     $"{piece.name} will be silent.");
            return;
        }

        TrapLoopSound loop = piece.AddComponent<TrapLoopSound>();

        loop.m_soundPrefab = prefab;
        loop.m_pitch = pitch;

        s_volumeConfigs[piece.name] = volumeConfig;
    }
}
