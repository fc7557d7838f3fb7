/*
 * Carries one chat request to an IChatClient; ChatApiClient sends only the query, conversation,
 * project, knowledge base, client and RevitData fields.
 */
namespace JalriVex.NormiumAutoCAD.Api;

public class ChatRequestPayload
{
    public string Query { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public Dictionary<string, string> Inputs { get; set; } = new Dictionary<string, string>();
    public string? ConversationId { get; set; }
    public List<object> Files { get; set; } = new List<object>();
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public Dictionary<string, object>? GatewayInputs { get; set; }
    public string? KnowledgeBase { get; set; }
    public string? Client { get; set; }

    /// <summary>
    /// Defaults to an empty dictionary, so revit_data is sent as an object unless a caller sets it
    /// to null.
    /// </summary>
    public object RevitData { get; set; } = new Dictionary<string, object>();
}
