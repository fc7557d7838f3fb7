using System.Runtime.CompilerServices;
using JalriVex.NormiumAutoCAD.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace NormiumAutoCAD.Tests;

/// <summary>
/// Starts the service stand-in on a free loopback port and points ApplicationData at a temporary
/// folder, so the plug-in's classes run against it as in AutoCAD.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    public const int MessageLimit = 4;

    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "normium-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public async Task InitializeAsync()
    {
        _app = NormiumStub.Create(new[] { "--urls", "http://127.0.0.1:0", $"--Stub:MessageLimit={MessageLimit}" });
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    public PluginSettings Settings() => new PluginSettings
    {
        ChatApiBaseUrl = BaseUrl + "/api",
        AuthApiBaseUrl = BaseUrl + "/api/",
        DifyBaseUrl = BaseUrl + "/v1",
        DifyApiKey = "app-stub-key"
    };

    /// <summary>An AuthService keeping its tokens in a folder of its own, as the ribbon sets one.</summary>
    public AuthService NewAuth(string tokenFolder, PluginSettings? settings = null)
    {
        var auth = new AuthService(settings ?? Settings(), new HttpClient());
        auth.SetTokenFileDirectory(tokenFolder);
        return auth;
    }

    /// <summary>Registers a new user and signs in; returns the service and its token folder.</summary>
    public async Task<(AuthService Auth, string Folder, string Email)> SignedIn()
    {
        var folder = NewFolder();
        var auth = NewAuth(folder);
        var email = $"user{Guid.NewGuid():N}@example.com";
        Assert.True((await auth.RegisterAsync(email, "password123")).success);
        Assert.True((await auth.LoginAsync(email, "password123")).success);
        return (auth, folder, email);
    }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandIn>
{
}
