/*
 * Contract for an HTTP GET that passes back a string or an error message.
 */
namespace CarGame.Network
{
    public interface ISimpleWebClient
    {
        void HttpGetRequest(string url, System.Action<string> successCallback, ErrorCallback errorCallback);
    }
}
