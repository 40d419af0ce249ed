/*
 * Contract with one method that takes a registration id string value.
 */
namespace CarGame
{
    public interface INotificationHandler
    {
        void SetRegistrationIdSentToRestApi(string value);
    }
}
