// Stand-in for the Everyplay replay recorder SDK: recording is supported but nothing is recorded. Starting and
// stopping only toggle IsRecording; stopping raises RecordingStopped, and the sharing dialog closes at once,
// raising WasClosed.
using System;
using System.Collections.Generic;

public static class Everyplay
{
    public delegate void RecordingStoppedDelegate();

    private static bool isRecording;

    /// <summary>Raised when a recording that was running is stopped.</summary>
    public static event RecordingStoppedDelegate RecordingStopped;

    /// <summary>Raised when the sharing dialog closes; it closes as soon as it is shown.</summary>
    public static event Action WasClosed;

    public static bool IsSupported()
    {
        return true;
    }

    public static bool IsRecordingSupported()
    {
        return true;
    }

    public static bool IsSingleCoreDevice()
    {
        return false;
    }

    public static void SetLowMemoryDevice(bool state)
    {
    }

    public static bool IsRecording()
    {
        return isRecording;
    }

    public static void StartRecording()
    {
        isRecording = true;
    }

    /// <summary>Stops a running recording and raises RecordingStopped; does nothing when none runs.</summary>
    public static void StopRecording()
    {
        if (!isRecording)
        {
            return;
        }
        isRecording = false;
        var handler = RecordingStopped;
        if (handler != null)
        {
            handler();
        }
    }

    public static void SetMetadata(Dictionary<string, object> dict)
    {
    }

    /// <summary>There is no video to share, so the dialog closes at once and WasClosed is raised.</summary>
    public static void ShowSharingModal()
    {
        var handler = WasClosed;
        if (handler != null)
        {
            handler();
        }
    }
}
