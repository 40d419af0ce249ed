using System;
using CarGame.Car;
using CarGame.Fmod;
using CarGame.Model;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace CarGame.Sound
{
    /// <summary>
    /// Plays the engine loop of one car from the moment the car starts until its engine is shut
    /// down or the car is gone, fed each frame with the car's RPM and load. CarControl adds it and
    /// sets its fields.
    /// </summary>
    public class CarSoundPlayer : MonoBehaviour
    {
        [EventRef]
        public string EngineAsset;
        public float Volume = 1f;
        public bool StartEngineAtSustainPoint;

        private const string RpmParameter = "RPM";
        private const string LoadParameter = "Load";

        private EventInstance engine;
        private CarControl car;

        public void Start()
        {
            if (new Settings.Settings().SoundEffectsMuted)
            {
                return;
            }

            try
            {
                car = GetComponent<CarControl>();
                engine = RuntimeManager.CreateInstance(EngineAsset);
                engine.setVolume(Volume).AssertIsOk("Set engine volume");
                if (StartEngineAtSustainPoint)
                {
                    // The sustain point is in seconds; the timeline position in milliseconds.
                    var sustainPoint = CarDescriptionRepository.Instance.GetSustainPointForEngineSound(EngineAsset);
                    engine.setTimelinePosition((int)(sustainPoint * 1000)).AssertIsOk("Start engine at sustain point");
                }
                engine.start().AssertIsOk("Start engine sound " + EngineAsset);
            }
            catch (Exception e)
            {
                Debug.LogError("Error playing engine sound " + EngineAsset + ": " + e);
                Debug.LogException(e);
            }
        }

        public void Update()
        {
            if (engine == null || car == null)
            {
                return;
            }

            engine.setParameterValue(RpmParameter, car.EngineRPM()).AssertIsOk("Set engine RPM");
            engine.setParameterValue(LoadParameter, car.EngineLoad).AssertIsOk("Set engine load");
        }

        public void OnDestroy()
        {
            ShutdownEngine();
        }

        public void ShutdownEngine()
        {
            if (engine == null)
            {
                return;
            }

            engine.stop(STOP_MODE.ALLOWFADEOUT).AssertIsOk("Stop engine sound");
            engine.release().AssertIsOk("Release engine sound");
            engine = null;
        }
    }
}
