using BR.Core;
using BR.Core.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Activities.GigaChatCommunity
{
    #region Вспомогательные классы для подсчёта токенов

    /// <summary>Результат подсчёта одного элемента.</summary>
    public class TokenCountResult
    {
        /// <summary>Тип объекта. Всегда "tokens".</summary>
        [JsonPropertyName("object")]
        public string ObjectType { get; set; } = "tokens";

        /// <summary>Количество токенов в строке.</summary>
        [JsonPropertyName("tokens")]
        public int Tokens { get; set; }

        /// <summary>Количество символов в строке.</summary>
        [JsonPropertyName("characters")]
        public int Characters { get; set; }
    }

    /// <summary>Ответ сервиса на запрос подсчёта токенов.</summary>
    public class TokenCountResponse
    {
        /// <summary>Список результатов подсчёта по каждой строке.</summary>
        public List<TokenCountResult> Results { get; set; } = new();

        /// <summary>Суммарное количество токенов по всем строкам.</summary>
        public int TotalTokens => Results.Sum(r => r.Tokens);
    }

    /// <summary>Запрос к сервису подсчёта токенов.</summary>
    public class TokenCountRequest
    {
        /// <summary>Модель для подсчёта токенов.</summary>
        [JsonPropertyName("model")]
        public string Model { get; set; } = "GigaChat";

        /// <summary>Список строк для подсчёта токенов.</summary>
        [JsonPropertyName("input")]
        public string[] Input { get; set; } = Array.Empty<string>();
    }

    #endregion

    /// <summary>
    /// Activity that sums token counts over a list of strings for one model. Unlike the other
    /// activities, Error is overwritten rather than appended, and it is cleared on success.
    /// </summary>
    [ScreenName("Подсчитать количество токенов в запросе GigaChat")]
    [Representation("Подсчитать количество токенов в запросе GigaChat")]
    [Description("Возвращает объект с информацией о количестве токенов, подсчитанных заданной моделью в строках. Строки передаются в списке")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(GetTokensCountByModel), "Activities.GigaChatCommunity.GigaChat.png")]
    public class GetTokensCountByModel : BR.Core.Activity
    {
        [ScreenName("Access token (SecureString):")]
        [Description("Токен доступа, который можно получить обменяв Client_secret на Access_token")]
        [IsRequired(true)]
        public required System.Security.SecureString AccessToken { get; set; }

        /// <summary>
        /// Модель, для которой требуется подсчитать количество токенов.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/models#api-model_value">Модели GigaChat и их характеристики</a>
        /// </examples>
        [ScreenName("Модель:")]
        [Description("Модель, для которой требуется получить остаток")]
        [IsRequired(true)]
        public required Models Model { get; set; } = Models.GigaChat;

        /// <summary>
        /// Строки, для которых требуется подсчитать количество токенов.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-tokens-count#body-param-input">input</a>
        /// </examples>
        [ScreenName("Список строк:")]
        [Description("Список строк для запроса")]
        [IsRequired(true)]
        public required List<string> Input { get; set; }

        /// <summary>
        /// Суммарное количество токенов по всем строкам.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-tokens-count#response-body-param-tokens">Number of tokens</a>
        /// </examples>
        [ScreenName("Количество токенов:")]
        [Description("Количество токенов суммарно")]
        [IsOut(true, false)]
        public int TokensCount { get; set; }

        /// <summary>
        /// Отправляет POST-запрос для подсчёта токенов в GigaChat и обрабатывает результат.
        /// </summary>
        public override void Execute(int? optionID)
        {
            try
            {
                Error = null;
                // A null result means a failure already described in Error; it becomes 0.
                TokensCount = GetTokensCount() ?? 0;
                // A total of 0 also counts as failure, for example with an empty Input list. Text
                // set by GetTokensCount is kept; otherwise the generic message is used.
                Error = TokensCount > 0
                    ? null
                    : Error ?? "Не удалось получить токены";
            }
            catch (Exception ex)
            {
                // Replaces any earlier text. A null Input fails at ToArray and lands here.
                Error = $"{ex.Message}\n{ex.StackTrace}";
                TokensCount = 0;
            }
        }

        /// <summary>
        /// Подсчитывает количество токенов для заданной модели в GigaChat.
        /// </summary>
        /// <returns>Суммарное количество токенов по всем строкам или null при ошибке.</returns>
        private int? GetTokensCount()
        {
            // Same name rule as the balance activity: underscores become hyphens, and no version
            // suffix is added.
            var model = Model.ToString().Replace("_", "-");

            // Anonymous type with lowercase member names, so the default serializer emits "model"
            // and "input" without a naming policy.
            var tokenCountRequest = new
            {
                model = model,
                input = Input.ToArray()
            };

            using var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer", new System.Net.NetworkCredential(string.Empty, AccessToken).Password);

            var content = new StringContent(
                JsonSerializer.Serialize(tokenCountRequest),
                Encoding.UTF8,
                "application/json");

            var response = httpClient.PostAsync(
                $"{Settings.ApiUrl}/tokens/count",
                content).GetAwaiter().GetResult();

            // Non-success statuses are reported by code and reason phrase instead of throwing; the
            // body is not read.
            if (!response.IsSuccessStatusCode)
            {
                Error = $"Ошибка {(int)response.StatusCode}: {response.ReasonPhrase}";
                return null;
            }

            var responseString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            try
            {
                // The reply is expected to be a JSON array with one entry per input string. Any
                // other root shape throws JsonException, which is handled below.
                var results = JsonSerializer.Deserialize<List<TokenCountResult>>(responseString);
                // For example, counts of 3 and 5 give 8. A literal null reply yields null here,
                // which Execute reports with the generic message.
                return results?.Sum(r => r.Tokens);
            }
            catch (JsonException ex)
            {
                Error = $"Ошибка формата ответа: {ex.Message}";
                return null;
            }
        }
        
        /// <summary>Текст ошибки при выполнении.</summary>
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }
    }
}
