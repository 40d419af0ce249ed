/*
 * Shows the player's level and XP progress bar from locally stored XP. It requests a server sync
 * each time it is enabled and redraws when that sync reports completion. The bar's full width is
 * read once in Awake, before any resizing, and each redraw scales it by the progress within the
 * current level.
 */
using System;
using System.IO;
using CarGame.Game;
using CarGame.Model;
using CarGame.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
  using UI;
  using Game;

  public class ExperiencePointsIndicatorViewController : MonoBehaviour
  {
    public RectTransform Progress;
    public Text LevelText;
    public Text ProgressText;

    float maxWidthOfProgressBar;

    public void Awake()
    {
      maxWidthOfProgressBar = Progress.rect.width;
      XPSynchronizer.Instance.OnDidSynchronize += XPSynchronizer_OnDidSynchronize;
    }

    public void OnDestroy() {
      XPSynchronizer.Instance.OnDidSynchronize -= XPSynchronizer_OnDidSynchronize;
    }

    public void OnEnable()
    {
      // IO errors from the sync are ignored silently, and other errors are only logged. Either
      // way, the view is still drawn from local XP.
      try {
        XPSynchronizer.Instance.SyncWithServer();
      } catch (Exception e) {
        if (!(e is IOException)) {
          Debug.LogError("Ignoring error while synchronizing XP with server: " + e);
          Debug.LogException(e);
        }
      }

      UpdateView();
    }

    void XPSynchronizer_OnDidSynchronize() {
      UpdateView();
    }

    void UpdateView()
    {
      Vector2 sizeDelta = Progress.sizeDelta;

      CarGame.Settings.Settings settings = new Settings.Settings();
      int xp = settings.ExperiencePoints;
      LevelText.text = ExperiencePoints.GetLevelForXP(xp).ToString();
      float progress = ExperiencePoints.GetProgressForCurrentLevel(xp);
      // The width never goes below zero, so a negative progress value gives an empty bar.
      sizeDelta.x = Mathf.Max(0, progress * maxWidthOfProgressBar);
      Progress.sizeDelta = sizeDelta;

      // At the maximum level the total XP is shown; below it, the text shows points within the
      // level against the level's span.
      if (ExperiencePoints.HasReachedMaxLevel(xp))
      {
        ProgressText.text = string.Format("{0} XP", xp);
      } else {
        int xpForCurrentLevel, endXpForCurrentLevel;
        ExperiencePoints.GetRelativePointsForLevel(xp, out xpForCurrentLevel, out endXpForCurrentLevel);

        ProgressText.text = string.Format("{0} / {1} XP", xpForCurrentLevel, endXpForCurrentLevel);
      }
    }
  }
}
