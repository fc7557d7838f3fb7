/*
 * Holds the plugin configuration: knowledge base choice, service endpoints, API key, timeout and
 * retry counts, plus derived URLs and flags. Values come from JSON stored either beside the plugin
 * assembly or in a per-user folder under application data. Each load falls back to a default
 * instance, so callers always get an object. Errors during save and load are logged and swallowed,
 * never thrown.
 */
using Newtonsoft.Json;
using JalriVex.NormiumAutoCAD.Services;
using System;
using System.IO;
using System.Reflection;

namespace JalriVex.NormiumAutoCAD.Services
{
    public class PluginSettings
    {
        public string KnowledgeBase { get; set; } = "norms";
        public static readonly string[] KnownKnowledgeBases = new[] { "norms", "ventilation", "heating", "conditioning", "eom" };

        /// <summary>
        /// The comparison is exact and case-sensitive, so "Heating", "hvac" and blank all become
        /// "norms".
        /// </summary>
        public string KnowledgeBaseNormalized =>
            string.IsNullOrWhiteSpace(KnowledgeBase)
                ? "norms"
                : (Array.Exists(KnownKnowledgeBases, kb => kb == KnowledgeBase) ? KnowledgeBase : "norms");

        public string ChatApiBaseUrl { get; set; } = string.Empty;
        public string AuthApiBaseUrl { get; set; } = string.Empty;
        public string DifyBaseUrl { get; set; } = "http://localhost/v1";
        public string DifyApiKey { get; set; } = string.Empty;
        public string DifyEndpoint { get; set; } = "chat-messages";
        public int RequestTimeoutSeconds { get; set; } = 360;
        public int MaxRetryAttempts { get; set; } = 3;

        /// <summary>
        /// Reading this property creates the Normium folder if it is absent, so even a load writes
        /// to disk.
        /// </summary>
        private static string UserSettingsPath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var normiumFolder = Path.Combine(appData, "Normium");
                Directory.CreateDirectory(normiumFolder);
                return Path.Combine(normiumFolder, "settings.json");
            }
        }

        /// <summary>
        /// Only trailing slashes are removed.
        /// </summary>
        public string AuthApiBaseUrlNormalized => AuthApiBaseUrl.TrimEnd('/');

        /// <summary>
        /// Trimming on both sides leaves exactly one slash at the join: a base ending in "/v1/"
        /// with the endpoint "/chat-messages" gives ".../v1/chat-messages".
        /// </summary>
        public string ChatMessagesUrl => $"{DifyBaseUrl.TrimEnd('/')}/{DifyEndpoint.TrimStart('/')}";

        /// <summary>
        /// Whitespace-only values count as unset for both flags.
        /// </summary>
        public bool UseChatApi => !string.IsNullOrWhiteSpace(ChatApiBaseUrl);

        public bool IsAuthConfigured => !string.IsNullOrWhiteSpace(AuthApiBaseUrl);

        public static PluginSettings Load()
        {
            try
            {
                var dllPath = Assembly.GetExecutingAssembly().Location;
                var dllDir = Path.GetDirectoryName(dllPath);
                // Without an assembly location this returns defaults rather than resolving a
                // relative path.
                if (string.IsNullOrEmpty(dllDir)) return new PluginSettings();
                var configPath = Path.Combine(dllDir, "Normium.config.json");
                if (!File.Exists(configPath)) return new PluginSettings();
                var json = File.ReadAllText(configPath);
                // Properties absent from the JSON keep their initializer defaults, and a JSON null
                // literal deserializes to null, which is replaced by defaults.
                return JsonConvert.DeserializeObject<PluginSettings>(json) ?? new PluginSettings();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("PluginSettings.Load", ex);
                return new PluginSettings();
            }
        }

        public void Save()
        {
            try
            {
                var dllPath = Assembly.GetExecutingAssembly().Location;
                var dllDir = Path.GetDirectoryName(dllPath);
                if (string.IsNullOrEmpty(dllDir)) return;
                var configPath = Path.Combine(dllDir, "Normium.config.json");
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                // Overwrites the whole file with this instance's serialized properties.
                File.WriteAllText(configPath, json);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("PluginSettings.Save", ex);
            }
        }

        /// <summary>
        /// Works like Load but against the per-user file; the two sources are never merged here.
        /// </summary>
        public static PluginSettings LoadUserSettings()
        {
            try
            {
                var userSettingsPath = UserSettingsPath;
                // A missing user file is not an error and simply yields defaults.
                if (!File.Exists(userSettingsPath)) return new PluginSettings();

                var json = File.ReadAllText(userSettingsPath);
                return JsonConvert.DeserializeObject<PluginSettings>(json) ?? new PluginSettings();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("PluginSettings.LoadUserSettings", ex);
                return new PluginSettings();
            }
        }

        public void SaveUserSettings()
        {
            try
            {
                var userSettingsPath = UserSettingsPath;
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(userSettingsPath, json);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("PluginSettings.SaveUserSettings", ex);
            }
        }
    }
}
