/*
 * Checks the local parts that need no server. ProjectStore keeps a chat list and saves and reloads
 * it from disk. PluginSettings.Load reads Normium.config.json beside the test assembly, or falls
 * back to defaults when the file is absent. AppDataPaths copies files from an older folder into
 * the current one. Tests that write to shared paths delete those files in finally blocks, so later
 * runs see defaults again.
 */
using JalriVex.NormiumAutoCAD.Services;
using JalriVex.NormiumAutoCAD.UI.Models;
using Xunit;

namespace NormiumAutoCAD.Tests;

/// <summary>
/// Joining this collection keeps these tests from running in parallel with the chat tests.
/// </summary>
[Collection("stand-in")]
public class StoreAndSettingsTests
{
    [Fact]
    public void ChatsAreCreatedSwitchedDeletedAndSavedWithoutTheMainChat()
    {
        var path = Path.Combine(StandIn.NewFolder(), "chat_projects.json");
        var store = new ProjectStore(path);
        var main = Assert.Single(store.Chats);
        Assert.True(main.IsMain);
        Assert.Same(main, store.CurrentChat);

        var changes = 0;
        store.ChatsChanged += (_, _) => changes++;
        // A null name gets the default "Чат-1", a given name is trimmed, and each new chat becomes
        // the current one.
        var kept = store.CreateChat(null);
        var deleted = store.CreateChat("  Вентиляция  ");
        Assert.Equal("Чат-1", kept.Name);
        Assert.Equal("Вентиляция", deleted.Name);
        Assert.Same(deleted, store.CurrentChat);

        Assert.True(store.SwitchChat(kept.Id));
        store.AddMessageToCurrentChat(new ChatMessage { IsUser = true, Text = "Вопрос" });
        // The main chat cannot be deleted, so this call returns false.
        Assert.False(store.DeleteChat(main.Id));
        Assert.True(store.DeleteChat(deleted.Id));
        Assert.Equal(3, changes);
        store.SaveToDisk();

        // The main chat is not saved. Reloading creates a new main chat with a new id and makes it
        // current, while the saved chat keeps its id and its message.
        var loaded = new ProjectStore(path);
        Assert.Equal(2, loaded.Chats.Count());
        Assert.True(loaded.CurrentChat!.IsMain);
        Assert.NotEqual(main.Id, loaded.CurrentChat.Id);
        var restored = loaded.Chats.Single(c => !c.IsMain);
        Assert.Equal(kept.Id, restored.Id);
        Assert.Equal("Вопрос", Assert.Single(restored.Messages).Text);
    }

    [Fact]
    public void ConfigBesideTheAssemblyIsReadElseDefaultsStand()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "Normium.config.json");
        // The file is deleted first so Load sees no config and returns defaults, with UseChatApi
        // false.
        File.Delete(configPath);
        var defaults = PluginSettings.Load();
        Assert.False(defaults.UseChatApi);
        Assert.Equal("http://localhost/v1/chat-messages", defaults.ChatMessagesUrl);

        // Only two keys are given, so the rest, such as RequestTimeoutSeconds, keep their defaults
        // (360).
        File.WriteAllText(configPath, "{\"ChatApiBaseUrl\":\"http://127.0.0.1:5080/api\",\"KnowledgeBase\":\"heating\"}");
        try
        {
            var settings = PluginSettings.Load();
            Assert.True(settings.UseChatApi);
            Assert.Equal("heating", settings.KnowledgeBaseNormalized);
            Assert.Equal(360, settings.RequestTimeoutSeconds);
        }
        finally
        {
            File.Delete(configPath);
        }
    }

    [Fact]
    public void MigrationCopiesOldFilesButNeverOverwrites()
    {
        var oldDir = StandIn.NewFolder();
        File.WriteAllText(Path.Combine(oldDir, "chat_projects.json"), "old chats");
        File.WriteAllText(Path.Combine(oldDir, "auth_tokens.json"), "old tokens");
        // A current tokens file already exists, so migration must leave it alone, while the chat
        // file is missing and gets copied.
        File.WriteAllText(AppDataPaths.TokensPath, "current tokens");
        try
        {
            AppDataPaths.MigrateFromAssemblyDir(oldDir);
            Assert.Equal("old chats", File.ReadAllText(AppDataPaths.ChatProjectsPath));
            Assert.Equal("current tokens", File.ReadAllText(AppDataPaths.TokensPath));
            // Migration copies rather than moves, so the old file stays in place.
            Assert.True(File.Exists(Path.Combine(oldDir, "auth_tokens.json")));
        }
        finally
        {
            File.Delete(AppDataPaths.ChatProjectsPath);
            File.Delete(AppDataPaths.TokensPath);
        }
    }
}
