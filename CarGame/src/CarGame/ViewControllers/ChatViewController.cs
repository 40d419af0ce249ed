/*
 * Shows a lobby's chat and sends the player's messages to it. Awake supplies real dependencies
 * through SetDependencies, which can also take substitutes. Lobby must be assigned before Start,
 * which subscribes to incoming messages and renders the existing ones. On each enable the lobby is
 * told, one frame later, that the chat view is open. On disable it is told the view is closed, the
 * subscription is removed and all messages are marked read. Incoming lists are rendered
 * incrementally when the shown messages are a prefix of them; otherwise the whole list is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CarGame.Model;
using CarGame.Network;
using CarGame.Settings;
using CarGame.UI;
using CarGame.Views;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	[RequireComponent(typeof (ChatView))]
	public class ChatViewController : MonoBehaviour
	{
		public event Action OnBackTapped;
		public ChatMessageView ChatMessagePrefab;

		/// <summary>
		/// Can only be set from outside. It is read by Start, by OnEnable's coroutine and by
		/// OnDisable, so it must be assigned before any of these run.
		/// </summary>
		public ILobby Lobby { private get; set; }

		/// <summary>
		/// Copy of the messages currently rendered, used to find which incoming messages are new.
		/// </summary>
		private IList<ChatMessage> currentChatMessages = new List<ChatMessage>();
		private IChatView view;
		private ISettings settings;
		private Func<IChatMessageView> instantiatePrefabFunc;

		private Action<string> errorMessageAction;
		private Action<IEnumerator> coroutineRunner;

		public void Awake()
		{
			SetDependencies(GetComponent<ChatView>(),
				new Settings.Settings(),
				() => {
					return Instantiate(ChatMessagePrefab);
				},
				(string errorMessage) => {
					ModalDialog.ShowModalDialogWithOkButton(errorMessage);
				},
				(IEnumerator coroutine) => {
					StartCoroutine(coroutine);
				});
		}

		public void SetDependencies(IChatView view,
			ISettings settings,
			Func<IChatMessageView> instantiatePrefabFunc,
			Action<string> errorMessageAction,
			Action<IEnumerator> coroutineRunner)
		{
			this.view = view;
			this.settings = settings;
			this.instantiatePrefabFunc = instantiatePrefabFunc;
			this.errorMessageAction = errorMessageAction;
			this.coroutineRunner = coroutineRunner;
		}

		public void Start()
		{
			view.ClearMessageList();
			Lobby.OnChatMessagesReceived += ChatMessagesReceived;
			UpdateChatMessageList(Lobby.ChatMessages, false);
			view.SetInputValidator(ValidateInput);
		}

		public void OnEnable()
		{
			BitAnalytics.Instance.LogScreen("Chat");

			// Running this as a coroutine delays the lobby call by one frame, so on the first
			// enable it goes out after Start has run.
			coroutineRunner(SendPlayerDidOpenChatView());
		}

		public void OnDisable()
		{
			Lobby.SendPlayerDidOpenChatView(false, (Exception exception) => {
				// IOException failures are ignored. Every other error is logged.
				if (!(exception is System.IO.IOException)) {
					Debug.LogError("Error when sending PlayerDidOpenChatView(false): " + exception);
					Debug.LogException(exception);
				}
			});

			Lobby.OnChatMessagesReceived -= ChatMessagesReceived;
			Lobby.MarkAllChatMessagesAsRead();
		}

		public void SendTapped()
		{
			BitAnalytics.Instance.LogButtonTap("SendMessage", "Chat");

			string text = view.GetInputText();
			// Empty text is not sent, but whitespace-only text is.
			if (text.Length == 0) {
				return;
			}

			var message = new ChatMessage(settings.UserId, settings.Username, text, string.Empty);
			// The input is cleared right away. If sending fails, SendErrorHandler puts the text
			// back and shows an error.
			Lobby.SendChatMessage(message, (Exception exception) => {
				SendErrorHandler(exception, text);
			});
			view.SetInputText(string.Empty);
		}

		public void BackTapped()
		{
			// Needs a subscriber, because invoking an event that has none throws a
			// NullReferenceException.
			OnBackTapped();
		}

		private void ChatMessagesReceived(IList<ChatMessage> allChatMessages)
		{
			UpdateChatMessageList(allChatMessages, true);
		}

		private IEnumerator SendPlayerDidOpenChatView()
		{
			yield return null;

			Lobby.SendPlayerDidOpenChatView(true, (Exception exception) => {
				if (!(exception is System.IO.IOException)) {
					Debug.LogError("Error when sending PlayerDidOpenChatView(true): " + exception);
					Debug.LogException(exception);
				}
			});
		}

		private void SendErrorHandler(Exception exception, string originalText)
		{
			view.SetInputText(originalText);
			errorMessageAction("Error when sending message.\nPlease try again.");
		}

		private void UpdateChatMessageList(IList<ChatMessage> allChatMessages, bool animateScrolling)
		{
			bool currentMessagesAreAtStartOfList = CurrentMessagesAreAtStartOfList(allChatMessages);
			int startIndex = 0;

			// For example, with 3 messages rendered and 5 received whose first 3 are equal,
			// startIndex is 3, so only messages 3 and 4 get new views. Any mismatch clears the
			// view and renders all 5.
			if (currentMessagesAreAtStartOfList) {
				startIndex = currentChatMessages.Count;
			} else {
				view.ClearMessageList();
			}

			for (int i = startIndex; i < allChatMessages.Count; i++) {
				ChatMessage chatMessage = allChatMessages[i];

				IChatMessageView chatMessageView = instantiatePrefabFunc();
				chatMessageView.SetMessage(chatMessage.Message);
				chatMessageView.SetUsername(chatMessage.Username);
				chatMessageView.LoadAvatarImage(chatMessage.UserId, chatMessage.Username);

				view.AddChatMessage(chatMessageView);
			}

			// Stored as a new list, so later changes to the lobby's list do not affect the next
			// comparison.
			currentChatMessages = new List<ChatMessage>(allChatMessages);
			view.ScrollToLastChatMessage(animateScrolling);
		}

		private bool CurrentMessagesAreAtStartOfList(IList<ChatMessage> allChatMessages)
		{
			// A shorter new list cannot extend the current one. An empty current list always
			// counts as a prefix.
			if (currentChatMessages.Count > allChatMessages.Count) {
				return false;
			}

			for (int i = 0; i < currentChatMessages.Count; i++) {
				if (!currentChatMessages[i].Equals(allChatMessages[i])) {
					return false;
				}
			}

			return true;
		}

		private char ValidateInput(string text, int charIndex, char addedChar)
		{
			return UserInputSanitizer.Validate(addedChar);
		}
	}
}
