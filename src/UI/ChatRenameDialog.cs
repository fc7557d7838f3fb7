/*
 * Modal WPF window for editing a chat name: the current name starts fully selected, OK returns the
 * trimmed, non-blank text via ChatName with DialogResult true, and Cancel returns false with
 * ChatName left empty.
 */
using System;
using System.Windows;

namespace JalriVex.NormiumAutoCAD.UI
{
    public partial class ChatRenameDialog : Window
    {
        public string ChatName { get; private set; } = string.Empty;

        public ChatRenameDialog(string currentName)
        {
            InitializeComponent();
            ChatNameTextBox.Text = currentName;
            ChatNameTextBox.Focus();
            ChatNameTextBox.SelectAll();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // A name of only spaces trims to empty, so it is refused with a warning and the dialog
            // stays open.
            var name = ChatNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Имя чата не может быть пустым.", "Ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            ChatName = name;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
