/*
 * Captures a small animated preview of a race by rendering a car-following orthographic camera
 * into a ring of five temporary render textures and copying each frame into a grid inside larger
 * atlas textures. Start computes the grid and allocates the atlases, then starts
 * RecordThumbnailCoroutine, which waits 20 seconds, captures up to 240 frames and ends early when
 * Everyplay raises RecordingStopped. At the end it stores the frame count and the average real
 * time per frame. PlayThumbnailVideoOnSprite later copies frames back out of the atlases at that
 * pace and loops them on a sprite. CalculateIndexAndOffset is the shared mapping from frame number
 * to atlas and pixel offset used by both capture and playback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using CarGame.UI;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CarGame.Game
{
  public class VideoThumbnailRecorder : MonoBehaviour
  {
    private int maxNumberOfFrames = Mathf.CeilToInt(240f);
    public GameObject CarToTrack;
    private bool shouldContinueRecording = true;
    private const float InitialDelay = 20f;
    private const float MaxDuration = 8f;
    private const int FrameWidth = 684;
    private const int FrameHeight = 148;
    private const float ScaleFactor = 0.25f;
    private const TextureFormat TextureFormatForAnimation = TextureFormat.RGB24;
    private const int TextureSize = 1024;
    private int actualFrameWidth;
    private int actualFrameHeight;
    private Texture2D[] animationFrames;
    private int framesInHeight;
    private int framesPerTexture;
    private int actualNumberOfFrames;
    private float secondsPerFrameForThumbnailVideo;
    private RenderTexture[] renderTextures;

    public void Start()
    {
      // Unsubscribed in OnDestroy.
      Everyplay.RecordingStopped += this.OnRecordingStopped;
      // With these constants a frame is 171 by 37 pixels: 684 and 148 scaled by 0.25, then
      // floored.
      this.actualFrameWidth = Mathf.FloorToInt(FrameWidth * ScaleFactor);
      this.actualFrameHeight = Mathf.FloorToInt(FrameHeight * ScaleFactor);
      // Integer division: 1024/37 gives 27 rows and 1024/171 gives 5 columns, so 135 frames fit in
      // one atlas.
      this.framesInHeight = Mathf.FloorToInt(TextureSize / this.actualFrameHeight);
      int framesInWidth = Mathf.FloorToInt(TextureSize / this.actualFrameWidth);
      this.framesPerTexture = this.framesInHeight * framesInWidth;
      // 240/135+1 gives 2 atlases, each 855 by 999 pixels rather than the full 1024 square.
      int numberOfTextures = this.maxNumberOfFrames / this.framesPerTexture + 1;
      Debug.LogFormat("Starting video thumbnail recording. Actual frame is {0}*{1}. Stored in {2} textures of size {3}*{4}", this.actualFrameWidth, this.actualFrameHeight, numberOfTextures, framesInWidth * this.actualFrameWidth, this.framesInHeight * this.actualFrameHeight);
      this.animationFrames = new Texture2D[numberOfTextures];
      for (int index = 0; index < numberOfTextures; ++index)
        this.animationFrames[index] = new Texture2D(framesInWidth * this.actualFrameWidth, this.framesInHeight * this.actualFrameHeight, TextureFormatForAnimation, false);
      this.StartCoroutine(this.RecordThumbnailCoroutine());
    }

    public void OnDestroy()
    {
      Everyplay.RecordingStopped -= this.OnRecordingStopped;
      this.StopAllCoroutines();
      // A capture loop stopped here has not released its render textures.
      if (this.renderTextures != null)
      {
        for (int index = 0; index < this.renderTextures.Length; ++index)
          RenderTexture.ReleaseTemporary(this.renderTextures[index]);
      }
    }

    public void StartUpdateOfAnimatedThumbnailSprite(ImageWithSeparateAlpha image)
    {
      this.StartCoroutine(this.PlayThumbnailVideoOnSprite(image));
    }

    /// <summary>
    /// The capture loop checks this flag before each iteration, so it ends after the current one.
    /// </summary>
    private void OnRecordingStopped()
    {
      Debug.Log("Stopping thumbnail recording because recording stopped");
      this.shouldContinueRecording = false;
    }

    private IEnumerator RecordThumbnailCoroutine()
    {
      // WaitForSeconds uses scaled game time, so capture begins 20 scaled seconds after Start.
      yield return new WaitForSeconds(InitialDelay);
      UnityEngine.Camera replayCamera;
      GameObject cameraRoot = this.CreateCameraForThumbnailRecording(out replayCamera);
      // Without a car to follow, no frames are captured and actualNumberOfFrames stays 0, so
      // playback shows nothing.
      if (cameraRoot == null)
        yield break;
      this.renderTextures = this.InitializeRenderTextures(5);
      Rect frameRect = new Rect(0.0f, 0.0f, this.actualFrameWidth, this.actualFrameHeight);
      int previousTextureIndex = 0;
      float startTime = Time.realtimeSinceStartup;
      int frameIndex;
      // frameIndex starts at -4 so that the first four iterations only fill the render-texture
      // ring before any pixels are read.
      for (frameIndex = -4; this.shouldContinueRecording && frameIndex < this.maxNumberOfFrames; ++frameIndex)
      {
        yield return null;
        // If the car or camera is destroyed mid-race, the iteration still advances frameIndex but
        // renders and reads nothing, leaving that atlas slot unwritten.
        if (replayCamera == null || cameraRoot == null)
          continue;
        // Rendering writes slot (frameIndex+4)%5, and the read below uses slot frameIndex%5, which
        // was written four iterations earlier: at frame 0 the camera renders into slot 4 while
        // slot 0, filled at frame -4, is read; at frame 1 slot 0 is rendered into again after
        // having been read.
        int renderTextureIndex = (frameIndex + 4) % 5;
        replayCamera.targetTexture = renderTextures[renderTextureIndex];
        // Resetting the root's rotation every frame keeps the camera world-aligned, even though it
        // is parented to the turning car, so only its position follows.
        cameraRoot.transform.rotation = Quaternion.identity;
        replayCamera.Render();
        yield return null;
        if (frameIndex < 0)
          continue;
        int textureIndex;
        int textureXOffset;
        int textureYOffset;
        this.CalculateIndexAndOffset(frameIndex, out textureIndex, out textureXOffset, out textureYOffset);
        // Each atlas is uploaded with Apply once, when capture moves on to the next atlas; the
        // last one is applied after the loop.
        if (textureIndex != previousTextureIndex)
          this.animationFrames[previousTextureIndex].Apply(false, false);
        previousTextureIndex = textureIndex;
        // ReadPixels reads from RenderTexture.active, so the ring slot is made active briefly, and
        // the finally block restores the previous target even if the read throws.
        RenderTexture previousActive = RenderTexture.active;
        try
        {
          int readIndex = frameIndex % 5;
          RenderTexture.active = renderTextures[readIndex];
          this.animationFrames[textureIndex].ReadPixels(frameRect, textureXOffset, textureYOffset);
        }
        finally
        {
          RenderTexture.active = previousActive;
        }
      }
      // The loop variable counts the iterations from 0 onward; it is 240 when capture reached the
      // limit.
      this.actualNumberOfFrames = frameIndex;
      this.animationFrames[previousTextureIndex].Apply(false, false);
      for (int index = 0; index < renderTextures.Length; ++index)
        RenderTexture.ReleaseTemporary(renderTextures[index]);
      this.renderTextures = null;
      float duration = Time.realtimeSinceStartup - startTime;
      // Average real seconds per captured frame; 8 s over 240 frames gives about 0.033 s, which
      // playback uses as its frame interval.
      this.secondsPerFrameForThumbnailVideo = duration / this.actualNumberOfFrames;
      Debug.Log("Thumbnail recording was stopped");
    }

    private GameObject CreateCameraForThumbnailRecording(out UnityEngine.Camera replayCamera)
    {
      GameObject cameraRoot = new GameObject("replayCamera");
      if (cameraRoot == null || this.CarToTrack == null)
      {
        replayCamera = null;
        return null;
      }
      // Parented with worldPositionStays false, so the root sits at the car's origin; the arm then
      // offsets the camera 5 units along x and 100 units back along z in the root's space.
      cameraRoot.transform.SetParent(this.CarToTrack.transform, false);
      GameObject cameraArm = new GameObject("replayCameraArm");
      cameraArm.transform.SetParent(cameraRoot.transform, false);
      cameraArm.transform.localPosition = new Vector3(5f, 0.0f, -100f);
      replayCamera = cameraArm.AddComponent<UnityEngine.Camera>();
      replayCamera.orthographic = true;
      // Orthographic size 3 shows 6 world units vertically.
      replayCamera.orthographicSize = 3f;
      // Disabled so that the camera renders only when RecordThumbnailCoroutine calls Render.
      replayCamera.enabled = false;
      return cameraRoot;
    }

    private RenderTexture[] InitializeRenderTextures(int numberOfRenderTextures)
    {
      RenderTexture[] renderTextureArray = new RenderTexture[numberOfRenderTextures];
      for (int index = 0; index < renderTextureArray.Length; ++index)
      {
        // Frame-sized with a 24-bit depth buffer; these come from Unity's temporary pool and are
        // returned with ReleaseTemporary at the end of capture or in OnDestroy.
        RenderTexture temporary = RenderTexture.GetTemporary(this.actualFrameWidth, this.actualFrameHeight, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        temporary.useMipMap = false;
        temporary.filterMode = FilterMode.Point;
        renderTextureArray[index] = temporary;
      }
      return renderTextureArray;
    }

    /// <summary>
    /// Frames fill an atlas column by column, with the y offset growing by row: with 27 rows and
    /// 135 frames per atlas, frame 30 maps to atlas 0 at offset (171, 111), and frame 140 maps to
    /// atlas 1 at offset (0, 185).
    /// </summary>
    private void CalculateIndexAndOffset(int currentFrameIndex, out int textureIndex, out int textureXOffset, out int textureYOffset)
    {
      textureIndex = currentFrameIndex / this.framesPerTexture;
      int frameInTexture = currentFrameIndex % this.framesPerTexture;
      int column = frameInTexture / this.framesInHeight;
      int row = frameInTexture % this.framesInHeight;
      textureXOffset = column * this.actualFrameWidth;
      textureYOffset = row * this.actualFrameHeight;
    }

    private IEnumerator PlayThumbnailVideoOnSprite(ImageWithSeparateAlpha image)
    {
      // A value below 1E-05, which includes the unset default of zero, means there is no playable
      // capture, so nothing is shown.
      if (this.secondsPerFrameForThumbnailVideo < 1E-05f)
        yield break;
      int currentFrameIndex = 0;
      // The sprite is backed by a single frame-sized texture that is rewritten in place for each
      // step.
      Texture2D tmpTexture = new Texture2D(this.actualFrameWidth, this.actualFrameHeight, TextureFormatForAnimation, false);
      Sprite sprite = Sprite.Create(tmpTexture, new Rect(0.0f, 0.0f, this.actualFrameWidth, this.actualFrameHeight), Vector2.zero);
      image.sprite = sprite;
      // Each wait is the captured frame interval shortened by about 0.0083 s, and the same wait
      // object is reused for every frame.
      WaitForSeconds waitForNextFrame = new WaitForSeconds(this.secondsPerFrameForThumbnailVideo - 0.008333334f);
      // Loops the clip until the coroutine is stopped, for example by StopAllCoroutines in
      // OnDestroy.
      while (true)
      {
        int textureIndex;
        int textureXOffset;
        int textureYOffset;
        this.CalculateIndexAndOffset(currentFrameIndex, out textureIndex, out textureXOffset, out textureYOffset);
        // Copies one frame's pixels out of its atlas; SetPixels and Apply then push them to the
        // texture the sprite shows.
        Color[] pixelsForCurrentFrame = this.animationFrames[textureIndex].GetPixels(textureXOffset, textureYOffset, this.actualFrameWidth, this.actualFrameHeight);
        tmpTexture.SetPixels(pixelsForCurrentFrame);
        tmpTexture.Apply(false, false);
        yield return waitForNextFrame;
        ++currentFrameIndex;
        if (currentFrameIndex >= this.actualNumberOfFrames)
          currentFrameIndex = 0;
      }
    }
  }
}
