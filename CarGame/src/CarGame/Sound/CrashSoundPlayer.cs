using System;
using CarGame.Fmod;
using FMODUnity;
using UnityEngine;

namespace CarGame.Sound
{
    /// <summary>
    /// Plays a crash sound once each time its body (the car body or a wheel) hits the ground hard
    /// enough. CarControl adds it and sets its fields.
    /// </summary>
    public class CrashSoundPlayer : MonoBehaviour
    {
        /// <summary>
        /// The speed, in m/s across the ground, below which a touch of the ground is silent.
        /// </summary>
        private const float MinimumImpactVelocity = 4f;
        private const string GroundLayerName = "ground";

        [EventRef]
        public string CrashSound = "event:/In Game/Crash";
        public float Volume = 1f;
        public Transform SoundPosition;

        private int groundLayer;

        public void Awake()
        {
            groundLayer = LayerMask.NameToLayer(GroundLayerName);
        }

        public void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.gameObject.layer != groundLayer || collision.contacts == null || collision.contacts.Length == 0)
            {
                return;
            }

            if (GetImpactVelocity(collision) < MinimumImpactVelocity || new Settings.Settings().SoundEffectsMuted)
            {
                return;
            }

            try
            {
                // A one-shot instance of its own, so that the volume (lower for remote cars) applies.
                var crash = RuntimeManager.CreateInstance(CrashSound);
                crash.set3DAttributes(RuntimeUtils.To3DAttributes(SoundPosition.position)).AssertIsOk("Place crash sound");
                crash.setVolume(Volume).AssertIsOk("Set crash sound volume");
                crash.start().AssertIsOk("Play crash sound");
                crash.release().AssertIsOk("Release crash sound");
            }
            catch (Exception e)
            {
                Debug.LogWarning("Failed to play crash sound: " + e);
            }
        }

        /// <summary>
        /// The speed of the hit along the mean normal of the contacts, as CarControl measures it.
        /// </summary>
        private static float GetImpactVelocity(Collision2D collision)
        {
            var normal = Vector2.zero;
            foreach (ContactPoint2D contact in collision.contacts)
            {
                normal += contact.normal;
            }
            normal.Normalize();

            return Mathf.Abs(Vector2.Dot(collision.relativeVelocity, normal));
        }
    }
}
