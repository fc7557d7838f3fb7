/*
 * Shows the plugin's version and opens a website in the default browser. The version comes from
 * the file version attribute, falls back to the assembly version and then to a fixed word, and any
 * suffix after '+' is removed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace JalriVex.NormiumAutoCAD.UI
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            LoadVersion();
        }

        private void LoadVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (fileVersion == null)
            {
                fileVersion = assembly.GetName().Version?.ToString() ?? "неизвестна";
            }

            // For example, "1.2.3+abc" becomes "1.2.3"; a version without '+' is kept as it is.
            string version = fileVersion.Split('+')[0];
            VersionText.Text = version;
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true so the shell opens the address in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo("https://www.plugin-site.example") { UseShellExecute = true });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
