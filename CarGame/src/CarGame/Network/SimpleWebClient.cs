/*
 * Runs an HTTP GET as a Unity coroutine on this component and reports the outcome through exactly
 * one of two callbacks. The success callback gets the response body and the error callback gets
 * the error text.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CarGame.Network
{
    public class SimpleWebClient : MonoBehaviour, ISimpleWebClient
    {
        public void HttpGetRequest(string url, Action<string> successCallback, ErrorCallback errorCallback)
        {
            // The coroutine belongs to this MonoBehaviour, so destroying or deactivating its
            // GameObject stops the request before either callback fires.
            StartCoroutine(HttpGetRequestCoroutine(url, successCallback, errorCallback));
        }

        public IEnumerator HttpGetRequestCoroutine(string url, Action<string> successCallback, ErrorCallback errorCallback)
        {
            using (WWW www = new WWW(url))
            {
                // Yielding the WWW object suspends the coroutine until the download completes or
                // fails; the using block then disposes it after the callback returns.
                yield return www;
                // A non-empty error string counts as failure; otherwise the body text goes to the
                // success callback.
                if (!string.IsNullOrEmpty(www.error))
                {
                    errorCallback(www.error);
                }
                else
                {
                    successCallback(www.text);
                }
            }
        }
    }
}
