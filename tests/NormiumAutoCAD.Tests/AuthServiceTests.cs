/*
 * Checks AuthService against the shared StandIn fixture. A sign-in persists in its folder and
 * logout clears it. Failures come back as the server's messages or the built-in ones. An
 * unreachable server leaves a sign-in in place. The email pattern accepts and refuses sample
 * addresses.
 */
using System.Net;
using System.Net.Sockets;
using JalriVex.NormiumAutoCAD.Services;
using Xunit;

namespace NormiumAutoCAD.Tests;

[Collection("stand-in")]
public class AuthServiceTests(StandIn standIn)
{
    [Fact]
    public async Task SignInIsSavedRestoredAndClearedByLogout()
    {
        var (auth, folder, email) = await standIn.SignedIn();
        Assert.True(auth.IsAuthenticated);
        Assert.Equal(email, auth.UserEmail);

        // A second AuthService on the same folder shows that the sign-in was read back from the
        // token file.
        var restored = standIn.NewAuth(folder);
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(email, restored.UserEmail);

        var raised = 0;
        restored.Authenticated += (_, _) => raised++;
        await restored.LogoutAsync();
        Assert.False(restored.IsAuthenticated);
        // Logout raises Authenticated once, and a third instance on the folder finds no tokens
        // left.
        Assert.Equal(1, raised);
        Assert.False(standIn.NewAuth(folder).IsAuthenticated);
    }

    [Fact]
    public async Task FailuresComeBackAsMessages()
    {
        var (auth, _, email) = await standIn.SignedIn();

        var wrongPassword = await standIn.NewAuth(StandIn.NewFolder()).LoginAsync(email, "wrong-password");
        Assert.False(wrongPassword.success);
        Assert.Equal("Неверный email или пароль.", wrongPassword.error);

        var taken = await auth.RegisterAsync(email, "password123");
        Assert.False(taken.success);
        Assert.Contains("уже зарегистрирован", taken.error);

        var settings = standIn.Settings();
        // An empty base address makes LoginAsync return the not-configured message before any
        // request is made.
        settings.AuthApiBaseUrl = string.Empty;
        var notConfigured = await standIn.NewAuth(StandIn.NewFolder(), settings).LoginAsync(email, "password123");
        Assert.False(notConfigured.success);
        Assert.Equal("Сервер авторизации не настроен.", notConfigured.error);
    }

    [Fact]
    public async Task UnreachableServerKeepsTheSignIn()
    {
        var (_, folder, email) = await standIn.SignedIn();
        // Binding port 0 takes a free port, and stopping the listener leaves nothing listening
        // there, so requests fail to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = standIn.Settings();
        settings.AuthApiBaseUrl = $"http://127.0.0.1:{closedPort}/api";

        var auth = standIn.NewAuth(folder, settings);
        // Refresh fails here with status 0, so the tokens loaded from the folder stay.
        Assert.False(await auth.RefreshAccessTokenAsync());
        Assert.True(auth.IsAuthenticated);
        var login = await auth.LoginAsync(email, "password123");
        Assert.False(login.success);
        Assert.StartsWith("Не удалось подключиться", login.error);
    }

    [Fact]
    public void IsValidEmailAcceptsAndRefuses()
    {
        Assert.True(AuthService.IsValidEmail("engineer@example.com"));
        Assert.False(AuthService.IsValidEmail("engineer@example"));
        Assert.False(AuthService.IsValidEmail("engineer example.com"));
        Assert.False(AuthService.IsValidEmail(""));
    }
}
