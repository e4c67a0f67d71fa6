using BR.Core;
using BR.Core.Attributes;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Activity returning the remaining token balance for one model. As its description states, a
    /// pay-as-you-go account gets 403, which EnsureSuccessStatusCode turns into an exception and
    /// Execute into Error text.
    /// </summary>
    [ScreenName("Получить остаток токенов GigaChat")]
    [Representation("Получить остаток токенов GigaChat")]
    [Description("Возвращает доступный остаток токенов для каждой из моделей. Метод доступен только при покупке пакетов токенов. Если вы оплачиваете работу с API по схеме pay-as-you-go, запрос вернет ошибку 403 Permission Denied.")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(GetBalanceByModel), "Activities.GigaChatCommunity.GigaChat.png")]
    public class GetBalanceByModel : Activity
    {
        /// <summary>
        /// The client's authorization key (Client Secret) is used to retrieve an access token.
        /// This token is required to authorize API requests.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#body-param-rquid">Access Token</a>
        /// </examples>
        [ScreenName("Access token (SecureString):")]
        [Description("Токен доступа, который можно получить обменяв Client_secret на Access_token")]
        [IsRequired(true)]
        public required System.Security.SecureString AccessToken { get; set; }
        
        /// <summary>
        /// Доступная модель GigaChat.
        /// Модель, для которой требуется получить остаток.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/models#api-models-model">Модели GigaChat и их характеристики</a>
        /// </examples>
        [ScreenName("Модель:")]
        [Description("Модель, для которой требуется получить остаток")]
        [IsRequired(true)]
        public required Models Model { get; set; } = Models.GigaChat;

        /// <summary>
        /// Остаток токенов, доступных с использованием выбранной модели.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/get-balance#param-value">value</a>
        /// </examples>
        [ScreenName("Остаток:")]
        [Description("Доступный остаток токенов для модели")]
        [IsOut(true, false)]
        public required int Balance { get; set; }
        
        /// <summary>
        /// Отправляет GET-запрос для проверки остатка токенов в GigaChat.
        /// </summary>
        /// <exception cref="Exception">Перехватывает и обрабатывает исключения в методе <see cref="GetTokenBalance"/></exception>
        public override void Execute(int? optionID)
        {
            try
            {
                // On any failure Balance is not assigned and keeps its previous value, so Error
                // must be checked before Balance is used.
                Balance = GetTokenBalance();
            }
            catch (Exception ex)
            {
                // Appends, so text from earlier failures on the same instance stays in front.
                Error += $"{ex.Message}\n\n{ex.StackTrace}";
            }
        }
        
        /// <summary>
        /// Проверяет остаток токенов для выбранной модели в GigaChat.
        /// </summary>
        /// <returns>Количество оставшихся токенов для выбранной модели.</returns>
        /// <exception cref="Exception">Возвращает ошибку, если не удалось найти остаток для выбранной модели.</exception>
        public int GetTokenBalance()
        {
            // The enum name, with underscores turned into hyphens, must equal the usage field in
            // the reply. For example, a member named A_B is matched against "A-B".
            var model = Model.ToString().Replace("_", "-");
            var accessToken = new System.Net.NetworkCredential(string.Empty, AccessToken).Password;

            using var httpClient = new HttpClient();

            // Настройка заголовков
            httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Создаем HTTP GET-запрос
            var response = httpClient.GetAsync(
                $"{Settings.ApiUrl}/balance" // URL API
            ).GetAwaiter().GetResult();
            
            response.EnsureSuccessStatusCode();
            
            // Читаем ответ
            var responseJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // The document is disposed at method end. Only an int leaves the method, so no element
            // outlives it.
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // A reply without a balance property throws KeyNotFoundException; a non-array value
            // throws InvalidOperationException.
            var balances = root.GetProperty("balance").EnumerateArray();
            foreach (var balance in balances)
            {
                var usage = balance.GetProperty("usage");
                // Ordinal, case-sensitive comparison. The first matching entry wins and later
                // duplicates are ignored.
                if (usage.GetString() == model)
                {
                    var value = balance.GetProperty("value");
                    // Throws if value is not an integer or lies outside the Int32 range.
                    return value.GetInt32();
                }
            }
            // Reached when no entry matches, including when the balance array is empty.
            throw new Exception($"Модель '{model}' не обнаружена в ответе сервиса!");
        }
        
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }
    }
}
