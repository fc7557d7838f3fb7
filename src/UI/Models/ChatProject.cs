/*
 * Groups a named list of messages with a knowledge-base key that defaults to "norms", a
 * main-project flag and an optional DifyConversationId. Each new instance gets a fresh Guid unless
 * one is assigned.
 */
using System;
using System.Collections.Generic;

namespace JalriVex.NormiumAutoCAD.UI.Models
{
    public class ChatProject
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        public string KnowledgeBase { get; set; } = "norms";
        public bool IsMain { get; set; }
        public string? DifyConversationId { get; set; }
    }
}
