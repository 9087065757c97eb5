/*
 * Plays a looping scan sound from the turret body while it is turning and has no target. Start
 * binds to the Turret, creates the loop under the body, and disables the component if anything is
 * missing, so Update never runs on a missing reference. Update treats any body rotation over 0.01°
 * since the last frame as a turn and keeps scanning on for 0.25 s afterward. The volume is the
 * loop's base volume times m_volume times the configured turret sound volume, with a 0.3 s fade.
 */
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified
{
    internal sealed class TurretScanSound : MonoBehaviour
    {
        private const float TurnHoldTime = 0.25f;
        private const float MinTurn = 0.01f;
        private const float SoundFadeOut = 0.3f;

        /// <summary>
        /// Reads the turret's private m_target field without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Turret, Character> s_target =
            AccessTools.FieldRefAccess<Turret, Character>("m_target");

        public GameObject m_soundPrefab;
        public float m_pitch = 1f;
        public float m_volume = 1f;

        private Turret m_turret;
        private AudioSource m_sound;
        private float m_soundVolume;
        /// <summary>
        /// Negative infinity keeps scanning off until the first real turn.
        /// </summary>
        private float m_lastTurned = float.NegativeInfinity;
        private Quaternion m_lastRotation;

        private void Start()
        {
            m_turret = GetComponent<Turret>();
            ZNetView nview = GetComponent<ZNetView>();
            if (!m_turret || !m_turret.m_turretBody || !nview || !nview.IsValid())
            {
                enabled = false;
                return;
            }
            m_sound = LoopingSound.Create(m_soundPrefab, m_turret.m_turretBody.transform, "turret_scan_sound", out m_soundVolume);
            if (!m_sound)
            {
                enabled = false;
                return;
            }
            m_sound.pitch = m_pitch;
            m_lastRotation = m_turret.m_turretBody.transform.rotation;
        }

        private void Update()
        {
            Quaternion rotation = m_turret.m_turretBody.transform.rotation;
            if (Quaternion.Angle(rotation, m_lastRotation) > MinTurn)
            {
                m_lastTurned = Time.time;
            }
            m_lastRotation = rotation;

            // A turret with a target is tracking, not scanning, so it stays silent even while it
            // turns.
            bool scanning = !s_target(m_turret) && Time.time - m_lastTurned < TurnHoldTime;
            LoopingSound.Update(m_sound, scanning, m_soundVolume * m_volume * MainConfig.turretSoundVolume.Value, SoundFadeOut);
        }
    }
}
