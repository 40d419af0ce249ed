// Stand-in for the FMOD low-level API (namespace FMOD): a silent sound system with exactly one output driver.
// Every call returns RESULT.OK and nothing is heard; the values that are set are kept and read back.
using System;
using System.Text;

namespace FMOD
{
    public enum RESULT
    {
        OK
    }

    public enum SPEAKERMODE
    {
        STEREO
    }

    /// <summary>Where a 3D sound plays.</summary>
    public struct ATTRIBUTES_3D
    {
        public UnityEngine.Vector3 position;
    }

    /// <summary>
    /// The advanced settings of the stand-in system. Only the two buffer figures the game reads and writes are
    /// kept; they are the same figures that setDSPBufferSize sets.
    /// </summary>
    public struct ADVANCEDSETTINGS
    {
        public int defaultDecodeBufferSize;
        public int DSPBufferPoolSize;
    }

    /// <summary>
    /// The low-level system. It has one output driver, a silent stereo device at 48000 Hz.
    /// </summary>
    public class System
    {
        private const string DriverName = "Silent stand-in output";
        private const int DriverSampleRate = 48000;
        private const SPEAKERMODE DriverSpeakerMode = SPEAKERMODE.STEREO;
        private const int DriverSpeakerModeChannels = 2;

        private int bufferLength = 1024;
        private int numBuffers = 4;
        private int softwareSampleRate = DriverSampleRate;
        private SPEAKERMODE softwareSpeakerMode = DriverSpeakerMode;
        private int softwareNumRawSpeakers = DriverSpeakerModeChannels;

        /// <summary>Keeps the buffer length and count; getAdvancedSettings reads them back.</summary>
        public RESULT setDSPBufferSize(int bufferlength, int numbuffers)
        {
            bufferLength = bufferlength;
            numBuffers = numbuffers;
            return RESULT.OK;
        }

        public RESULT getAdvancedSettings(ref ADVANCEDSETTINGS settings)
        {
            settings.defaultDecodeBufferSize = bufferLength;
            settings.DSPBufferPoolSize = numBuffers;
            return RESULT.OK;
        }

        public RESULT setAdvancedSettings(ref ADVANCEDSETTINGS settings)
        {
            bufferLength = settings.defaultDecodeBufferSize;
            numBuffers = settings.DSPBufferPoolSize;
            return RESULT.OK;
        }

        /// <summary>48000 Hz, stereo, 2 raw speakers, unless setSoftwareFormat changed them.</summary>
        public RESULT getSoftwareFormat(out int samplerate, out SPEAKERMODE speakermode, out int numrawspeakers)
        {
            samplerate = softwareSampleRate;
            speakermode = softwareSpeakerMode;
            numrawspeakers = softwareNumRawSpeakers;
            return RESULT.OK;
        }

        public RESULT setSoftwareFormat(int samplerate, SPEAKERMODE speakermode, int numrawspeakers)
        {
            softwareSampleRate = samplerate;
            softwareSpeakerMode = speakermode;
            softwareNumRawSpeakers = numrawspeakers;
            return RESULT.OK;
        }

        public RESULT getNumDrivers(out int numdrivers)
        {
            numdrivers = 1;
            return RESULT.OK;
        }

        public RESULT getDriver(out int driver)
        {
            driver = 0;
            return RESULT.OK;
        }

        /// <summary>
        /// Describes the one driver: its name goes into the StringBuilder (at most namelen - 1 characters), an
        /// empty GUID, 48000 Hz, stereo, 2 channels.
        /// </summary>
        public RESULT getDriverInfo(int id, StringBuilder name, int namelen, out Guid guid, out int systemrate, out SPEAKERMODE speakermode, out int speakermodechannels)
        {
            if (name != null)
            {
                name.Clear();
                name.Append(DriverName, 0, Math.Max(0, Math.Min(DriverName.Length, namelen - 1)));
            }
            guid = Guid.Empty;
            systemrate = DriverSampleRate;
            speakermode = DriverSpeakerMode;
            speakermodechannels = DriverSpeakerModeChannels;
            return RESULT.OK;
        }
    }
}
