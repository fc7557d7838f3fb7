using JalriVex.NormiumAutoCAD.Api.Dify;
using JalriVex.NormiumAutoCAD.Services;

namespace JalriVex.NormiumAutoCAD.Api;

/// <summary>
/// Фабрика для создания IChatClient.
/// Определяет, какой клиент использовать: ChatApiClient (если ChatApiBaseUrl задан и AuthApiBaseUrl настроен)
/// или DifyChatClient (fallback).
/// </summary>
public static class ChatClientFactory
{
    /// <summary>
    /// Создаёт IChatClient на основе настроек.
    /// </summary>
    /// <param name="settings">Настройки плагина</param>
    /// <param name="authService">Сервис аутентификации (нужен только для ChatApiClient)</param>
    /// <returns>IChatClient для использования</returns>
    /// <exception cref="ArgumentNullException">Если settings или authService == null</exception>
    public static IChatClient Create(PluginSettings settings, AuthService authService)
    {
        // Both arguments are checked even when DifyChatClient is chosen, which does not use
        // authService.
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        if (authService == null)
        {
            throw new ArgumentNullException(nameof(authService));
        }

        // ChatApiClient is used only when both UseChatApi and IsAuthConfigured hold, since it
        // cannot send without a bearer token; otherwise execution falls through to the Dify
        // client.
        if (settings.UseChatApi)
        {
            if (!settings.IsAuthConfigured)
            {
                PluginLogger.Log("ChatApiBaseUrl задан, но AuthApiBaseUrl не настроен. Используется DifyChatClient как fallback.");
            }
            else
            {
                PluginLogger.Log($"Используется ChatApiClient: {settings.ChatApiBaseUrl}");
                return new ChatApiClient(settings, authService);
            }
        }

        PluginLogger.Log($"Используется DifyChatClient: {settings.ChatMessagesUrl}");
        return new DifyChatClient(settings);
    }
}
