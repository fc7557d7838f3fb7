/*
 * Sends a chat query to the Dify chat-messages endpoint as a streaming POST and turns the
 * server-sent event lines of the reply into ChatStreamEvent objects, yielded one at a time. The
 * constructor builds one HttpClient with the bearer key and timeout from PluginSettings, and every
 * SendStreamingAsync call reuses it until Dispose releases it. A non-success status yields a
 * single error event and ends. Otherwise lines are read until the stream ends, cancellation is
 * seen, a [DONE] marker arrives or an event is flagged as the end, and lines that fail to parse
 * are logged and skipped.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json;
using JalriVex.NormiumAutoCAD.Dify;
using JalriVex.NormiumAutoCAD.Services;

namespace JalriVex.NormiumAutoCAD.Api.Dify
{
    /// <summary>
    /// Client for Dify Chatflow or Agent API with SSE streaming support.
    /// </summary>
    public class DifyChatClient : IChatClient
    {
        /// <summary>
        /// Shared by every streaming call; its default headers are fixed in the constructor, so a
        /// later change to the API key in settings only applies to a new instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly PluginSettings _settings;

        public DifyChatClient(PluginSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The timeout covers the wait for the response headers; the streamed body is read after
            // it, so a long answer is not cut off.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(_settings.RequestTimeoutSeconds)
            };
            _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _settings.DifyApiKey);
        }

        /// <summary>
        /// Read from settings on each access, unlike the key and timeout, which are captured once
        /// in the constructor.
        /// </summary>
        public string EndpointUrl => _settings.ChatMessagesUrl;

        public async IAsyncEnumerable<ChatStreamEvent> SendStreamingAsync(
            ChatRequestPayload payload,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            // The response mode is always streaming, and a blank or whitespace conversation id is
            // mapped to null rather than sent as text.
            string jsonPayload = JsonConvert.SerializeObject(new ChatflowPayload
            {
                Inputs = payload.Inputs,
                Query = payload.Query,
                ResponseMode = "streaming",
                ConversationId = string.IsNullOrWhiteSpace(payload.ConversationId) ? null : payload.ConversationId,
                User = payload.UserId,
                Files = payload.Files
            });

            using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
            {
                PluginLogger.Log("Dify request to " + EndpointUrl + ": " + jsonPayload);

                // ResponseHeadersRead returns once headers arrive, so the body streams line by line.
                using (var request = new HttpRequestMessage(HttpMethod.Post, EndpointUrl) { Content = content })
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read whole, and this read is not given the
                        // cancellation token.
                        string errorBody = await response.Content.ReadAsStringAsync();
                        PluginLogger.Log($"Dify HTTP error {(int)response.StatusCode}: {errorBody}");
                        // HTTP failures come back as an event, not an exception, so callers handle
                        // them in the same loop; a 401 becomes Event "error", Status 401 and
                        // Message "HTTP 401: " followed by the body.
                        yield return new ChatStreamEvent
                        {
                            Event = "error",
                            Status = (int)response.StatusCode,
                            Message = $"HTTP {(int)response.StatusCode}: {errorBody}"
                        };
                        yield break;
                    }

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // Cancellation is only checked between lines, and ReadLineAsync gets no
                        // token, so a stalled read waits until data arrives or the stream closes.
                        while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                        {
                            string? line = await reader.ReadLineAsync();

                            // Standard SSE format: "data: {json}"
                            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: ")) continue;

                            // For "data: {...}" this keeps everything after the six-character
                            // prefix, the JSON text.
                            string dataPart = line.Substring("data: ".Length);
                            // The [DONE] marker ends the sequence without yielding an event for
                            // it.
                            if (dataPart == "[DONE]")
                            {
                                yield break;
                            }

                            DifyStreamEvent? rawEvent = null;
                            try
                            {
                                rawEvent = JsonConvert.DeserializeObject<DifyStreamEvent>(dataPart);
                            }
                            catch (Exception ex)
                            {
                                PluginLogger.Log($"Failed to parse SSE event: {dataPart}. Error: {ex.Message}");
                                continue;
                            }

                            // JSON text "null" deserializes to null and is skipped like an
                            // unparsable line.
                            if (rawEvent == null) continue;

                            // Only these five fields are passed on to callers.
                            yield return new ChatStreamEvent
                            {
                                Event = rawEvent.Event,
                                Answer = rawEvent.Answer,
                                ConversationId = rawEvent.ConversationId,
                                Status = rawEvent.Status,
                                Message = rawEvent.Message
                            };

                            // The end event has already been yielded, so callers see it before the
                            // sequence stops.
                            if (rawEvent.IsEnd)
                            {
                                yield break;
                            }
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Only the owned HttpClient is released; the settings object is left alone.
            _httpClient?.Dispose();
        }
    }
}
