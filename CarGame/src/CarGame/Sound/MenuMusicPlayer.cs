using System;
using CarGame.Fmod;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace CarGame.Sound
{
    /// <summary>
    /// Plays the menu music. The player is made on first use and survives scene loads, so the
    /// music goes on from the menu into the results of a race and back.
    /// </summary>
    public class MenuMusicPlayer : MonoBehaviour
    {
        private static MenuMusicPlayer instance;

        [EventRef]
        public string MenuMusic = "event:/Music/Menu Music";

        private EventInstance music;

        public static MenuMusicPlayer Instance
        {
            get
            {
                if (instance == null)
                {
                    var gameObject = new GameObject("MenuMusicPlayer");
                    DontDestroyOnLoad(gameObject);
                    instance = gameObject.AddComponent<MenuMusicPlayer>();
                }
                return instance;
            }
        }

        public void OnDestroy()
        {
            Stop();
        }

        /// <summary>
        /// Starts the music unless it is muted or already playing.
        /// </summary>
        public void Play()
        {
            if (music != null || new Settings.Settings().MusicMuted)
            {
                return;
            }

            try
            {
                music = RuntimeManager.CreateInstance(MenuMusic);
                music.start().AssertIsOk("Start menu music");
            }
            catch (Exception e)
            {
                Debug.LogError("Error playing menu music: " + e);
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Stops the music for a while, as for an ad; Play starts it again.
        /// </summary>
        public void Pause()
        {
            Stop();
        }

        /// <summary>
        /// Lets the music fade out as a race is loaded.
        /// </summary>
        public void FadeOut()
        {
            Stop();
        }

        private void Stop()
        {
            if (music == null)
            {
                return;
            }

            music.stop(STOP_MODE.ALLOWFADEOUT).AssertIsOk("Stop menu music");
            music.release().AssertIsOk("Release menu music");
            music = null;
        }
    }
}
