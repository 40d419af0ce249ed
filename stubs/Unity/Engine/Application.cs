// Stand-in for UnityEngine.Application, Debug, Screen, SystemInfo, LayerMask and Input on a desktop player:
// the start sets the data folder, the debug-build flag and the screen size; logs go to the console.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        private static string dataPath = Path.Combine(Path.GetTempPath(), "CarGame");

        /// <summary>A desktop player; a test may set it.</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor { get { return false; } }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The folder of PlayerPrefs and saved files; the start and the tests set it.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            set { dataPath = value; }
        }

        public static string temporaryCachePath { get { return Path.Combine(persistentDataPath, "cache"); } }

        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public class Logger
    {
        public bool logEnabled { get; set; } = true;

        public bool IsLogTypeAllowed(LogType logType) { return logEnabled; }
    }

    public static class Debug
    {
        private static readonly object consoleLock = new object();

        /// <summary>Set by the start.</summary>
        public static bool isDebugBuild { get; set; }
        public static Logger logger { get; } = new Logger();

        private static void Write(string level, object message)
        {
            if (!logger.logEnabled) return;
            lock (consoleLock) Console.Error.WriteLine(level + message);
        }

        public static void Log(object message) { Write("", message); }
        public static void LogFormat(string format, params object[] args) { Write("", string.Format(format, args)); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogWarningFormat(string format, params object[] args) { Write("Warning: ", string.Format(format, args)); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogErrorFormat(string format, params object[] args) { Write("Error: ", string.Format(format, args)); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
    }

    public static class JsonUtility
    {
        /// <summary>Fills the public fields of a new T from the JSON object's keys of the same names.</summary>
        public static T FromJson<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        }
    }

    public static class Screen
    {
        /// <summary>Set by the start: a phone's screen in landscape.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
    }

    public struct LayerMask
    {
        // The project's layer table (its settings are not here): Unity's built-in layers, then the game's.
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "ground", "wheel_stop" };

        public static string LayerToName(int layer) { return layer >= 0 && layer < names.Length ? names[layer] : ""; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }
    }

    public static class Input
    {
        private static readonly Dictionary<string, int> pressedInFrame = new Dictionary<string, int>();

        /// <summary>The start's part: a button such as the phone's back button ("Cancel") is down during the next frame.</summary>
        public static void PressButton(string buttonName) { pressedInFrame[buttonName] = Time.frameCount + 1; }

        public static bool GetButtonDown(string buttonName)
        {
            int frame;
            return pressedInFrame.TryGetValue(buttonName, out frame) && frame == Time.frameCount;
        }
    }
}
