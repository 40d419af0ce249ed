// Stand-in for the FMOD Studio API (namespace FMOD.Studio): event instances of a silent sound system. Every call
// returns RESULT.OK and nothing is heard.
using FMOD;

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT = 0
    }

    /// <summary>One playable instance of a sound event; it is silent.</summary>
    public class EventInstance
    {
        internal EventInstance()
        {
        }

        public RESULT start()
        {
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            return RESULT.OK;
        }

        public RESULT release()
        {
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            return RESULT.OK;
        }

        public RESULT setParameterValue(string name, float value)
        {
            return RESULT.OK;
        }

        public RESULT setTimelinePosition(int position)
        {
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            return RESULT.OK;
        }
    }
}
