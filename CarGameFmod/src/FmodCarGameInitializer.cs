/*
 * Configures an FMOD low-level system for the car game. It sets the DSP buffer to 512-sample
 * blocks in a pool of 4, both through setDSPBufferSize and through the advanced settings, then
 * logs the software format and each output driver. It reads the current driver's native sample
 * rate, or falls back to the software rate when there are no drivers. On Android models named in a
 * fixed list, it forces that rate as the stereo software format. AssertIsOk only logs failures, so
 * later steps still run after an earlier call fails.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Fmod
{
    public static class FmodCarGameInitializer
    {
        /// <summary>
        /// At a 48000 Hz software rate, one block is 512 / 48000 ≈ 10.67 ms, and the pool of 4
        /// blocks holds about 42.67 ms.
        /// </summary>
        private const int DecodeBufferSize = 512;
        private const int DSPBufferPoolSize = 4;

        /// <summary>
        /// Matched exactly against SystemInfo.deviceModel, and only on Android, so each entry must
        /// be the full model string.
        /// </summary>
        private static readonly List<string> DevicesThatNeedSoundDriverSampleRate = new List<string>()
        {
            "Sony LT25i", // Device does not work with default driver sample rate (48000Hz?)
            "Sony C6603" // Xperia Z1. Default sampling rate (48000Hz) is like playing in slow motion
        };

        public static void ApplySettingsForCarGame(FMOD.System lowlevelSystem)
        {
            Debug.LogFormat("SOUND: Setting DSP buffer size to {0}, {1}", DecodeBufferSize, DSPBufferPoolSize);
            lowlevelSystem.setDSPBufferSize(DecodeBufferSize, DSPBufferPoolSize).AssertIsOk("setDSPBufferSize");

            var settings = new FMOD.ADVANCEDSETTINGS();
            // Reading the current settings first means setAdvancedSettings writes back every other
            // field unchanged and alters only the two buffer sizes.
            lowlevelSystem.getAdvancedSettings(ref settings);
            Debug.Log("SOUND: DSP buffers (in advanced settings) were " + settings.defaultDecodeBufferSize + ", " + settings.DSPBufferPoolSize + ". Setting to " + DecodeBufferSize + ", " + DSPBufferPoolSize + ".");

            settings.DSPBufferPoolSize = DSPBufferPoolSize;
            settings.defaultDecodeBufferSize = DecodeBufferSize;
            lowlevelSystem.setAdvancedSettings(ref settings).AssertIsOk("Set advanced settings");

            int softwareSampleRate;
            FMOD.SPEAKERMODE outputSpeakerMode;
            int numRawSpeakers;
            lowlevelSystem.getSoftwareFormat(out softwareSampleRate, out outputSpeakerMode, out numRawSpeakers).AssertIsOk("Could not get Software Format");
            Debug.LogFormat("SOUND: Software format: Sample Rate: {0:F2}, Speaker Mode: {1}, Num Raw Speakers: {2}", softwareSampleRate, outputSpeakerMode, numRawSpeakers);  
    
            int numDrivers;
            lowlevelSystem.getNumDrivers(out numDrivers);

            int driver; // Current driver
            lowlevelSystem.getDriver(out driver).AssertIsOk("get driver");

            Debug.LogFormat("SOUND: We use driver {0} of {1}", driver, numDrivers);
            var name = new System.Text.StringBuilder(1024);
            System.Guid guid;
            int systemRate, outputSpeakerModeChannels;
            for (int i = 0; i < numDrivers; i++)
            {
                // The name buffer is reused for each driver, and its capacity is passed as the
                // maximum length FMOD may write.
                lowlevelSystem.getDriverInfo(i, name, name.Capacity, out guid, out systemRate, out outputSpeakerMode, out outputSpeakerModeChannels).AssertIsOk("Get driver info for driver " + i);
                Debug.LogFormat("SOUND: Driver info: ID: {0} Name: {1}, GUID: {2}, System Rate: {3:F2}, Speaker Mode: {4}, Speaker Mode Channels: {5}", i, name, guid, systemRate, outputSpeakerMode, outputSpeakerModeChannels);
                // One block of DecodeBufferSize samples at softwareSampleRate, not the driver's
                // systemRate, so every driver logs the same figures. The total is 4 blocks and the
                // average 2.5 blocks.
                float latency = DecodeBufferSize * 1000f / softwareSampleRate;
                Debug.LogFormat("SOUND: Mixer blocksize        = {0:F2} ms\nSOUND: Mixer Total buffersize = {1:F2} ms\nSOUND: Mixer Average Latency  = {2:F2} ms\nSOUND: Mixer sample rate      = {3:D} hz", latency, latency * DSPBufferPoolSize, latency * 2.5f, softwareSampleRate);
            }
            // The fallback keeps systemRate definitely assigned, because the loop above may not
            // run. With no drivers, the software rate is reused, so the forced format below leaves
            // the rate as it was.
            if (numDrivers > 0)
            {
                lowlevelSystem.getDriverInfo(driver, name, name.Capacity, out guid, out systemRate, out outputSpeakerMode, out outputSpeakerModeChannels).AssertIsOk("Get driver info for current driver");
            }
            else
            {
                systemRate = softwareSampleRate;
                Debug.LogWarning("SOUND: No hardware found.");
            }

            if (Application.platform == RuntimePlatform.Android)
            {
                string deviceModel = SystemInfo.deviceModel;
                if (DevicesThatNeedSoundDriverSampleRate.Contains(deviceModel))
                {
                    Debug.LogFormat("SOUND: Setting {0} as software sampling rate for device: {1}", systemRate, deviceModel);
                    // FMOD applies setSoftwareFormat and setDSPBufferSize only before the system
                    // is initialised, so this method has to be called before init. For example, a
                    // driver reporting 44100 Hz replaces a 48000 Hz mixer rate.
                    lowlevelSystem.setSoftwareFormat(systemRate, FMOD.SPEAKERMODE.STEREO, 2).AssertIsOk("setSoftwareFormat");
                }
            }
        }
    }

    public static class FmodResultExtensions
    {
        /// <summary>
        /// Returns the same result it was given, so a caller can still branch on it; a non-OK value
        /// is only logged with the "SOUND:" prefix and the caller's message.
        /// </summary>
        public static FMOD.RESULT AssertIsOk(this FMOD.RESULT fmodResult, string errorMessage)
        {
            if (fmodResult != FMOD.RESULT.OK)
            {
                Debug.LogError("SOUND: " + errorMessage + ": " + fmodResult);
            }
            return fmodResult;
        }
    }

}
