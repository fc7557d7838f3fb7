/*
 * Streams a chat answer from a gateway endpoint as ChatStreamEvent objects, authenticating with a
 * bearer token from AuthService. SendStreamingAsync posts a JSON body built from the payload, and
 * after a 401 on the first pass it asks AuthService to refresh the token and loops again. Send
 * failures and HTTP errors become a single error event instead of exceptions. A successful body is
 * read as server-sent event lines, and each data line is decoded into ChatApiStreamEvent and
 * re-emitted.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using JalriVex.NormiumAutoCAD.Services;

namespace JalriVex.NormiumAutoCAD.Api;

public class ChatApiClient : IChatClient
{
    private readonly HttpClient _httpClient;
    private readonly PluginSettings _settings;
    private readonly AuthService _authService;

    public ChatApiClient(PluginSettings settings, AuthService authService)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));

        // The timeout is at least 300 seconds: a setting of 60 gives 300, and a setting of 600
        // gives 600.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(_settings.RequestTimeoutSeconds, 300))
        };
    }

    /// <summary>
    /// Trailing slashes are trimmed, so a base ending in "/v1/" yields ".../v1/chat/send" without a
    /// double slash.
    /// </summary>
    public string EndpointUrl => _settings.ChatApiBaseUrl.TrimEnd('/') + "/chat/send";

    public async IAsyncEnumerable<ChatStreamEvent> SendStreamingAsync(
        ChatRequestPayload payload,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));

        // A 401 on pass 0 followed by a successful refresh continues to pass 1, which fetches the
        // token again; a 401 on pass 1 fails the attempt < 1 check and is reported as an ordinary
        // HTTP error.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await _authService.GetAccessTokenAsync();

            // A missing token ends the stream with one 401 error event before any request is sent.
            if (string.IsNullOrEmpty(token))
            {
                yield return new ChatStreamEvent
                {
                    Event = "error",
                    Status = 401,
                    Message = "Не удалось получить access-токен. Войдите в аккаунт."
                };
                yield break;
            }

            // Only these fields are sent, under snake_case names; UserId, Inputs, Files and
            // GatewayInputs are not sent, and a null Client is sent as "autocad".
            var bodyJson = JsonConvert.SerializeObject(new
            {
                project_id = payload.ProjectId,
                project_name = payload.ProjectName,
                conversation_id = payload.ConversationId,
                query = payload.Query,
                revit_data = payload.RevitData,
                knowledge_base = payload.KnowledgeBase,
                client = payload.Client ?? "autocad"
            });

            // The content is disposed in the finally block, which also runs when the 401 retry
            // continues the loop.
            var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, EndpointUrl)
                {
                    Content = content
                };
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                PluginLogger.Log($"Chat API request to {EndpointUrl}: {bodyJson}");

                HttpResponseMessage? responseMessage = null;
                Exception? requestException = null;

                // Cancellation through the caller's own token ends the sequence with no event. Any
                // other exception, including an HttpClient timeout whose token differs from the
                // caller's, is logged and kept for the error event below.
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read line by line as it streams.
                    responseMessage = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    PluginLogger.Log("ChatApiClient.SendStreamingAsync: запрос отменён пользователем.");
                    yield break;
                }
                catch (Exception ex)
                {
                    PluginLogger.LogException("ChatApiClient.SendStreamingAsync", ex);
                    requestException = ex;
                }

                // The event is yielded here because C# forbids yield return inside a catch clause;
                // Status 0 means there was no HTTP response.
                if (requestException != null)
                {
                    var timeoutSeconds = Math.Max(_settings.RequestTimeoutSeconds, 300);
                    var errorMessage = IsTimeoutException(requestException)
                        ? $"Сервер долго формирует ответ (больше {timeoutSeconds} секунд). Попробуйте ещё раз или задайте вопрос короче."
                        : "An error occurred while sending the request.";

                    yield return new ChatStreamEvent
                    {
                        Event = "error",
                        Status = 0,
                        Message = errorMessage
                    };
                    yield break;
                }

                // The null-forgiving operator holds because no stored exception means SendAsync
                // returned a response. The 401 body is read only for logging.
                if (responseMessage!.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt < 1)
                {
                    var body = await responseMessage.Content.ReadAsStringAsync();
                    PluginLogger.Log($"Chat API 401, attempting refresh. Body: {body}");

                    responseMessage.Dispose();

                    // A failed refresh ends the stream with one 401 event.
                    var refreshed = await _authService.RefreshAccessTokenAsync();
                    if (!refreshed)
                    {
                        yield return new ChatStreamEvent
                        {
                            Event = "error",
                            Status = 401,
                            Message = "Сессия истекла. Войдите в аккаунт заново."
                        };
                        yield break;
                    }

                    continue;
                }

                // For example, status 500 with body "x" yields one event with Status 500 and
                // Message "HTTP 500: x".
                if (!responseMessage.IsSuccessStatusCode)
                {
                    var body = await responseMessage.Content.ReadAsStringAsync();
                    PluginLogger.Log($"Chat API HTTP error {(int)responseMessage.StatusCode}: {body}");

                    yield return new ChatStreamEvent
                    {
                        Event = "error",
                        Status = (int)responseMessage.StatusCode,
                        Message = $"HTTP {(int)responseMessage.StatusCode}: {body}"
                    };
                    yield break;
                }

                using var stream = await responseMessage.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(stream, Encoding.UTF8);

                // The token is checked only between lines; the read itself does not observe it.
                while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync();

                    // Blank lines and lines without the "data: " prefix are skipped, and a literal
                    // [DONE] ends the sequence without emitting an event.
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    if (!line.StartsWith("data: "))
                        continue;

                    var data = line.Substring("data: ".Length);

                    if (data == "[DONE]")
                        yield break;

                    ChatApiStreamEvent? apiEvent;

                    // Invalid JSON is logged and skipped, so one bad chunk does not end the
                    // stream; a JSON null is skipped too.
                    try
                    {
                        apiEvent = JsonConvert.DeserializeObject<ChatApiStreamEvent>(data);
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Log($"Failed to parse SSE event: {data}. Error: {ex.Message}");
                        continue;
                    }

                    if (apiEvent is null)
                        continue;

                    // A done value of true gives "message_end", otherwise "message"; a non-null
                    // error gives Status 500 with its text in Message, otherwise 200. For example,
                    // {"answer":"Hi","done":false} yields a message event with Answer "Hi" and
                    // Status 200.
                    yield return new ChatStreamEvent
                    {
                        Event = apiEvent.Done == true ? "message_end" : "message",
                        Answer = apiEvent.Answer,
                        ConversationId = apiEvent.ConversationId,
                        Status = apiEvent.Error != null ? 500 : 200,
                        Message = apiEvent.Error
                    };

                    if (apiEvent.Done == true || apiEvent.Error != null)
                        yield break;
                }
            }
            finally
            {
                content.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }

    /// <summary>
    /// Any TaskCanceledException counts as a timeout, which covers HttpClient.Timeout because
    /// caller cancellation was already caught earlier. An IOException or HttpRequestException
    /// counts only if its message contains one of the listed phrases, ignoring case.
    /// </summary>
    private static bool IsTimeoutException(Exception ex)
    {
        if (ex is TaskCanceledException) return true;

        var message = ex.Message ?? string.Empty;

        return (ex is IOException || ex is HttpRequestException) &&
               (message.IndexOf("Удаленный хост принудительно разорвал существующее подключение", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Unable to read data from the transport connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("The request was canceled", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("A task was canceled", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Время ожидания операции истекло", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("The operation has timed out", StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
