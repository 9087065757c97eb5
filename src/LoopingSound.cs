/*
 * Builds a looping AudioSource from the settings of a game sound prefab and switches it on and
 * off. Create copies the prefab's first clip and its source settings onto a new child object, and
 * returns the full volume through its out value. Update, given that volume each time it is called,
 * plays at full volume or fades the sound to silence and then stops it.
 */
namespace CorewoodFortified;

using UnityEngine;

internal static class LoopingSound
{
    public static AudioSource Create(GameObject soundPrefab, Transform parent, string name, out float volume)
    {
        volume = 0f;
        var zSfx = soundPrefab ? soundPrefab.GetComponent<ZSFX>() : null;
        var source = soundPrefab ? soundPrefab.GetComponentInChildren<AudioSource>() : null;
        // A prefab without a ZSFX, an AudioSource or any clip gives null and a volume of 0; Update
        // then does nothing with the null source.
        if (!zSfx || !source || zSfx.m_audioClips == null || zSfx.m_audioClips.Length == 0)
        {
            return null;
        }

        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var sound = go.AddComponent<AudioSource>();
        sound.clip = zSfx.m_audioClips[0];
        sound.loop = true;
        sound.playOnAwake = false;
        sound.outputAudioMixerGroup = source.outputAudioMixerGroup;
        sound.spatialBlend = source.spatialBlend;
        sound.rolloffMode = source.rolloffMode;
        sound.minDistance = source.minDistance;
        sound.maxDistance = source.maxDistance;
        sound.dopplerLevel = source.dopplerLevel;
        sound.spread = source.spread;
        sound.priority = source.priority;
        sound.reverbZoneMix = source.reverbZoneMix;
        sound.bypassReverbZones = source.bypassReverbZones;
        sound.bypassEffects = source.bypassEffects;
        sound.bypassListenerEffects = source.bypassListenerEffects;
        if (source.rolloffMode == AudioRolloffMode.Custom)
        {
            // Setting rolloffMode alone does not bring the prefab's curve along, so the Custom
            // mode needs the curve copied as well.
            sound.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        // The ZSFX's maximum scales the source's own level: a volume of 0.8 with m_maxVol 0.5
        // gives 0.4.
        volume = source.volume * zSfx.m_maxVol;
        return sound;
    }

    public static void Update(AudioSource sound, bool playing, float volume, float fadeOut)
    {
        if (!sound)
        {
            return;
        }

        // Starting is immediate and at full volume; only stopping fades.
        if (playing)
        {
            sound.volume = volume;
            if (!sound.isPlaying)
            {
                sound.Play();
            }
        }
        else if (sound.isPlaying)
        {
            // The step is scaled so that a fade from full volume takes fadeOut seconds: volume 0.4
            // with fadeOut 2 drops 0.2 a second. MoveTowards lands exactly on 0, so the Stop below
            // is reached.
            sound.volume = Mathf.MoveTowards(sound.volume, 0f, volume * Time.deltaTime / fadeOut);
            if (sound.volume <= 0f)
            {
                sound.Stop();
            }
        }
    }
}
