using BR.Core;
using BR.Core.Attributes;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Activity that lists stored files and returns the raw JSON reply. Only the bearer token is
    /// sent, with no client id header.
    /// </summary>
    [ScreenName("Получить список доступных файлов в GigaChat")]
    [Representation("Получить список доступных файлов в GigaChat")]
    [Description("Возвращает массив объектов с данными доступных файлов.")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(GetAvailableFiles), "Activities.GigaChatCommunity.GigaChat.png")]
    public class GetAvailableFiles : Activity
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
        /// Отправляет GET-запрос для получения списка файлов GigaChat и обрабатывает результат.
        /// </summary>
        /// <exception cref="Exception">Перехватывает и обрабатывает исключения в методе <see cref="GetFiles"/></exception>
        public override void Execute(int? optionID)
        {
            try
            {
                GetFiles();
            }
            catch (Exception ex)
            {
                // Appends the message and stack trace. On a fresh instance Error is null, so the
                // result is just this text.
                Error += $"{ex.Message}\n\n{ex.StackTrace}";
            }
        }
        
        /// <summary>
        /// Выполняет GET-запрос к API GigaChat для получения списка доступных файлов.
        /// </summary>
        public void GetFiles()
        {
            var accessToken = new System.Net.NetworkCredential(string.Empty, AccessToken).Password;

            // A new client is created per call and disposed at method end, after the body has been
            // read.
            using var httpClient = new HttpClient();
            
            // Настройка заголовков
            httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Создаем HTTP GET-запрос
            var response = httpClient.GetAsync(
                $"{Settings.ApiUrl}/files" // URL API
            ).GetAwaiter().GetResult();
            
            // Any non-success status throws here and leaves Response unchanged; Execute turns it
            // into Error text.
            response.EnsureSuccessStatusCode();
            
            // Читаем ответ
            var responseJson = response.Content.ReadAsStringAsync().Result;
            // The reply is passed on as is, with no shape checks beyond being valid JSON. Clone
            // keeps the element usable independently of the JsonDocument.
            Response = JsonDocument.Parse(responseJson).RootElement.Clone();
        }

        /// <summary>JSON-ответ с информацией о файлах</summary>
        [ScreenName("Результат:")]
        [Description("JSON-ответ с информацией о файлах")]
        [IsOut(true, false)]
        public required JsonElement Response { get; set; }
        
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }
    }
}
