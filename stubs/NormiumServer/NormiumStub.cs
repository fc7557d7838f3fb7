// STAND-IN: not the Normium service. The Normium chat and sign-in service and a Dify server cannot be
// had here, so this small in-memory app answers what the plug-in calls. It has no language model: an
// answer is computed from the request. Settings (command line or environment):
// Stub:AccessTokenSeconds (access token lifetime), Stub:MessageLimit (messages a user may send),
// Stub:DifyApiKey (the key the Dify part accepts).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public static class NormiumStub
{
    private static readonly JsonSerializerOptions EventJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var tokenLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("Stub:AccessTokenSeconds", 900));
        var messageLimit = app.Configuration.GetValue("Stub:MessageLimit", 50);
        var difyApiKey = app.Configuration.GetValue("Stub:DifyApiKey", "app-stub-key");

        var state = new object();
        var users = new Dictionary<string, StubUser>(StringComparer.OrdinalIgnoreCase);
        var accessTokens = new Dictionary<string, (string Email, DateTime Expires)>();
        var refreshTokens = new Dictionary<string, string>();
        var conversations = new Dictionary<string, int>();

        IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

        IResult IssueTokens(string email)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = (email, DateTime.UtcNow + tokenLifetime);
            refreshTokens[refresh] = email;
            return Results.Json(new { access_token = access, refresh_token = refresh, email });
        }

        StubUser? UserOf(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : string.Empty;
            lock (state)
                return accessTokens.TryGetValue(token, out var entry) && entry.Expires > DateTime.UtcNow
                    ? users[entry.Email]
                    : null;
        }

        // Continues a known conversation or starts one, and returns its id and the message's number.
        (string Id, int Number) NextMessage(string? conversationId)
        {
            lock (state)
            {
                var id = conversationId != null && conversations.ContainsKey(conversationId)
                    ? conversationId
                    : Guid.NewGuid().ToString();
                conversations[id] = conversations.GetValueOrDefault(id) + 1;
                return (id, conversations[id]);
            }
        }

        app.MapPost("/api/auth/register", (Credentials body) =>
        {
            if (body.Email == null || !Regex.IsMatch(body.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return Message(400, "Некорректный email.");
            if ((body.Password ?? string.Empty).Length < 8)
                return Message(400, "Пароль должен быть не короче 8 символов.");
            lock (state)
            {
                if (users.ContainsKey(body.Email))
                    return Message(409, "Пользователь с таким email уже зарегистрирован.");
                users[body.Email] = new StubUser(body.Email, body.Password!);
            }
            return Results.Json(new { email = body.Email }, statusCode: 201);
        });

        app.MapPost("/api/auth/login", (Credentials body) =>
        {
            lock (state)
            {
                if (body.Email == null || !users.TryGetValue(body.Email, out var user) || user.Password != body.Password)
                    return Message(401, "Неверный email или пароль.");
                return IssueTokens(user.Email);
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest body) =>
        {
            lock (state)
            {
                if (body.RefreshToken == null || !refreshTokens.Remove(body.RefreshToken, out var email))
                    return Message(401, "Недействительный refresh-токен.");
                return IssueTokens(email);
            }
        });

        app.MapPost("/api/auth/logout", (RefreshRequest body) =>
        {
            lock (state)
                refreshTokens.Remove(body.RefreshToken ?? string.Empty);
            return Results.Json(new { });
        });

        app.MapGet("/api/user/quota", (HttpRequest request) =>
        {
            var user = UserOf(request);
            if (user == null) return Message(401, "Требуется вход.");
            lock (state)
                return Results.Json(new { percent_used = Math.Min(100, user.Sent * 100 / messageLimit), plan_name = "free" });
        });

        app.MapPost("/api/chat/send", async (HttpContext context, ChatSendRequest body) =>
        {
            var user = UserOf(context.Request);
            if (user == null)
            {
                await Message(401, "Требуется вход.").ExecuteAsync(context);
                return;
            }
            if (string.IsNullOrWhiteSpace(body.Query))
            {
                await Message(400, "Пустой вопрос.").ExecuteAsync(context);
                return;
            }

            lock (state)
            {
                if (user.Sent < messageLimit) user.Sent++;
                else user = null;
            }
            if (user == null)
            {
                await WriteEvents(context.Response, new object[] { new { error = "Лимит сообщений исчерпан." } });
                return;
            }

            var (id, number) = NextMessage(body.ConversationId);
            var pieces = AnswerPieces(body.Query, body.KnowledgeBase, number)
                .Select(piece => (object)new { answer = piece, conversation_id = id });
            await WriteEvents(context.Response, pieces.Append(new { done = true, conversation_id = id }));
        });

        // The user field that Dify requires in a request is not read here, so a request without it
        // still gets an answer.
        app.MapPost("/v1/chat-messages", async (HttpContext context, DifyRequest body) =>
        {
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + difyApiKey)
            {
                await Results.Json(new { code = "unauthorized", message = "Invalid API key.", status = 401 }, statusCode: 401)
                    .ExecuteAsync(context);
                return;
            }
            if (string.IsNullOrWhiteSpace(body.Query))
            {
                await Message(400, "Пустой вопрос.").ExecuteAsync(context);
                return;
            }

            var (id, number) = NextMessage(body.ConversationId);
            var pieces = AnswerPieces(body.Query, null, number)
                .Select(piece => (object)new { @event = "message", answer = piece, conversation_id = id });
            await WriteEvents(context.Response, pieces.Append(new { @event = "message_end", conversation_id = id }));
        });

        return app;
    }

    /// <summary>The stand-in's answer, cut into the pieces a streamed answer arrives in.</summary>
    public static IEnumerable<string> AnswerPieces(string query, string? knowledgeBase, int number)
    {
        var answer = $"Стенд: вопрос №{number} в беседе — «{query}». База знаний: {knowledgeBase ?? "не задана"}.";
        return answer.Chunk(16).Select(chunk => new string(chunk));
    }

    private static async Task WriteEvents(HttpResponse response, IEnumerable<object> events)
    {
        response.ContentType = "text/event-stream";
        foreach (var item in events)
        {
            await response.WriteAsync("data: " + JsonSerializer.Serialize(item, EventJson) + "\n\n");
            await response.Body.FlushAsync();
        }
    }

    private sealed class StubUser(string email, string password)
    {
        public string Email { get; } = email;
        public string Password { get; } = password;
        public int Sent { get; set; }
    }

    private sealed record Credentials(string? Email, string? Password);

    private sealed record RefreshRequest([property: JsonPropertyName("refresh_token")] string? RefreshToken);

    private sealed record ChatSendRequest(
        string? Query,
        [property: JsonPropertyName("conversation_id")] string? ConversationId,
        [property: JsonPropertyName("knowledge_base")] string? KnowledgeBase);

    private sealed record DifyRequest(
        string? Query,
        [property: JsonPropertyName("conversation_id")] string? ConversationId);
}
