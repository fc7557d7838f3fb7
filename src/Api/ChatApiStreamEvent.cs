/*
 * Holds one JSON object decoded from a streamed data line; a done value of true or a non-null
 * error makes ChatApiClient stop after emitting it.
 */
using Newtonsoft.Json;

namespace JalriVex.NormiumAutoCAD.Api;

public class ChatApiStreamEvent
{
    [JsonProperty("answer")]
    public string? Answer { get; set; }

    [JsonProperty("conversation_id")]
    public string? ConversationId { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("done")]
    public bool? Done { get; set; }
}
