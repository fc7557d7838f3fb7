using System.Text;
using JalriVex.NormiumAutoCAD.Api;
using JalriVex.NormiumAutoCAD.Api.Dify;
using JalriVex.NormiumAutoCAD.Dify;
using JalriVex.NormiumAutoCAD.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NormiumAutoCAD.Tests;

[Collection("stand-in")]
public class ChatClientTests(StandIn standIn)
{
    private static async Task<(string Answer, string? ConversationId, List<ChatStreamEvent> Events)> Ask(
        IChatClient client, string query, string? conversationId = null)
    {
        var payload = new ChatPayloadBuilder().Build(query, conversationId);
        var events = new List<ChatStreamEvent>();
        // Every event is collected before any is inspected, so tests can check the whole sequence,
        // including a final end event or a lone error.
        await foreach (var item in client.SendStreamingAsync(payload, CancellationToken.None))
            events.Add(item);
        var answer = new StringBuilder();
        foreach (var item in events.Where(e => e.IsMessage)) answer.Append(item.Answer);
        // When no event carries a conversation id, as in an error-only stream, the id comes back
        // null.
        return (answer.ToString(), events.LastOrDefault(e => e.ConversationId != null)?.ConversationId, events);
    }

    private static string Expected(string query, string? knowledgeBase, int number) =>
        string.Concat(NormiumStub.AnswerPieces(query, knowledgeBase, number));

    [Fact]
    public async Task AnswerStreamsAndConversationContinues()
    {
        // SignedIn registers a new user in a fresh token folder, so each test's message count
        // starts from nothing.
        var (auth, _, _) = await standIn.SignedIn();
        var client = ChatClientFactory.Create(standIn.Settings(), auth);
        // With both the chat API and auth API base URLs set, the factory returns ChatApiClient.
        Assert.IsType<ChatApiClient>(client);

        var first = await Ask(client, "Ширина эвакуационного выхода?");
        Assert.Equal(Expected("Ширина эвакуационного выхода?", "norms", 1), first.Answer);
        Assert.True(first.Events.Last().IsEnd);
        Assert.NotNull(first.ConversationId);

        // Passing the first conversation id continues that conversation, so the stub numbers this
        // answer 2 and returns the same id.
        var second = await Ask(client, "А для школ?", first.ConversationId);
        Assert.Equal(Expected("А для школ?", "norms", 2), second.Answer);
        Assert.Equal(first.ConversationId, second.ConversationId);
    }

    [Fact]
    public async Task WithoutSignInAskToLogIn()
    {
        // The auth service reads an empty folder and so holds no tokens; the client reports this
        // as a single 401 error event rather than throwing.
        var client = ChatClientFactory.Create(standIn.Settings(), standIn.NewAuth(StandIn.NewFolder()));
        var error = Assert.Single((await Ask(client, "Вопрос")).Events);
        Assert.True(error.IsError);
        Assert.Equal(401, error.Status);
        Assert.Contains("Войдите", error.Message);
    }

    /// <summary>Saves the tokens with a stale access token, as a sign-in from days ago.</summary>
    private static void WriteStale(string tokenFile, JObject tokens)
    {
        // This changes the caller's JObject in place before writing it out.
        tokens["access_token"] = "stale";
        File.WriteAllText(tokenFile, tokens.ToString());
    }

    [Fact]
    public async Task StaleAccessTokenIsRefreshedAndRetried()
    {
        var (_, folder, _) = await standIn.SignedIn();
        var file = Path.Combine(folder, "auth_tokens.json");
        WriteStale(file, JObject.Parse(File.ReadAllText(file)));

        // A new AuthService loads the stale file; the first request fails, the refresh token gets
        // a new access token, and the request is retried.
        var auth = standIn.NewAuth(folder);
        var result = await Ask(ChatClientFactory.Create(standIn.Settings(), auth), "Вопрос");
        Assert.Equal(Expected("Вопрос", "norms", 1), result.Answer);
        Assert.NotEqual("stale", await auth.GetAccessTokenAsync());
        Assert.NotEqual("stale", (string?)JObject.Parse(File.ReadAllText(file))["access_token"]);
    }

    [Fact]
    public async Task RetiredRefreshTokenEndsTheSession()
    {
        var (auth, folder, _) = await standIn.SignedIn();
        var file = Path.Combine(folder, "auth_tokens.json");
        // The tokens are read before logout because logging out retires the refresh token. Writing
        // the old tokens back then leaves a file whose refresh token the server rejects.
        var tokens = JObject.Parse(File.ReadAllText(file));
        await auth.LogoutAsync();
        WriteStale(file, tokens);

        var restored = standIn.NewAuth(folder);
        var signedOut = false;
        // The handler records whether the service reports itself signed out at the moment
        // Authenticated fires.
        restored.Authenticated += (_, _) => signedOut = !restored.IsAuthenticated;
        var error = Assert.Single((await Ask(ChatClientFactory.Create(standIn.Settings(), restored), "Вопрос")).Events);
        Assert.Equal("Сессия истекла. Войдите в аккаунт заново.", error.Message);
        Assert.True(signedOut);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ServerErrorsBecomeErrorEvents()
    {
        var (auth, _, _) = await standIn.SignedIn();
        var client = ChatClientFactory.Create(standIn.Settings(), auth);

        // A blank question is rejected with 400 and does not count toward the limit. After it, all
        // MessageLimit (4) questions pass, and the fifth fails with 500.
        var empty = Assert.Single((await Ask(client, " ")).Events);
        Assert.True(empty.IsError);
        Assert.Equal(400, empty.Status);

        for (var i = 0; i < StandIn.MessageLimit; i++)
            Assert.Null((await Ask(client, "Вопрос")).Events.FirstOrDefault(e => e.IsError));
        var limit = Assert.Single((await Ask(client, "Ещё вопрос")).Events);
        Assert.True(limit.IsError);
        Assert.Equal(500, limit.Status);
        Assert.Equal("Лимит сообщений исчерпан.", limit.Message);
    }

    [Fact]
    public async Task DifyIsTheFallbackAndChecksItsKey()
    {
        var auth = standIn.NewAuth(StandIn.NewFolder());
        // Two separate settings copies let each base URL be cleared on its own.
        var noChatApi = standIn.Settings();
        noChatApi.ChatApiBaseUrl = string.Empty;
        var noAuthApi = standIn.Settings();
        noAuthApi.AuthApiBaseUrl = string.Empty;
        // Clearing only the auth API URL is enough to fall back to DifyChatClient.
        Assert.IsType<DifyChatClient>(ChatClientFactory.Create(noAuthApi, auth));

        // The Dify path needs no sign-in and sends no knowledge base, so the expected text uses
        // null.
        var result = await Ask(ChatClientFactory.Create(noChatApi, auth), "Вопрос к Dify");
        Assert.Equal(Expected("Вопрос к Dify", null, 1), result.Answer);
        Assert.NotNull(result.ConversationId);

        noChatApi.DifyApiKey = "wrong";
        var error = Assert.Single((await Ask(ChatClientFactory.Create(noChatApi, auth), "Вопрос")).Events);
        Assert.True(error.IsError);
        Assert.Equal(401, error.Status);
    }

    [Fact]
    public async Task DifyAnswerStreamsPastTheRequestTimeout()
    {
        // A Dify server that pauses mid-answer for longer than the request timeout.
        await using var slow = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        // The first message is flushed so it reaches the client, then a 1.5 s pause exceeds the 1
        // s request timeout before the rest arrives.
        slow.MapPost("/v1/chat-messages", async (HttpContext context) =>
        {
            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync("data: {\"event\":\"message\",\"answer\":\"Начало\"}\n\n");
            await context.Response.Body.FlushAsync();
            await Task.Delay(1500);
            await context.Response.WriteAsync("data: {\"event\":\"message\",\"answer\":\" и конец\"}\n\n");
            await context.Response.WriteAsync("data: {\"event\":\"message_end\"}\n\n");
        });
        await slow.StartAsync();
        // Port 0 lets the OS choose a port; Urls.First() returns the address actually bound.
        var settings = new PluginSettings { DifyBaseUrl = slow.Urls.First() + "/v1", RequestTimeoutSeconds = 1 };

        var result = await Ask(new DifyChatClient(settings), "Долгий ответ");
        Assert.Equal("Начало и конец", result.Answer);
        Assert.True(result.Events.Last().IsEnd);
    }

    [Fact]
    public async Task QuotaFollowsSentMessages()
    {
        var (auth, _, _) = await standIn.SignedIn();
        var client = ChatClientFactory.Create(standIn.Settings(), auth);
        await Ask(client, "Первый");
        await Ask(client, "Второй");

        var quota = new QuotaService(standIn.Settings(), new HttpClient());
        Assert.True(await quota.RefreshAsync((await auth.GetAccessTokenAsync())!));
        // Two messages out of a limit of 4 give 2 * 100 / 4 = 50 percent.
        Assert.Equal(2 * 100 / StandIn.MessageLimit, quota.PercentUsed);
        Assert.Equal("free", quota.PlanName);

        // After a failed refresh with an empty token, PercentUsed reads 0 even though
        // SetPercentage set it to 50, while PlanName keeps "free".
        quota.SetPercentage(50);
        Assert.False(await quota.RefreshAsync(""));
        Assert.Equal(0, quota.PercentUsed);
        Assert.Equal("free", quota.PlanName);
    }
}
