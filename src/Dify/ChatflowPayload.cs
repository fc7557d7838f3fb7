using System.Collections.Generic;
using Newtonsoft.Json;
using JalriVex.NormiumAutoCAD.Api;

namespace JalriVex.NormiumAutoCAD.Dify;

/// <summary>
/// Payload для запуска Dify Agent workflow.
/// </summary>
public class ChatflowPayload
{
    /// <summary>
    /// Статические входные переменные workflow.
    /// Обычно оставляем пустым — все данные в <see cref="Query"/>.
    /// </summary>
    [JsonProperty("inputs")]
    public Dictionary<string, string> Inputs { get; set; } = new();

    /// <summary>
    /// Сообщение пользователя — называемая {{query}} в Dify.
    /// </summary>
    [JsonProperty("query")]
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// Режим ответа: streaming или blocking.
    /// </summary>
    [JsonProperty("response_mode")]
    public string ResponseMode { get; set; } = "streaming";

    /// <summary>
    /// ID диалога для продолжения истории беседы.
    /// null — новая беседа.
    /// </summary>
    [JsonProperty("conversation_id")]
    public string? ConversationId { get; set; }

    /// <summary>
    /// Идентификатор пользователя для аналитики Dify.
    /// </summary>
    [JsonProperty("user")]
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// Файлы для отправки с сообщением.
    /// Пустой список в текущей версии.
    /// </summary>
    [JsonProperty("files")]
    public List<object> Files { get; set; } = new();
}

/// <summary>
/// Событие SSE-потока от Dify Chatflow API.
/// Поля динамические — сервер может отправлять разные типы событий.
/// </summary>
public class DifyStreamEvent
{
    /// <summary>
    /// Уникальный ID сообщения.
    /// </summary>
    [JsonProperty("message_id")]
    public string? MessageId { get; set; }

    /// <summary>
    /// ID диалога — передаётся в message_end.
    /// </summary>
    [JsonProperty("conversation_id")]
    public string? ConversationId { get; set; }

    /// <summary>
    /// Тип события SSE: "message", "message_end", "ping", "error", "agent_thought", "agent_message".
    /// </summary>
    [JsonProperty("event")]
    public string Event { get; set; } = string.Empty;

    /// <summary>
    /// Кусок текста для события "message".
    /// Frontend должен объединять эти куски в полный ответ.
    /// </summary>
    [JsonProperty("answer")]
    public string? Answer { get; set; }

    /// <summary>
    /// HTTP-статус ответа. Для ошибок — 400 и выше.
    /// </summary>
    [JsonProperty("status")]
    public int Status { get; set; }

    /// <summary>
    /// Код ошибки при событии "error".
    /// </summary>
    [JsonProperty("code")]
    public string? Code { get; set; }

    /// <summary>
    /// Человекочитаемое сообщение об ошибке.
    /// </summary>
    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Дополнительные поля, не вошедшие в статическую модель.
    /// Сериализатор заполняет это автоматически.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object> Extra { get; set; } = new();

    /// <summary>
    /// Является ли событие ошибкой сервера.
    /// </summary>
    public bool IsError => Event == "error" || Status >= 400;

    /// <summary>
    /// Является ли событие текстовым ответом от Dify.
    /// </summary>
    public bool IsMessage => Event == "message" || Event == "agent_message";

    /// <summary>
    /// Является ли событие завершением потока.
    /// </summary>
    public bool IsEnd => Event == "message_end";
}

/// <summary>
/// Сборщик payload для chatflow-запроса к внутреннему /api/chat.
/// </summary>
public class ChatPayloadBuilder
{
    /// <summary>
    /// Построить chatflow-запрос к /api/chat.
    /// </summary>
    public ChatRequestPayload Build(
        string userQuery,
        string? conversationId = null,
        string userId = "autocad_user",
        string? projectId = null,
        string? projectName = null)
    {
        // The null check keeps Query from being null even when a null string is passed in.
        return new ChatRequestPayload
        {
            Inputs = new Dictionary<string, string>(),
            Query = userQuery ?? string.Empty,
            ConversationId = string.IsNullOrWhiteSpace(conversationId) ? null : conversationId,
            UserId = userId,
            Files = new List<object>(),
            ProjectId = projectId,
            ProjectName = projectName,
            RevitData = new ChatRevitData(),
            GatewayInputs = new Dictionary<string, object>(),
            KnowledgeBase = "norms",
            Client = "autocad"
        };
    }
}
