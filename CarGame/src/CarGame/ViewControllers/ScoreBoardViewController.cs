/*
 * Builds four result rows stacked down the scoreboard and fills them from race results once the
 * scoreboard has been made visible. Each row slides in the first time it is used. A disconnect
 * marks the row already showing that player; otherwise the name is remembered and the mark is
 * applied when a later SetResults shows that player.
 */
using System.Collections.Generic;
using CarGame.Game;
using CarGame.UI;
using DG.Tweening;
using UnityEngine;

namespace CarGame.ViewControllers
{
    /// <summary>
    /// Manages the Network scoreboard.
    /// </summary>
    public class ScoreBoardViewController : MonoBehaviour
    {
        public GameObject PlayerResultsPrefab;
        public PlayerResultSprite[] PlayerResults;
        private bool visible;

        private readonly HashSet<string> disconnectedPlayers = new HashSet<string>();

        public void Awake()
        {
            // Replaces any array assigned in the inspector. Row i sits at y = -188 * i, so the
            // rows are at 0, -188, -376 and -564.
            PlayerResults = new PlayerResultSprite[4];
            for (var i = 0; i < 4; ++i)
            {
                var result = Instantiate(PlayerResultsPrefab);
                result.transform.SetParent(transform, false);
                result.transform.localPosition = new Vector3(result.transform.localPosition.x, -188f * i);
                PlayerResults[i] = result.GetComponent<PlayerResultSprite>();
                result.SetActive(false);
            }
        }

        public void SetScoreBoardVisible()
        {
            visible = true;
        }

        public void SetResults(RaceResults results)
        {
            // Results that arrive before SetScoreBoardVisible are dropped, not queued.
            if (!visible)
            {
                return;
            }

            // More than four results would index past the rows.
            for (var i = 0; i < results.PlayerResults.Count; i++)
            {
                // The results are in order, so we might as well just give them top to bottom
                if (!PlayerResults[i].isActiveAndEnabled)
                {
                    Transform t = PlayerResults[i].transform;
                    // From() starts the row 800 units to the right and moves it back into place
                    // over 0.3 s.
                    t.DOLocalMoveX(t.localPosition.x + 800f, 0.3f).From().SetEase(Ease.OutSine);
                    PlayerResults[i].gameObject.SetActive(true);
                }

                PlayerResults[i].ShowResult(results.PlayerResults[i]);

                if (this.disconnectedPlayers.Contains(results.PlayerResults[i].Username))
                {
                    PlayerResults[i].MarkPlayerAsDisconnected();
                }
            }
        }

        /// <summary>
        /// Notifies the scoreboard that a certain player has dropped out.
        /// </summary>
        /// <param name="playername"></param>
        public void MarkPlayerAsDisconnected(string playername)
        {
            for (var i = 0; i < PlayerResults.Length; ++i)
            {
                if (playername.Equals(PlayerResults[i].PlayerName))
                {
                    PlayerResults[i].MarkPlayerAsDisconnected();
                    return;
                }
            }

            // Names stored here are matched against Username in SetResults.
            this.disconnectedPlayers.Add(playername);
        }
    }
}
