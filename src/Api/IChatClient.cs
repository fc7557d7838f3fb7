/*
 * Contract for chat backends: stream one request's events, cancellable by token, and report the
 * endpoint URL.
 */
using System.Collections.Generic;
using System.Threading;

namespace JalriVex.NormiumAutoCAD.Api
{
    public interface IChatClient
    {
        IAsyncEnumerable<ChatStreamEvent> SendStreamingAsync(ChatRequestPayload payload, CancellationToken cancellationToken);
        string EndpointUrl { get; }
    }
}
