/*
 * Opens the chat window as a single instance and defines a WPF command that wraps a delegate. The
 * launcher reuses a live window, or builds a new one from settings, auth, a project store, a
 * payload builder and a chat client. Any failure is logged and shown to the user instead of
 * propagating.
 */
using System;
using System.Net.Http;
using System.Windows;
using JalriVex.NormiumAutoCAD.Api;
using JalriVex.NormiumAutoCAD.Dify;
using JalriVex.NormiumAutoCAD.Services;
using JalriVex.NormiumAutoCAD.UI;

namespace JalriVex.NormiumAutoCAD.Entry
{
    public static class ChatLauncher
    {
        /// <summary>
        /// Cleared by the window's Closed handler, so the next call builds a fresh window.
        /// </summary>
        private static ChatWindow? _chatWindow;

        public static void OpenChat()
        {
            try
            {
                // A host with no WPF Application gets one here, and OnExplicitShutdown stops the
                // closing of the chat window from ending it.
                if (Application.Current == null)
                    new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                if (_chatWindow != null)
                {
                    // If activating a stale window throws, the reference is dropped and a new
                    // window is created below.
                    try { _chatWindow.Activate(); return; }
                    catch { _chatWindow = null; }
                }

                // Shared instances from the extension app take precedence, and local ones are made
                // only when those are null.
                var settings = NormiumExtensionApp.Settings ?? PluginSettings.Load();
                var auth = NormiumExtensionApp.AuthService ?? new AuthService(settings, new HttpClient());
                var store = new ProjectStore();
                var payloadBuilder = new ChatPayloadBuilder();
                var chatClient = ChatClientFactory.Create(settings, auth);

                _chatWindow = new ChatWindow(store, payloadBuilder, chatClient, auth, settings);
                _chatWindow.Closed += (s, e) => { _chatWindow = null; };
                _chatWindow.Show();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("ChatLauncher.OpenChat", ex);
                MessageBox.Show($"Ошибка открытия чата:\n{ex.Message}", "Нормиум", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object>? _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            // Handlers are forwarded to WPF's global requery event, so the command manager decides
            // when enablement is rechecked.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }
    }
}
