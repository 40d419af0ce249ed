/*
 * Draws the fuel level as a bar width and opens the out-of-fuel overlay when the bar is tapped.
 * The bar's full width is captured in Awake. The view redraws whenever it is enabled and whenever
 * the tank reports a level change; this subscription is removed in OnDestroy.
 */
using CarGame.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
  public class FuelTankIndicatorViewController : MonoBehaviour
  {
    public RectTransform FuelProgressBar;
    public GameObject MainMenu;
    public GameObject OutOfFuelOverlayPrefab;

    float widthOfProgressBarWhenTankIsFull;
    ISettings settings;

    public void Awake()
    {
      widthOfProgressBarWhenTankIsFull = FuelProgressBar.rect.width;
      settings = new Settings.Settings();
      FuelTank.Instance.OnDidChangeLevel += FuelTank_OnDidChangeLevel;
    }

    public void OnDestroy() {
      FuelTank.Instance.OnDidChangeLevel -= FuelTank_OnDidChangeLevel;
    }

    public void OnEnable()
    {
      UpdateView();
    }

    public void OnFuelProgressBarTapped()
    {
      // The overlay opens only when neither unlimited fuel nor all content has been bought.
      if (!settings.HasPurchasedUnlimitedFuel && !this.settings.HasPurchasedAllContent) {
        OutOfFuelViewController.ShowFuelOverlay(MainMenu, OutOfFuelOverlayPrefab, null, true, false);
      }
    }

    void FuelTank_OnDidChangeLevel() {
      Debug.LogFormat("Fuel tank level was changed; updating tank indicator.");
      UpdateView();
    }

    void UpdateView()
    {
      Vector2 sizeDelta = FuelProgressBar.sizeDelta;
      float level = FuelTank.Instance.Level;
      Debug.LogFormat("Updating fuel tank view: level is " + level);
      // Width is level times the full width, so a level of 1 fills the bar. It has a 5-unit
      // minimum, so an empty tank still shows a sliver.
      sizeDelta.x = Mathf.Max(5, level * widthOfProgressBarWhenTankIsFull);
      FuelProgressBar.sizeDelta = sizeDelta;
    }
  }
}
