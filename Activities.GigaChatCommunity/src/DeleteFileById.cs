using BR.Core;
using BR.Core.Attributes;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Activity that deletes one stored file by its id. Failures never escape Execute; they end up
    /// as text in Error.
    /// </summary>
    [ScreenName("Удалить файл из GigaChat")]
    [Representation("Удалить файл из GigaChat")]
    [Description("Удаляет файл по указанному идентификатору в GigaChat.")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(DeleteFileById), "Activities.GigaChatCommunity.GigaChat.png")]
    public class DeleteFileById : Activity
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
        /// Заголовок, содержащий персональный идентификатор пользователя из настроек API.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/delete-file#param-x-client-id">x-client-id</a>
        /// </examples>
        [ScreenName("Client ID:")]
        [Description("Персональный идентификатор пользователя из настроек API.")]
        [IsRequired(true)]
        public required string ClientID { get; set; }

        /// <summary>
        /// Отправляет POST-запрос для удаления файла GigaChat и обрабатывает результат.
        /// </summary>
        /// <exception cref="Exception">Перехватывает и обрабатывает исключения в методе <see cref="DeleteFile"/></exception>
        public override void Execute(int? optionID)
        {
            try
            {
                // DeleteFile escapes FileId with Uri.EscapeDataString, so an id containing '/' or
                // spaces stays a single path segment.
                DeleteFile();
            }
            catch (Exception ex)
            {
                // This appends rather than assigns. On a fresh instance Error is null, so it
                // becomes just this text; repeated failures on the same instance accumulate.
                Error += $"{ex.Message}\n\n{ex.StackTrace}";
            }
        }
        
        /// <summary>
        /// Отправляет POST-запрос для удаления файла <see cref="FileId"/> в GigaChat.
        /// </summary>
        public void DeleteFile()
        {
            // The SecureString is unwrapped into a plain string because the Authorization header
            // takes text.
            var accessToken = new System.Net.NetworkCredential(string.Empty, AccessToken).Password;

            // A new client is created per call and disposed when DeleteFile returns; the body is
            // read before that.
            using var httpClient = new HttpClient();
            
            // Настройка заголовков
            httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessToken);
            // Unlike the file listing, deletion also sends the X-Client-ID header taken from
            // ClientID.
            httpClient.DefaultRequestHeaders.Add("X-Client-ID", ClientID);
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Формирование URL
            string url = $"{Settings.ApiUrl}/files/{Uri.EscapeDataString(FileId)}/delete";
            
            // Создаем HTTP POST-запрос
            var response = httpClient.PostAsync(
                url,
                new StringContent("") // Пустое тело запроса
            ).GetAwaiter().GetResult();
            
            // A non-success status throws HttpRequestException here, so Response keeps its
            // previous value and only Error changes.
            response.EnsureSuccessStatusCode();
            
            // Читаем ответ
            var responseJson = response.Content.ReadAsStringAsync().Result;
            // Clone detaches the element from the JsonDocument so Response stays readable after
            // this method. A non-JSON body throws JsonException.
            Response = JsonDocument.Parse(responseJson).RootElement.Clone();
        }

        /// <summary>
        /// Идентификатор файла, который требуется удалить.
        /// </summary>
        [ScreenName("ID файла:")]
        [Description("Идентификатор файла для удаления")]
        [IsRequired(true)]
        public required string FileId { get; set; }

        /// <summary>JSON-ответ с результатом удаления</summary>
        [ScreenName("Результат:")]
        [Description("JSON-ответ с результатом удаления")]
        [IsOut(true, false)]
        public required JsonElement Response { get; set; }

        /// <summary>
        /// Stays null after a successful call on a fresh instance; Execute never clears it.
        /// </summary>
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }
    }
}
