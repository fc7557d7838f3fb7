/*
 * Resolves the per-user storage locations under the roaming application data folder and copies
 * older files into them from a given directory. Reading DataDirectory creates the folder, so
 * ChatProjectsPath and TokensPath always point into a directory that exists.
 * MigrateFromAssemblyDir copies each file only when its new location is still empty.
 */
using System;
using System.IO;

namespace JalriVex.NormiumAutoCAD.Services
{
    public static class AppDataPaths
    {
        public static string DataDirectory
        {
            get
            {
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Normium");
                // CreateDirectory does nothing if the folder already exists, so repeated reads are
                // harmless.
                Directory.CreateDirectory(dataDir);
                return dataDir;
            }
        }

        public static string ChatProjectsPath => Path.Combine(DataDirectory, "chat_projects.json");
        public static string TokensPath => Path.Combine(DataDirectory, "auth_tokens.json");

        public static void MigrateFromAssemblyDir(string assemblyDir)
        {
            if (string.IsNullOrEmpty(assemblyDir))
                return;

            // Any IO error is logged and swallowed; a failure on the chat file also skips the
            // tokens copy.
            try
            {
                string oldChatProjectsPath = Path.Combine(assemblyDir, "chat_projects.json");
                // An existing file at the new location wins, so a later call never overwrites
                // data.
                if (File.Exists(oldChatProjectsPath) && !File.Exists(ChatProjectsPath))
                    File.Copy(oldChatProjectsPath, ChatProjectsPath);

                string oldTokensPath = Path.Combine(assemblyDir, "auth_tokens.json");
                if (File.Exists(oldTokensPath) && !File.Exists(TokensPath))
                    File.Copy(oldTokensPath, TokensPath);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("AppDataPaths.MigrateFromAssemblyDir", ex);
            }
        }
    }
}
