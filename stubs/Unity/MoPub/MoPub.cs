// Stand-in for the MoPub ads SDK (MoPub and MoPubManager): there is never an ad to show. Requesting an
// interstitial raises the interstitial-failed event; showing one does nothing.
using System;
using UnityEngine;

/// <summary>The calls into the ads SDK.</summary>
public static class MoPub
{
    /// <summary>No ad can be loaded, so this raises MoPubManager.onInterstitialFailedEvent at once.</summary>
    public static void requestInterstitialAd(string adUnitId, string keywords = "")
    {
        Debug.Log("MoPub stand-in: no interstitial ad is available for ad unit '" + adUnitId + "'.");
        MoPubManager.RaiseInterstitialFailed();
    }

    /// <summary>There is no loaded ad, so nothing is shown and no event is raised.</summary>
    public static void showInterstitialAd(string adUnitId)
    {
    }
}

/// <summary>The events of the ads SDK.</summary>
public static class MoPubManager
{
    /// <summary>Never raised: no ad is ever loaded.</summary>
    public static event Action onInterstitialLoadedEvent;

    /// <summary>Raised by every MoPub.requestInterstitialAd.</summary>
    public static event Action onInterstitialFailedEvent;

    /// <summary>Never raised: no ad is ever shown.</summary>
    public static event Action onInterstitialDismissedEvent;

    internal static void RaiseInterstitialFailed()
    {
        var handler = onInterstitialFailedEvent;
        if (handler != null)
        {
            handler();
        }
    }
}
