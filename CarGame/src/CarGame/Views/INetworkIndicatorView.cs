/*
 * Contract for a no-network indicator that shows, hides or blinks, plus a ping label set in
 * milliseconds.
 */
namespace CarGame.Views
{
    public interface INetworkIndicatorView
    {
        void ShowNoNetworkIndicator();
        void HideNoNetworkIndicator();
        void BlinkNoNetworkIndicator();
        void HidePingLatencyLabel();
        void SetPingLatencyLabel(int latencyInMilliseconds);
    }
}
