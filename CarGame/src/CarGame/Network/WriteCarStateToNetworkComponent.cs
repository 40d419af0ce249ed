using System;
using System.Collections;
using CarGame.Car;
using CarGame.Game;
using UnityEngine;

namespace CarGame.Network
{
    /// <summary>
    /// Sends the state of the local car to the lobby server at a steady rate from the start of
    /// the race until the game is finished, so the other players can move their copy of it.
    /// </summary>
    public class WriteCarStateToNetworkComponent : MonoBehaviour
    {
        private const float StatesPerSecond = 10f;

        private CarControl carControl;
        private Lobby lobby;
        private Coroutine sending;

        public void Start()
        {
            carControl = GetComponent<CarControl>();
            lobby = FindObjectOfType<Lobby>();
            GameWorld.Instance.OnGameStarted += GameStarted;
            GameWorld.Instance.OnGameFinished += GameFinished;
        }

        public void OnDestroy()
        {
            GameWorld.Instance.OnGameStarted -= GameStarted;
            GameWorld.Instance.OnGameFinished -= GameFinished;
        }

        private void GameStarted()
        {
            sending = StartCoroutine(SendStates());
        }

        private void GameFinished()
        {
            // A game can also finish before it started, when the lobby is disbanded.
            if (sending != null)
            {
                StopCoroutine(sending);
            }
        }

        private IEnumerator SendStates()
        {
            var interval = new WaitForSeconds(1f / StatesPerSecond);
            while (true)
            {
                // A dropped connection is the lobby's to mend; the states sent meanwhile are lost.
                lobby.SendPlayerState(carControl.GetState(), e => {
                    if (!Lobby.ExceptionIsNetworkError(e)) {
                        Debug.LogError("Failed sending player state: " + e);
                        Debug.LogException(e);
                    }
                });
                yield return interval;
            }
        }
    }
}
