/*
 * Keeps the player's experience points in settings and reconciles them with the server. Earned XP
 * is added both to the local total and to an unsent amount tagged with a unique token.
 * SyncWithServer moves that amount into a persisted queue of transactions, sends only the oldest
 * one, removes it from the queue once the server confirms, and then sets the local total to the
 * server balance plus all XP not yet sent. isSynchronizing blocks overlapping syncs and is cleared
 * in every success and error callback. The single instance is created on demand and survives scene
 * loads.
 */
using System;
using System.Collections.Generic;
using CarGame.Network;
using CarGame.Settings;
using UnityEngine;

namespace CarGame.Game
{
  public class XPSynchronizer : MonoBehaviour
  {
    private static XPSynchronizer instance;
    private ISettings settings;
    private IRestApi restApi;
    /// <summary>
    /// Produces the token for each batch of earnings; by default it returns a new GUID string.
    /// </summary>
    private Func<string> createTokenFunc;
    private bool isSynchronizing;

    public static XPSynchronizer Instance
    {
      get
      {
        if (XPSynchronizer.instance == null)
        {
          GameObject gameObject = new GameObject("XP Synchronizer");
          XPSynchronizer.instance = gameObject.AddComponent<XPSynchronizer>();
          UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }
        return XPSynchronizer.instance;
      }
    }

    public event Action OnDidSynchronize;

    public void SetDependenciesForTesting(IRestApi restApi, ISettings settings, Func<string> createTokenFunc)
    {
      this.restApi = restApi;
      this.settings = settings;
      this.createTokenFunc = createTokenFunc;
    }

    /// <summary>
    /// Fills only the dependencies that are still null, so values set through
    /// SetDependenciesForTesting before Awake are kept, and values set afterwards replace these
    /// defaults.
    /// </summary>
    public void Awake()
    {
      if (this.settings == null)
        this.settings = new Settings.Settings();
      if (this.restApi == null)
        this.restApi = RestApi.Instance;
      if (this.createTokenFunc != null)
        return;
      this.createTokenFunc = this.CreateToken;
    }

    public void SaveEarnedXP(int xp)
    {
      int currentExperiencePoints = this.settings.ExperiencePoints;
      // At max level the earnings are dropped completely: they are neither added to the total nor
      // queued for the server.
      if (CarGame.Model.ExperiencePoints.HasReachedMaxLevel(currentExperiencePoints))
        return;
      this.settings.ExperiencePoints = currentExperiencePoints + xp;
      this.settings.EarnedExperiencePoints = this.settings.EarnedExperiencePoints + xp;
      // A token is created only for the first earnings after the last transaction was made, so all
      // XP earned between syncs shares one token.
      if (!string.IsNullOrEmpty(this.settings.EarningsToken))
        return;
      this.settings.EarningsToken = this.createTokenFunc();
    }

    public void SyncWithServer()
    {
      // While a request is pending, a second call does nothing, not even turning new earnings into
      // a transaction.
      if (this.isSynchronizing)
        return;
      this.isSynchronizing = true;
      this.CreateTransactionFromCurrentEarnings();
      this.TransferOldestTransaction();
    }

    private void CreateTransactionFromCurrentEarnings()
    {
      string earningsToken = this.settings.EarningsToken;
      int earnedExperiencePoints = this.settings.EarnedExperiencePoints;
      // With nothing earned, the token is left in place; otherwise the token and amount move into
      // the queue and both are cleared, so the next earnings get a fresh token.
      if (earnedExperiencePoints == 0)
        return;
      this.settings.EarningsToken = string.Empty;
      this.settings.EarnedExperiencePoints = 0;
      List<ExperiencePointsTransaction> experiencePointsTransactions = this.settings.GetExperiencePointsTransactions();
      experiencePointsTransactions.Add(new ExperiencePointsTransaction()
      {
        Amount = earnedExperiencePoints,
        Token = earningsToken
      });
      this.settings.SetExperiencePointsTransactions(experiencePointsTransactions);
    }

    private void TransferOldestTransaction()
    {
      List<ExperiencePointsTransaction> experiencePointsTransactions = this.settings.GetExperiencePointsTransactions();
      if (experiencePointsTransactions.Count == 0)
      {
        this.UpdateExperiencePointsBalanceFromServer();
      }
      else
      {
        // Only the oldest queued transaction is sent per sync, and the others wait for later
        // calls; on error the transaction stays queued, so its same token is sent again on the
        // next attempt.
        ExperiencePointsTransaction transaction = experiencePointsTransactions[0];
        Debug.LogFormat("Transferring {0} xp with token {1} to server.", transaction.Amount, transaction.Token);
        this.restApi.TransferExperiencePointsTransaction(transaction.Amount, transaction.Token, () =>
        {
          // If the token was already removed, the balance refresh is skipped and the sync ends.
          if (!this.RemoveTransactionFromSettings(transaction.Token))
          {
            this.isSynchronizing = false;
            return;
          }
          this.UpdateExperiencePointsBalanceFromServer();
        }, err => this.isSynchronizing = false);
      }
    }

    private bool RemoveTransactionFromSettings(string token)
    {
      List<ExperiencePointsTransaction> experiencePointsTransactions = this.settings.GetExperiencePointsTransactions();
      // Matches by token and removes only the first match; a false result tells the caller that
      // nothing was removed.
      int index = experiencePointsTransactions.FindIndex(t => t.Token == token);
      if (index == -1)
        return false;
      experiencePointsTransactions.RemoveAt(index);
      this.settings.SetExperiencePointsTransactions(experiencePointsTransactions);
      return true;
    }

    private void UpdateExperiencePointsBalanceFromServer()
    {
      this.restApi.GetExperiencePoints(xp =>
      {
        // The server balance, plus the earnings not sent yet, overwrites the local XP value.
        int unsentExperiencePoints = this.settings.EarnedExperiencePoints;
        // For example, a server balance of 1200 with 30 unsent earnings and 50 queued gives a
        // local total of 1280.
        foreach (ExperiencePointsTransaction transaction in this.settings.GetExperiencePointsTransactions())
          unsentExperiencePoints += transaction.Amount;
        this.settings.ExperiencePoints = xp + unsentExperiencePoints;
        this.isSynchronizing = false;
        // Listeners are raised only after a successful balance fetch; failed transfers or fetches
        // raise nothing.
        if (this.OnDidSynchronize == null)
          return;
        this.OnDidSynchronize();
      }, err => this.isSynchronizing = false);
    }

    private string CreateToken()
    {
      return Guid.NewGuid().ToString();
    }
  }
}
