/*
 * Wraps the Everyplay plugin to decide whether a race is video recorded, start and stop that
 * recording, attach race metadata, and open the sharing dialog. MaybeStartRecording is the entry
 * point: it checks the user setting and device support, starts Everyplay, and spawns a
 * VideoThumbnailRecorder that follows the given car. StopRecordingIfFramerateIsTooLow is a
 * coroutine that a caller runs after starting; it can cancel the recording on a slow device and
 * set the flag that DidStopLastRecordingBecauseFramerateWasTooLow reports. didRecord is rewritten
 * on every MaybeStartRecording call, while the slow-device flag is cleared only when a new
 * recording starts.
 */
using System.Collections;
using System.Collections.Generic;
using CarGame.UI;
using UnityEngine;

namespace CarGame.Game
{
  public static class VideoRecorder
  {
    /// <summary>
    /// Created on first use by the Settings property and kept for every later call.
    /// </summary>
    private static CarGame.Settings.ISettings settings;
    /// <summary>
    /// Minimum average frames per second measured by StopRecordingIfFramerateIsTooLow; below this
    /// the recording is stopped.
    /// </summary>
    private const float LowestFramerateAllowedBeforeStoppingRecording = 55f;
    /// <summary>
    /// Seconds waited after the framerate coroutine starts before measuring begins.
    /// </summary>
    private const float GameDurationBeforeFramerateCheckStart = 2f;
    /// <summary>
    /// Length in seconds of the window over which frames are counted.
    /// </summary>
    private const float FramerateCheckDuration = 3f;
    private static bool recordingWasStoppedBecauseOfSlowDevice;
    private static bool didRecord;

    /// <summary>
    /// True only if the most recent MaybeStartRecording call started a recording;
    /// StartUpdateOfAnimatedThumbnailSprite throws when it is false.
    /// </summary>
    public static bool DidRecord
    {
      get
      {
        return VideoRecorder.didRecord;
      }
    }

    private static CarGame.Settings.ISettings Settings
    {
      get
      {
        if (VideoRecorder.settings == null)
          VideoRecorder.settings = new CarGame.Settings.Settings();
        return VideoRecorder.settings;
      }
    }

    public static void MaybeStartRecording(GameObject carToTrackInThumbnailVideo)
    {
      if (VideoRecorder.ShouldRecordGame())
      {
        Debug.Log("Starting Everyplay recording");
        // Cleared here so that a slow-device stop from an earlier race is not reported for this
        // one.
        VideoRecorder.recordingWasStoppedBecauseOfSlowDevice = false;
        Everyplay.SetLowMemoryDevice(true);
        Everyplay.StartRecording();
        // The thumbnail recorder builds its own camera on this car and listens for Everyplay
        // stopping; StartUpdateOfAnimatedThumbnailSprite later finds it again by type.
        new GameObject("VideoThumbnailRecorder").AddComponent<VideoThumbnailRecorder>().CarToTrack = carToTrackInThumbnailVideo;
        VideoRecorder.didRecord = true;
      }
      else
      {
        Debug.Log("Not doing Everyplay recording, because it is not supported or is turned off.");
        VideoRecorder.didRecord = false;
      }
    }

    public static void StopRecordingIfAny()
    {
      if (!Everyplay.IsRecording())
        return;
      Debug.Log("Stopping Everyplay recording");
      Everyplay.StopRecording();
    }

    public static bool DefaultSettingEnabledForCurrentDevice()
    {
      return VideoRecorder.IsSupportedOnCurrentDevice();
    }

    public static bool IsSupportedOnCurrentDevice()
    {
      // The debug setting overrides every device check.
      if (VideoRecorder.Settings.IsForceVideoRecordingSupportedForDebugging)
        return true;
      return !Everyplay.IsSingleCoreDevice() && Everyplay.IsRecordingSupported() && Everyplay.IsSupported();
    }

    public static bool ShouldRecordGame()
    {
      if (VideoRecorder.Settings.ShouldRecordReplays)
        return VideoRecorder.IsSupportedOnCurrentDevice();
      else
        return false;
    }

    public static void SetMetaData(string levelName, float raceTime, string username)
    {
      string raceTimeText;
      // Times at or below 0.01 s are labelled "(DNF)", but the millis field still gets the rounded
      // value; 63.4567 s gives 63457.
      if (raceTime > 0.01f)
        raceTimeText = RaceTime.FormatTime(raceTime);
      else
        raceTimeText = "(DNF)";
      Dictionary<string, object> metadata = new Dictionary<string, object>();
      metadata.Add("level_name", levelName);
      metadata.Add("race_time_millis", Mathf.RoundToInt(raceTime * 1000f));
      metadata.Add("race_time_string", raceTimeText);
      metadata.Add("username", username);
      Everyplay.SetMetadata(metadata);
    }

    public static void ShowSharingModal()
    {
      Everyplay.ShowSharingModal();
    }

    /// <summary>
    /// Must be run with StartCoroutine by a caller. It measures with unscaled time, so a changed
    /// time scale does not skew the computed rate.
    /// </summary>
    public static IEnumerator StopRecordingIfFramerateIsTooLow()
    {
      yield return new WaitForSeconds(VideoRecorder.GameDurationBeforeFramerateCheckStart);
      // Skips the check entirely when nothing is being recorded.
      if (!Everyplay.IsRecording())
        yield break;
      float previousUpdateTime = Time.unscaledTime;
      int previousUpdateFrames = Time.frameCount;
      yield return new WaitForSeconds(VideoRecorder.FramerateCheckDuration);
      float timeElapsed = Time.unscaledTime - previousUpdateTime;
      int framesChanged = Time.frameCount - previousUpdateFrames;
      // The int frame count is divided by a float, giving a float rate; 150 frames in 3.0 s gives
      // 50 fps, below 55, so recording stops, while 170 frames gives about 56.7 and it continues.
      float fps = framesChanged / timeElapsed;
      if (fps < VideoRecorder.LowestFramerateAllowedBeforeStoppingRecording)
      {
        // With the debug override the low rate is only logged; recording continues and the
        // slow-device flag stays false.
        if (VideoRecorder.Settings.IsForceVideoRecordingSupportedForDebugging)
        {
          Debug.LogWarningFormat("Everyplay recording would normally be stopped because frame rate is {0}, which is less than the required {1}, but ForceVideoRecordingSupportedForDebugging = true.", fps, VideoRecorder.LowestFramerateAllowedBeforeStoppingRecording);
        }
        else
        {
          Debug.LogWarningFormat("Stopping Everyplay recording because frame rate is {0}, which is less than the required {1}", fps, VideoRecorder.LowestFramerateAllowedBeforeStoppingRecording);
          VideoRecorder.StopRecordingIfAny();
          VideoRecorder.recordingWasStoppedBecauseOfSlowDevice = true;
        }
      }
      else
      {
        Debug.LogFormat("Everyplay recording is OK because the frame rate is {0}, which is >= the required {1}", fps, VideoRecorder.LowestFramerateAllowedBeforeStoppingRecording);
      }
    }

    public static bool DidStopLastRecordingBecauseFramerateWasTooLow()
    {
      return VideoRecorder.recordingWasStoppedBecauseOfSlowDevice;
    }

    public static void StartUpdateOfAnimatedThumbnailSprite(ImageWithSeparateAlpha image)
    {
      if (!VideoRecorder.DidRecord)
        throw new System.InvalidOperationException("This method should only be called when last race was recorded!");
      // Uses whichever VideoThumbnailRecorder FindObjectOfType returns, which is the one created
      // by MaybeStartRecording.
      Object.FindObjectOfType<VideoThumbnailRecorder>().StartUpdateOfAnimatedThumbnailSprite(image);
    }
  }
}
