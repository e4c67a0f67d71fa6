using BR.Core;
using BR.Core.Attributes;
using System;
using System.Text.Json;
using System.Net.Http;

namespace Activities.GigaChatCommunity
{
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
