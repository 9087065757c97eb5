// Stand-in for UnityEngine (engine stand-in): audio and animation, holding state only.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread,
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad,
        CompressedInMemory,
        Streaming,
    }

    [Serializable]
    public class AnimationCurve
    {
    }

    // A blank clip: its sample data and length are whatever the host gives it.
    public sealed class AudioClip : Object
    {
        public AudioClipLoadType loadType { get; set; }
        public int samples { get; set; }
        public int channels { get; set; } = 1;
        public int frequency { get; set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    public sealed class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        /// <summary>
        /// Only raises isPlaying and rewinds time. Here isPlaying is cleared only by Stop, unlike
        /// Unity, where a non-looping source stops by itself at the end of its clip.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            time = 0f;
        }

        public void Stop() => isPlaying = false;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out AnimationCurve c) ? c : new AnimationCurve();
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public int nameHash => Animator.StringToHash(name);
        public bool defaultBool { get; set; }
    }

    public enum HumanBodyBones
    {
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        // The controller's parameters; set by the host or the bundle.
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        // A human rig finds each bone as the descendant named after the HumanBodyBones value.
        public bool isHuman { get; set; }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return (int)~crc;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman)
            {
                return null;
            }
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == humanBoneId.ToString())
                {
                    return t;
                }
            }
            return null;
        }

        public bool GetBool(int id) => Get(id, p => p.defaultBool);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        /// <summary>
        /// Stores the value under any id, even one that matches no parameter, and later GetBool
        /// calls return it. Unity instead logs that the parameter does not exist and keeps nothing.
        /// </summary>
        public void SetBool(int id, bool value) => m_values[id] = value;

        private T Get<T>(int id, Func<AnimatorControllerParameter, T> fallback)
        {
            if (m_values.TryGetValue(id, out object v) && v is T t)
            {
                return t;
            }
            AnimatorControllerParameter p = Array.Find(parameters, x => x.nameHash == id);
            return p != null ? fallback(p) : default;
        }
    }
}
