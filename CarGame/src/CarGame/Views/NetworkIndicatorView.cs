using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    /// <summary>
    /// The no-network sign and the ping label. A blink shows the sign for a moment; showing or
    /// hiding it ends a blink that is still running.
    /// </summary>
    public class NetworkIndicatorView : MonoBehaviour, INetworkIndicatorView
    {
        private const float BlinkDuration = 0.5f;

        public GameObject NoNetworkIndicator;
        public Text PingLatencyLabel;

        public void Awake()
        {
        }

        public void ShowNoNetworkIndicator()
        {
            StopAllCoroutines();
            NoNetworkIndicator.SetActive(true);
        }

        public void HideNoNetworkIndicator()
        {
            StopAllCoroutines();
            NoNetworkIndicator.SetActive(false);
        }

        public void BlinkNoNetworkIndicator()
        {
            StopAllCoroutines();
            StartCoroutine(Blink());
        }

        public void HidePingLatencyLabel()
        {
            PingLatencyLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// For example, 87 is shown as "87 ms".
        /// </summary>
        public void SetPingLatencyLabel(int latencyInMilliseconds)
        {
            PingLatencyLabel.gameObject.SetActive(true);
            PingLatencyLabel.text = latencyInMilliseconds + " ms";
        }

        private IEnumerator Blink()
        {
            NoNetworkIndicator.SetActive(true);
            yield return new WaitForSeconds(BlinkDuration);
            NoNetworkIndicator.SetActive(false);
        }
    }
}
