using System.Collections.Generic;
using CarGame.Network;
using UnityEngine;

namespace CarGame.UI
{
    /// <summary>
    /// A bar with one marker per car, placed by how far along the level the car has come: at the
    /// left end on the level's "start" object, at the right end on the object tagged "finish".
    /// The level is loaded after the race scene, so the two are looked up once they exist.
    /// </summary>
    public class RaceProgress : MonoBehaviour
    {
        private const string StartGameObjectName = "start";
        private const string FinishTagName = "finish";

        public GameObject LocalPlayerMarkerPrefab;
        public GameObject RemotePlayerMarkerPrefab;

        private readonly List<PlayerMarker> playerMarkers = new List<PlayerMarker>();
        private Transform start;
        private Transform finish;

        /// <summary>
        /// Remote markers are placed below the earlier ones, so the local marker stays on top.
        /// </summary>
        public void AddPlayer(bool isLocal, GameObject carBody, string userId, string username)
        {
            var marker = Instantiate(isLocal ? LocalPlayerMarkerPrefab : RemotePlayerMarkerPrefab);
            marker.transform.SetParent(transform, false);
            if (!isLocal)
            {
                marker.transform.SetAsFirstSibling();
            }
            playerMarkers.Add(new PlayerMarker { CarBody = carBody, Marker = (RectTransform)marker.transform });

            var avatarImage = marker.GetComponentInChildren<ImageWithSeparateAlpha>();
            StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(userId, username,
                sprite =>
                {
                    // The marker may be gone when the download finishes.
                    if (avatarImage != null)
                    {
                        avatarImage.sprite = sprite;
                    }
                },
                errorMessage => Debug.LogWarningFormat("Could not load avatar of {0} for race progress: {1}", username, errorMessage)));
        }

        public void LateUpdate()
        {
            if (start == null || finish == null)
            {
                var startObject = GameObject.Find(StartGameObjectName);
                var finishObject = GameObject.FindGameObjectWithTag(FinishTagName);
                if (startObject == null || finishObject == null)
                {
                    return;
                }
                start = startObject.transform;
                finish = finishObject.transform;
            }

            foreach (var playerMarker in playerMarkers)
            {
                var progress = Mathf.Clamp01((playerMarker.CarBody.transform.position.x - start.position.x) / (finish.position.x - start.position.x));
                playerMarker.Marker.anchorMin = new Vector2(progress, playerMarker.Marker.anchorMin.y);
                playerMarker.Marker.anchorMax = new Vector2(progress, playerMarker.Marker.anchorMax.y);
            }
        }

        private class PlayerMarker
        {
            public GameObject CarBody;
            public RectTransform Marker;
        }
    }
}
