/*
 * Describes one streamed event for callers; IsError is true for an "error" event or for any status
 * of 400 or above.
 */
namespace JalriVex.NormiumAutoCAD.Api;

public class ChatStreamEvent
{
    public string Event { get; set; } = string.Empty;
    public string? Answer { get; set; }
    public string? ConversationId { get; set; }
    public int Status { get; set; }
    public string? Message { get; set; }

    public bool IsError => Event == "error" || Status >= 400;

    public bool IsMessage => Event == "message" || Event == "agent_message";

    public bool IsEnd => Event == "message_end";
}
