// Stand-in for the FMOD for Unity integration (namespace FMODUnity): the runtime manager that creates and plays
// sound events, 3D attributes from a position, and the [EventRef] attribute on event path fields. No banks are
// loaded and nothing is heard.
using System;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    /// <summary>Marks a string field as holding an FMOD event path, such as "event:/In Game/Pickup Powerup".</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : PropertyAttribute
    {
    }

    public static class RuntimeUtils
    {
        /// <summary>A place in the world as FMOD's 3D attributes.</summary>
        public static ATTRIBUTES_3D To3DAttributes(Vector3 position)
        {
            return new ATTRIBUTES_3D { position = position };
        }
    }

    public static class RuntimeManager
    {
        /// <summary>Returns a new silent instance of the event at the path.</summary>
        public static EventInstance CreateInstance(string path)
        {
            return new EventInstance();
        }

        /// <summary>Plays the event at the path once; nothing is heard.</summary>
        public static void PlayOneShot(string path, Vector3 position = new Vector3())
        {
        }
    }
}
