/*
 * Holds one chat entry: a sender flag, its text (empty by default) and a local timestamp set when
 * the entry is created.
 */
using System;

namespace JalriVex.NormiumAutoCAD.UI.Models
{
    public class ChatMessage
    {
        public bool IsUser { get; set; }
        public string Text { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
