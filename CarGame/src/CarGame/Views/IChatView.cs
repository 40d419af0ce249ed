/*
 * Contract for a chat panel that clears and appends IChatMessageView entries, scrolls to the last
 * one, and reads, writes and validates input text.
 */
using UnityEngine.UI;

namespace CarGame.Views
{
    public interface IChatView
    {
        void ClearMessageList();
        void AddChatMessage(IChatMessageView chatMessage);
        void ScrollToLastChatMessage(bool animated);
        void SetInputValidator(InputField.OnValidateInput inputValidator);
        string GetInputText();
        void SetInputText(string text);
    }
}
