using BR.Core;
using BR.Core.Attributes;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Activity that exchanges the authorization key for an access token and its expiry time.
    /// Failures inside GetAccessToken are written to Error and leave both outputs unchanged.
    /// </summary>
    [ScreenName("Получить токен авторизации GigaChat")]
    [Representation("Получить токен авторизации GigaChat")]
    [Description("Активность выполняет запрос на получение токена авторизации")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(TokenHandler), "Activities.GigaChatCommunity.GigaChat.png")]
    public class TokenHandler : Activity
    {
        #region Фильтры
        /// <summary>
        /// Область видимости API задаёт, какие возможности разрешено использовать по запросу.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#param-scope">Scope</a>
        /// </examples>
        [ScreenName("Scope:")]
        [Description("Указывает к какой версии API выполняется запрос")]
        [IsRequired(true)]
        public required Scopes Scope { get; set; } = Scopes.GIGACHAT_API_PERS;
        #endregion

        /// <summary>
        /// The client's authorization key (Client Secret) is used to retrieve an access token.
        /// This token is required to authorize API requests.
        /// </summary>
        [ScreenName("Authorization key (SecureString):")]
        [Description("Токен авторизации — строка, полученная в результате кодирования в Base64 клиентского идентификатора (Client ID) и ключа (Client Secret) API.\nДля его получения:\n1.Откройте проект GigaChat API в личном кабинете Studio.\n2.В левой панели выберите раздел Настройки API.\n3.Нажмите кнопку Получить ключ.")]
        [IsRequired(true)]
        public required System.Security.SecureString ClientSecret { get; set; }


        /// <summary>
        /// The API issues an access token that is required to authorize each data request.
        /// The Access token is valid for 30 minutes. Each new request must include a valid access token.
        /// We recommend using a new access token for each request or obtaining a new token in cases where the current one has expired.
        /// We do not recommend using a single token for multiple API requests within 30 minutes.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#response-body-param-access_token">Access_token</a>
        /// </examples>
        [ScreenName("Access token (SecureString):")]
        [Description("Возвращает токен доступа для авторизации запросов к API. Токен доступа действителен в течение 30 минут.\nЗапросы на получение токена можно отправлять до 10 раз в секунд")]
        [IsOut(true, false)]
        public required System.Security.SecureString AccessToken { get; set; }
        
        ///<summary>
        /// Момент времени, после которого токен перестанет быть действительным
        ///</summary>
        ///<examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#response-body-param-expires_at">Expires_at</a>
        ///</examples>
        [ScreenName("Время действия токена:")]
        [Description("Момент времени, после которого токен перестанет быть действительным")]
        [IsOut(true, false)]
        public required DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Collects text from both GetAccessToken and Execute within one run; stays null on
        /// success.
        /// </summary>
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }

        /// <summary>Результат обмена авторизационного ключа на токен доступа</summary>
        private class TokenResponse
        {
            /// <summary>
            /// The API issues an access token that is required to authorize each data request.
            /// The Access token is valid for 30 minutes. Each new request must include a valid access token.
            /// We recommend using a new access token for each request or obtaining a new token in cases where the current one has expired.
            /// We do not recommend using a single token for multiple API requests within 30 minutes.
            /// </summary>
            /// <examples>
            /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#response-body-param-access_token">Access_token</a>
            /// </examples>
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; }
            
            /// <summary>
            /// Момент времени, после которого токен перестанет быть действительным
            /// </summary>
            /// <examples>
            /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-token#response-body-param-expires_at">Expires_at</a>
            /// </examples>
            [JsonPropertyName("expires_at")]
            public long ExpiresAt { get; set; }
            
            /// <summary>
            /// Момент времени, после которого токен перестанет быть действительным (конвертированный)
            /// </summary>
            [JsonIgnore]
            public DateTime ExpiresAtDateTime { get; set; }
        }

        /// <summary>
        /// Выполняет POST-запрос для получения токена авторизации и сохраняет его в переменные.
        /// </summary>
        /// <exception cref="Exception">Перехватывает и обрабатывает исключения в методе <see cref="GetAccessToken"/>.</exception>
        public override void Execute(int? optionID)
        {
            try
            {
                // Returns null for a non-success status or a transport failure, each already
                // recorded in Error. Other exceptions, such as malformed JSON, reach the catch
                // below.
                TokenResponse tokenResponse = GetAccessToken(ClientSecret);
                
                // With a null result the outputs keep their previous values, so callers must check
                // Error rather than AccessToken.
                if (tokenResponse != null)
                {
                    // If the reply has no access_token, the string is null and
                    // ConvertToSecureString throws; the catch below records that.
                    AccessToken = ConvertToSecureString(tokenResponse.AccessToken);
                    ExpiresAt = tokenResponse.ExpiresAtDateTime;
                }
            }
            catch (Exception ex)
            {
                // Appends, so text already written by GetAccessToken in the same run stays in
                // front of the exception text.
                Error += $"{ex.Message}\n\n{ex.StackTrace}";
            }
        }

        /// <summary>
        /// Получает access token из авторизационного ключа (Client Secret) с использованием сгенерированного RQUID.
        /// </summary>
        /// <param name="clientSecret">Авторизационный ключ (Client Secret) в формате SecureString.</param>
        /// <returns>Объект TokenResponse содержащий информацию о токене доступа и дате истечения срока действия.</returns>
        private TokenResponse GetAccessToken(System.Security.SecureString clientSecret)
        {
            var secret = new System.Net.NetworkCredential(string.Empty, clientSecret).Password;
            // A fresh GUID per call, so every token request carries its own RqUID.
            var rquid = Guid.NewGuid().ToString();
            
            using var httpClient = new HttpClient();

            // Установка заголовков для запроса
            httpClient.DefaultRequestHeaders.Add("RqUID", rquid);
            // The authorization key is Base64 of the client id and secret, so it goes into the
            // Authorization header as given, under the Basic scheme.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", secret);

            // Содержимое тела POST-запроса
            var requestBody = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("scope", Scope.ToString())
            });

            // The form body sends the Scopes enum name verbatim as scope, with no
            // underscore-to-hyphen change, for example GIGACHAT_API_PERS. Only
            // HttpRequestException is handled in this block; JSON errors propagate to Execute.
            try
            {
                // Выполнение POST-запроса
                var response =  httpClient.PostAsync(Settings.AuthUrl, requestBody).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    // Чтение JSON-ответа
                    var jsonResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Добавляем опции для десериализации
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    
                    // Case-insensitive matching also accepts keys cased differently from the
                    // attributes. A JSON null body yields null, which is returned as is.
                    var token = JsonSerializer.Deserialize<TokenResponse>(jsonResponse, options);
                    if (token != null)
                    {
                        // expires_at is read as Unix milliseconds and converted to the host's
                        // local time, so ExpiresAt depends on the robot machine's time zone. For
                        // example, two values 1 800 000 apart are 30 minutes apart.
                        token.ExpiresAtDateTime = DateTimeOffset.FromUnixTimeMilliseconds(token.ExpiresAt).LocalDateTime;
                    }

                    return token; // Возвращаем десериализованный объект
                }
                else
                {
                    // Only the status code is recorded; the reply body is not read.
                    Error += $"HTTP Error: {response.StatusCode}";
                    return null;
                }
            }
            catch (HttpRequestException e)
            {
                Error += "Ошибка запроса: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Конвертирует входную строку <paramref name="input"/> в формат <see cref="System.Security.SecureString"/>
        /// </summary>
        /// <param name="input">строка с токеном доступа.</param>
        /// <returns>конвертированные в формат <see cref="System.Security.SecureString"/> входящие данные <paramref name="input"/></returns>
        private System.Security.SecureString ConvertToSecureString(string input)
        {
            // Characters are copied one by one; an empty token gives an empty SecureString.
            System.Security.SecureString secureToken = new System.Security.SecureString();
            foreach (char c in input)
                secureToken.AppendChar(c);
            // Made read-only after filling, so consumers of AccessToken cannot append to it or
            // clear it.
            secureToken.MakeReadOnly();
            return secureToken;
        }
    }
}
