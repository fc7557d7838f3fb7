/*
 * Keeps chat projects in memory keyed by id, tracks which one is current, and persists them as a
 * JSON list. The constructor loads saved chats and then adds a main chat. That main chat is never
 * written or read back, so every new store starts with a fresh main chat selected. Mutators raise
 * ChatsChanged and/or CurrentChatChanged for listeners but never save, so SaveToDisk must be
 * called to persist.
 */
using Newtonsoft.Json;
using JalriVex.NormiumAutoCAD.UI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalriVex.NormiumAutoCAD.Services
{
    public class ProjectStore
    {
        private readonly Dictionary<Guid, ChatProject> _projects = new Dictionary<Guid, ChatProject>();
        private ChatProject? _currentProject;
        private readonly string _storagePath;

        public event EventHandler ChatsChanged;
        public event EventHandler CurrentChatChanged;

        public ProjectStore()
            : this(null)
        {
        }

        public ProjectStore(string storagePath)
        {
            // A null path selects the shared default location.
            _storagePath = storagePath ?? GetDefaultStoragePath();
            LoadFromDisk();
            EnsureMainProjectExists();
        }

        public IEnumerable<ChatProject> Chats => _projects.Values;

        public ChatProject? CurrentChat => _currentProject;

        private static string GetDefaultStoragePath()
        {
            return AppDataPaths.ChatProjectsPath;
        }

        /// <summary>
        /// Loading merges into the dictionary by id, overwriting entries that share an id, and
        /// skips saved chats flagged as main.
        /// </summary>
        public void LoadFromDisk()
        {
            if (!File.Exists(_storagePath))
                return;

            try
            {
                var json = File.ReadAllText(_storagePath);
                var projects = JsonConvert.DeserializeObject<List<ChatProject>>(json);
                if (projects == null)
                    return;

                foreach (var project in projects)
                {
                    if (!project.IsMain)
                        _projects[project.Id] = project;
                }

                // The constructor's following call to EnsureMainProjectExists overrides this
                // choice, since no main chat is ever loaded.
                _currentProject = _projects.Values.FirstOrDefault();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("ProjectStore.LoadFromDisk", ex);
            }
        }

        public void SaveToDisk()
        {
            try
            {
                // Main chats are filtered out, so their messages are not persisted.
                var json = JsonConvert.SerializeObject(_projects.Values.Where(p => !p.IsMain).ToList(), Formatting.Indented);
                File.WriteAllText(_storagePath, json);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("ProjectStore.SaveToDisk", ex);
            }
        }

        private void EnsureMainProjectExists()
        {
            if (_projects.Values.Any(p => p.IsMain))
                return;

            var main = new ChatProject { Name = "Основной чат", IsMain = true };
            _projects[main.Id] = main;
            _currentProject = main;
        }

        public ChatProject CreateChat(string? name)
        {
            // Unnamed chats are numbered from the count of non-main chats: with two existing, the
            // new one is "Чат-3". Given names are trimmed.
            var chatName = string.IsNullOrWhiteSpace(name) ? $"Чат-{_projects.Values.Count(p => !p.IsMain) + 1}" : name.Trim();
            var chat = new ChatProject { Name = chatName };
            _projects[chat.Id] = chat;
            _currentProject = chat;
            ChatsChanged?.Invoke(this, EventArgs.Empty);
            CurrentChatChanged?.Invoke(this, EventArgs.Empty);
            return chat;
        }

        public bool DeleteChat(Guid projectId)
        {
            if (!_projects.ContainsKey(projectId))
                return false;

            // The main chat cannot be deleted, which keeps a fallback for the selection below.
            if (_projects[projectId].IsMain)
                return false;

            _projects.Remove(projectId);
            // When the deleted chat was current, the selection moves to the main chat, or to any
            // remaining chat if none is main.
            if (_currentProject?.Id == projectId)
                _currentProject = _projects.Values.FirstOrDefault(p => p.IsMain) ?? _projects.Values.FirstOrDefault();

            ChatsChanged?.Invoke(this, EventArgs.Empty);
            CurrentChatChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool SwitchChat(Guid projectId)
        {
            if (!_projects.TryGetValue(projectId, out var project))
                return false;

            // Reselecting the current chat succeeds without raising an event.
            if (_currentProject == project)
                return true;

            _currentProject = project;
            CurrentChatChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void AddMessageToCurrentChat(ChatMessage message)
        {
            // With no current chat, the message is dropped silently.
            if (_currentProject == null)
                return;

            _currentProject.Messages.Add(message);
            CurrentChatChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises CurrentChatChanged without changing anything here, for chat edits made outside
        /// this class.
        /// </summary>
        public void NotifyCurrentChatChanged()
        {
            CurrentChatChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
