/*
 * Ties the window to the store: store events redraw the chat list and the open chat, and user
 * actions change the store and save it. A send first adds the question, then builds a payload from
 * the chat and the sign-in. The streamed pieces go into a single answer message in the chat that
 * was asked, and _sendCts lets Stop or closing the window cancel the stream.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using JalriVex.NormiumAutoCAD.Api;
using JalriVex.NormiumAutoCAD.Dify;
using JalriVex.NormiumAutoCAD.Services;
using JalriVex.NormiumAutoCAD.UI.Models;

namespace JalriVex.NormiumAutoCAD.UI
{
    /// <summary>
    /// The chat screen: the store's chats, the current chat's messages and knowledge base, and a
    /// question box whose answer streams in from the chat client.
    /// </summary>
    public partial class ChatWindow : Window
    {
        private readonly ProjectStore _store;
        private readonly ChatPayloadBuilder _payloadBuilder;
        private readonly IChatClient _chatClient;
        private readonly AuthService _auth;
        private readonly PluginSettings _settings;
        /// <summary>
        /// Non-null only while an answer streams. SendButton_Click uses it to refuse a second send,
        /// and Stop cancels it.
        /// </summary>
        private CancellationTokenSource? _sendCts;
        /// <summary>
        /// Set while the code itself moves the selections, so the SelectionChanged handlers do not
        /// switch chats or save in reply.
        /// </summary>
        private bool _updating;

        public ChatWindow(ProjectStore store, ChatPayloadBuilder payloadBuilder, IChatClient chatClient,
            AuthService auth, PluginSettings settings)
        {
            InitializeComponent();
            _store = store;
            _payloadBuilder = payloadBuilder;
            _chatClient = chatClient;
            _auth = auth;
            _settings = settings;

            // The main chat is new in every session, so it starts from the configured base too.
            foreach (var chat in _store.Chats.Where(c => c.IsMain))
                chat.KnowledgeBase = _settings.KnowledgeBaseNormalized;

            KnowledgeBaseComboBox.ItemsSource = PluginSettings.KnownKnowledgeBases;
            _store.ChatsChanged += (s, e) => ShowChats();
            _store.CurrentChatChanged += (s, e) => ShowCurrentChat();
            // Closing the window stops an answer that is still streaming.
            Closed += (s, e) => _sendCts?.Cancel();

            ShowChats();
            ShowCurrentChat();
        }

        private void ShowChats()
        {
            _updating = true;
            // ToList hands the ListBox a new source each time, so it rebuilds its items after a
            // rename.
            ChatsListBox.ItemsSource = _store.Chats.ToList();
            ChatsListBox.SelectedItem = _store.CurrentChat;
            _updating = false;
        }

        private void ShowCurrentChat()
        {
            var chat = _store.CurrentChat;
            _updating = true;
            ChatsListBox.SelectedItem = chat;
            KnowledgeBaseComboBox.SelectedItem = chat?.KnowledgeBase;
            _updating = false;

            // The main chat cannot be deleted from here.
            DeleteChatButton.IsEnabled = chat != null && !chat.IsMain;
            MessagesItemsControl.ItemsSource = chat?.Messages;
            // Refresh is needed because Append only changes the text of a message already shown,
            // and setting ItemsSource to the same collection does not redraw.
            MessagesItemsControl.Items.Refresh();
            MessagesScrollViewer.ScrollToEnd();
        }

        private void ChatsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updating || ChatsListBox.SelectedItem is not ChatProject chat) return;
            _store.SwitchChat(chat.Id);
        }

        private void KnowledgeBaseComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updating || _store.CurrentChat == null || KnowledgeBaseComboBox.SelectedItem is not string knowledgeBase) return;
            _store.CurrentChat.KnowledgeBase = knowledgeBase;
            // A knowledge base picked here is saved at once and goes into this chat's next
            // payload.
            _store.SaveToDisk();
        }

        private void NewChatButton_Click(object sender, RoutedEventArgs e)
        {
            var chat = _store.CreateChat(null);
            chat.KnowledgeBase = _settings.KnowledgeBaseNormalized;
            ShowCurrentChat();
            _store.SaveToDisk();
        }

        private void RenameChatButton_Click(object sender, RoutedEventArgs e)
        {
            var chat = _store.CurrentChat;
            if (chat == null) return;

            var dialog = new ChatRenameDialog(chat.Name) { Owner = this };
            // ShowDialog gives null or false on cancel; only true renames.
            if (dialog.ShowDialog() != true) return;

            chat.Name = dialog.ChatName;
            ShowChats();
            _store.SaveToDisk();
        }

        private void DeleteChatButton_Click(object sender, RoutedEventArgs e)
        {
            var chat = _store.CurrentChat;
            if (chat == null) return;

            if (MessageBox.Show($"Удалить чат «{chat.Name}»?", "Нормиум", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Saved only when the store reports that it deleted the chat.
            if (_store.DeleteChat(chat.Id))
                _store.SaveToDisk();
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var query = InputTextBox.Text.Trim();
            var chat = _store.CurrentChat;
            // Blank input, having no chat, or an answer still streaming makes the click do
            // nothing.
            if (string.IsNullOrWhiteSpace(query) || chat == null || _sendCts != null) return;

            InputTextBox.Clear();
            _store.AddMessageToCurrentChat(new ChatMessage { IsUser = true, Text = query });

            // The email goes into the payload only when the user is signed in and the email is
            // known; otherwise the named arguments leave it out.
            var payload = _auth.IsAuthenticated && !string.IsNullOrEmpty(_auth.UserEmail)
                ? _payloadBuilder.Build(query, chat.DifyConversationId, _auth.UserEmail, chat.Id.ToString(), chat.Name)
                : _payloadBuilder.Build(query, chat.DifyConversationId, projectId: chat.Id.ToString(), projectName: chat.Name);
            payload.KnowledgeBase = chat.KnowledgeBase;

            _sendCts = new CancellationTokenSource();
            SendButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            // Stays null until the first piece, so a stream with no answer adds no empty message.
            ChatMessage? answer = null;

            // The answer goes to the chat that was asked, even if the user switches chats meanwhile.
            void Append(string text)
            {
                if (answer == null)
                {
                    answer = new ChatMessage { IsUser = false, Text = text };
                    chat.Messages.Add(answer);
                }
                else
                {
                    answer.Text += text;
                }
                // Called on every piece, so the growing text is redrawn.
                _store.NotifyCurrentChatChanged();
            }

            try
            {
                await foreach (var item in _chatClient.SendStreamingAsync(payload, _sendCts.Token))
                {
                    // Any item that names a conversation updates the chat, so the next question
                    // continues that conversation.
                    if (!string.IsNullOrEmpty(item.ConversationId))
                        chat.DifyConversationId = item.ConversationId;

                    if (item.IsError)
                        Append(item.Message ?? $"Ошибка {item.Status}");
                    else if (item.IsMessage && !string.IsNullOrEmpty(item.Answer))
                        Append(item.Answer);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached through Stop or closing the window; the part of the answer already
                // received stays in the chat.
                PluginLogger.Log("ChatWindow: ответ остановлен пользователем.");
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("ChatWindow.SendButton_Click", ex);
                // Any other failure is logged and shown in the chat as answer text.
                Append($"Ошибка: {ex.Message}");
            }
            finally
            {
                // Runs on every outcome: it frees the next send, resets the buttons, and saves the
                // chat with whatever answer arrived.
                _sendCts.Dispose();
                _sendCts = null;
                SendButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                _store.SaveToDisk();
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            _sendCts?.Cancel();
        }
    }
}
