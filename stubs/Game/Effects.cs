// Stand-in for the game's own types (game stand-in): effect lists, sound effects, timed destruction and area markers.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_prefab)
            {
                made.Add(baseParent
                    ? Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent)
                    : Object.Instantiate(effect.m_prefab, basePos, baseRot));
            }
        }
        return made.ToArray();
    }
}

// Plays one of its clips through the AudioSource on its object, at a volume picked in its range,
// scaled by the volume modifier, and at the pitch modifier.
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    /// <summary>
    /// This stub never reads m_fadeInDuration, so a sound starts at full volume, where the game's
    /// ZSFX fades it in over that time.
    /// </summary>
    public float m_fadeInDuration;

    private AudioSource m_audioSource;
    private float m_baseVolume = 1f;
    private float m_volumeModifier = 1f;
    private float m_pitchModifier = 1f;

    public void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    private void Start()
    {
        if (!m_playOnAwake)
        {
            return;
        }
        float delay = Random.Range(m_minDelay, m_maxDelay);
        if (delay > 0f)
        {
            Invoke(nameof(Play), delay);
        }
        else
        {
            Play();
        }
    }

    public void Play()
    {
        if (!m_audioSource)
        {
            return;
        }
        if (m_audioClips.Length > 0)
        {
            m_audioSource.clip = m_audioClips[Mathf.Min(m_audioClips.Length - 1, (int)(Random.value * m_audioClips.Length))];
        }
        m_baseVolume = Random.Range(m_minVol, m_maxVol);
        Apply();
        m_audioSource.Play();
    }

    public void Stop()
    {
        if (m_audioSource)
        {
            m_audioSource.Stop();
        }
    }

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
        Apply();
    }

    public void SetPitchModifier(float p)
    {
        m_pitchModifier = p;
        Apply();
    }

    private void Apply()
    {
        if (m_audioSource)
        {
            m_audioSource.volume = m_baseVolume * m_volumeModifier;
            m_audioSource.pitch = m_pitchModifier;
        }
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private void Awake()
    {
        if (m_triggerOnAwake)
        {
            Invoke(nameof(DestroyNow), m_timeout);
        }
    }

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

// The ring that shows an area on the ground; the stand-in keeps its settings only.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;
    public float m_speed = 0.1f;
    public bool m_sliceLines;
}
