using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CarGame.Network;
using CarGame.Views;

namespace CarGame.ViewControllers
{
	/// <summary>
	/// This class sends a ping to the server every second. If no network connection is available, the view
	/// component that is attached to the same GameObject as this attribute will be informed about this and
	/// can show a network indicator for example.
	/// 
	/// Note that the view is expected to get all visual elements from the inspector. That is, this controller
	/// will never change the structure of the view.
	/// </summary>
	public class NetworkIndicatorViewController : MonoBehaviour {
		private INetworkIndicatorView view;
		private ILobby lobby;
		private Func<IEnumerator, Coroutine> coroutineRunner;
		private Action<Coroutine> coroutineStopper;
		private Action<UnityEngine.Object> objectDestroyer;
		private Coroutine pinger;
		/// <summary>
		/// Set only by StopPingAndCleanUp; once true, reconnect callbacks and delayed retries do
		/// nothing, so a destroyed controller never restarts pinging.
		/// </summary>
		private bool hasBeenStopped;
		/// <summary>
		/// Null until Start runs with a lobby; callers of GetPingLatencies must handle null.
		/// </summary>
		private IList<double> pingLatencies; // List is kept in order, oldest latencies added first.
		private readonly WaitForSeconds waitForOneSecond = new WaitForSeconds(1);
		/// <summary>
		/// Seconds of server silence before the indicator blinks; with the one-second ping interval
		/// this means about three seconds without any message.
		/// </summary>
		private const double NetworkDelayConsideredBad = 2; // 1 sec pinger + this would give 3 seconds without any message from the server.
		/// <summary>
		/// Seconds of silence before a reconnect starts; also passed to the lobby as its read
		/// timeout in milliseconds (10 becomes 10000).
		/// </summary>
		private const double NetworkDelayConsideredDisconnected = 10;

		public void Awake () {
			lobby = FindObjectOfType<Lobby>();
			SetDependencies(
				GetComponent<INetworkIndicatorView>(),
				lobby,
				StartCoroutine,
				StopCoroutine,
				UnityEngine.Object.Destroy
			);
		}
		
		/// <summary>
		/// Tests can pass fakes here; Awake passes the real Unity coroutine and destroy functions.
		/// </summary>
		public void SetDependencies (INetworkIndicatorView view, ILobby lobby, Func<IEnumerator, Coroutine> coroutineRunner, Action<Coroutine> coroutineStopper, Action<UnityEngine.Object> objectDestroyer) {
			// Handles dependency injection: all references to external classes are set here from the same method.
			this.view = view;
			this.lobby = lobby;
			this.coroutineRunner = coroutineRunner;
			this.coroutineStopper = coroutineStopper;
			this.objectDestroyer = objectDestroyer;
		}

		public void Start() {
			view.HideNoNetworkIndicator();
			view.HidePingLatencyLabel();

			// Without a lobby no events are subscribed and no ping runs, so the view only stays
			// hidden.
			if (lobby != null) {
				lobby.OnPingReceived += Lobby_OnPingReceived;
				lobby.OnLobbyDisbandedReceived += Lobby_OnLobbyDisbandedReceived;
				lobby.OnReadError += Lobby_OnReadError;
				lobby.OnGameFinishedReceived += Lobby_OnGameFinishedReceived;
				lobby.SetTimeout((int)(NetworkDelayConsideredDisconnected * 1000));
				Debug.Log("Starting ping every second.");
				pingLatencies = new List<double>();
				pinger = coroutineRunner(PingLobbyEachSecond());
			}
		}

		public void OnDestroy() {
			if (lobby != null) {
				lobby.OnPingReceived -= Lobby_OnPingReceived;
				lobby.OnLobbyDisbandedReceived -= Lobby_OnLobbyDisbandedReceived;
				lobby.OnReadError -= Lobby_OnReadError;
				lobby.OnGameFinishedReceived -= Lobby_OnGameFinishedReceived;
				// Undoes the SetTimeout from Start so a later user of the lobby gets the default
				// timeout.
				lobby.RestoreDefaultTimeout();
			}
		}

		public IList<double> GetPingLatencies() {
			return pingLatencies;
		}

		/// <summary>
		/// Sends a ping after each one-second wait, then checks silence: over 10 s reconnects, over
		/// 2 s only blinks the indicator.
		/// </summary>
		private IEnumerator PingLobbyEachSecond() {
			while (true) {
				yield return waitForOneSecond;
				lobby.SendPing(HandleError);
				
				var secondsSinceLastReceivedMessage = lobby.SecondsSinceLastReceivedMessage();
				if (secondsSinceLastReceivedMessage > NetworkDelayConsideredDisconnected) {
					Debug.LogFormat("Network timeout; it has been {0:F3} s since we received a message from the server.", secondsSinceLastReceivedMessage);
					// HandleError stops this coroutine, so the loop ends here until a reconnect
					// starts a new one.
					HandleError(new Exception("Network timeout (discovered by pinger)"));
				} else if (secondsSinceLastReceivedMessage > NetworkDelayConsideredBad){
					view.BlinkNoNetworkIndicator();
					Debug.LogFormat("Bad network, it has been {0:F3} s since we received a message from the server.", secondsSinceLastReceivedMessage);
				}
			}
		}
		
		/// <summary>
		/// Also used as the SendPing error callback, so ping failures and read errors take the same
		/// reconnect path.
		/// </summary>
		private void HandleError(Exception exception) {
			Debug.LogWarningFormat("Network error detected by NetworkIndicatorViewController. Starting reconnect. Error was: {0}", exception);
			view.ShowNoNetworkIndicator();
			// The ping must stop before reconnecting, or the pinger would keep timing out and
			// start overlapping reconnects.
			StopPing();
			BitAnalytics.Instance.LogReconnect();
			lobby.Reconnect(
				() => {
					// The null check keeps a second pinger from starting if the success callback
					// runs after another path already restarted it.
					if (pinger == null && !hasBeenStopped) {
						Debug.Log("Reconnected to server. Restarting ping every second.");
						pinger = coroutineRunner(PingLobbyEachSecond());
					}
				},
				e => {
					if (!hasBeenStopped) {
						// A failed reconnect retries only through the one-second delay, so retries
						// happen at most once per second.
						coroutineRunner(HandleErrorDelayed(e));
					}
				}
			);
		}
		
		private IEnumerator HandleErrorDelayed(Exception exception) {
			// If an exception occurs when reconnecting, we need to introduce a delay before reconnecting. Otherwise the
			// function will be called directly because we are relying on Unity's coroutines here, meaning we don't get a
			// stack overflow but still reconnect infinitely fast.
			yield return waitForOneSecond;
			if (!hasBeenStopped) {
				HandleError(exception);
			}
		}

		private void Lobby_OnPingReceived (double latencyInSeconds, DateTime serverTimeAtResponse, DateTime localTimeAtRequest) {
			view.HideNoNetworkIndicator();
			view.SetPingLatencyLabel((int) (latencyInSeconds * 1000));
			// Grows by one entry per reply and is never trimmed.
			pingLatencies.Add(latencyInSeconds);
		}
		
		private void Lobby_OnLobbyDisbandedReceived () {
			// OnLobbyDisbandedReceived means the lobby is disbanded by someone else; in this game we only have a single lobby. This happens as part
			// of cleaning up, so we can stop pinging and everything related.
			// If we don't do this, we may try to ping a lobby that no longer exists, which would lead to this class trying to reconnect to the lobby.
			StopPingAndCleanUp();
		}

		private void Lobby_OnReadError(Exception exception) {
			Debug.Log("lobby triggered OnReadError. Going to redirect to NetworkIndicatorViewController.ErrorHandler().");
			HandleError(exception);
		}

		private void Lobby_OnGameFinishedReceived(Dictionary<string, float> playerTimes, bool localPlayerImprovedRaceTime) {
			// The Lobby_OnLobbyDisbandedReceived-event will also be triggered eventually, but in the case where we receive the
			// raceFinished message, this Lobby is logically disbanded for this game session. When in the farm map, we'll join a new
			// lobby, which we'll use to ping. In that case, OnDestroy has already been called on this GameObject.
			StopPingAndCleanUp();
		}
		
		private void StopPingAndCleanUp() {
			// Disband and game-finished can both arrive; the flag makes cleanup and the object
			// destroy run once.
			if(hasBeenStopped) {
				return;
			}
			hasBeenStopped = true;
			lobby.RestoreDefaultTimeout();
			StopPing();
			view.HideNoNetworkIndicator();
			view.HidePingLatencyLabel();
			// Destroying the GameObject triggers OnDestroy, which unsubscribes the lobby events.
			objectDestroyer(gameObject);
		}
		
		private void StopPing() {
			// Null after a stop, so calling this twice, as HandleError then cleanup can, is
			// harmless.
			if (pinger != null) {
				Debug.Log("Stopping ping every second.");
				coroutineStopper(pinger);
				pinger = null;
			}
		}
	}
}
