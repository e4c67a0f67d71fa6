using BR.Core;
using BR.Core.Attributes;
using System;
using System.Text.Json;
using System.Net.Http;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Адреса сервиса GigaChat: из переменных окружения GIGACHAT_AUTH_URL и GIGACHAT_API_URL,
    /// по умолчанию адреса самого сервиса.
    /// </summary>
    public static class Settings
    {
        public static string AuthUrl => Environment.GetEnvironmentVariable("GIGACHAT_AUTH_URL") ?? "https://ngw.devices.sberbank.ru:9443/api/v2/oauth";

        public static string ApiUrl => Environment.GetEnvironmentVariable("GIGACHAT_API_URL") ?? "https://gigachat.devices.sberbank.ru/api/v1";
    }

    // Enum для выбора модели
    public enum Models
    {
        /// <summary>
        /// Underlying values follow declaration order: GigaChat 0, GigaChat_Pro 1, GigaChat_Max 2.
        /// </summary>
        GigaChat,
        GigaChat_Pro,
        GigaChat_Max
    }
    // Enum для выбора scopes
    public enum Scopes
    {
        GIGACHAT_API_PERS,
        GIGACHAT_API_B2B,
        GIGACHAT_API_CORP
    }
}
