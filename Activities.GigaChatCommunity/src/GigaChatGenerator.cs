using BR.Core;
using BR.Core.Attributes;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Activities.GigaChatCommunity
{
    /// <summary>
    /// Activity that sends one chat-completion request built from an optional system prompt, a
    /// required user prompt and at most one stored attachment id. It exposes the first answer, the
    /// total token count and the raw reply.
    /// </summary>
    [ScreenName("Запрос на генерацию GigaChat")]
    [Representation("Запрос на генерацию GigaChat")]
    [Description("Возвращает ответ модели, сгенерированный на основе переданных сообщений.\nПри генерации ответа модель может учитывать текстовые докуметы и изображения, сохраненные в хранилище.")]
    [BR.Core.Attributes.Path("Custom activities.Модели.GigaChat")]
    [BR.Core.Attributes.ImageAttribute(typeof(GigaChatGenerator), "Activities.GigaChatCommunity.GigaChat.png")]
    public class GigaChatGenerator : BR.Core.Activity
    {
        [ScreenName("Access token (SecureString):")]
        [Description("Токен доступа, который можно получить обменяв Client_secret на Access_token")]
        [IsRequired(true)]
        public required System.Security.SecureString AccessToken { get; set; }

        /// <summary>
        /// Заголовок, содержащий персональный идентификатор пользователя из настроек API.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#header-param-x-client-id">x-client-id</a>
        /// </examples>
        [ScreenName("Client ID:")]
        [Description("Персональный идентификатор пользователя из настроек API.")]
        [IsRequired(true)]
        public required string ClientID { get; set; }

        /// <summary>
        /// Доступная модель GigaChat.
        /// Модель, для которой требуется получить остаток.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/models#api-model_value">Модели GigaChat и их характеристики</a>
        /// </examples>
        [ScreenName("Модель:")]
        [Description("Модель, для которой требуется получить остаток")]
        public required Models Model { get; set; } = Models.GigaChat;

        /// <summary>
        /// Cистемный промпт, который задает роль модели, например, должна модель отвечать как академик или как школьник.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#body-param-messages">Messages</a>
        /// </examples>
        [ScreenName("System prompt:")]
        [Description("Cистемный промпт, который задает роль модели, например, должна модель отвечать как академик или как школьник")]
        [IsRequired(true)]
        public string SystemPrompt { get; set; } = "Ты эксперт по искусству";

        /// <summary>
        /// Сообщение пользователя.
        /// В сообщении можно просить модель дать ответ на вопрос, сгенерировать текст или изображение.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#body-param-messages">Messages</a>
        /// </examples>
        [ScreenName("User prompt:")]
        [Description("Сообщение пользователя")]
        [IsRequired(true)]
        public string UserPrompt { get; set; } = "Расскажи о творчестве Ван Гога";

        /// <summary>
        /// Температура выборки. Чем выше значение, тем более случайным будет ответ модели.
        /// </summary>
        [ScreenName("Temperature")]
        [Description("Температура выборки. Чем выше значение, тем более случайным будет ответ модели.\nПри значениях температуры больше двух, набор токенов в ответе модели может отличаться избыточной случайностью.")]
        [IsRequired(true)]
        public double Temperature { get; set; } = 0.7;

        /// <summary>
        /// Максимальное количество токенов, которые будут использованы для создания ответов.
        /// </summary>
        [ScreenName("Max_tokens")]
        [Description("Максимальное количество токенов, которые будут использованы для создания ответов.")]
        [IsRequired(true)]
        public int MaxTokens { get; set; } = 1024;

        /// <summary>
        /// Идентификатор файла из хранилища.
        /// 
        /// Одновременно можно использовать только один документ.
        /// 
        /// Доступные форматы документов: doc, docx, pdf, txt, rtf, ppt, pptx, и т.п.
        /// 
        /// Максимальный размер документа, который может содержать 15000 токенов — 10 Мбайт.При этом если документа меньшего размера будет недостаточно для запрашиваемых действий, модель вернет ответ в зависимости от настроек профиля.По умолчанию:
        /// - GigaChat версии Lite вернет ответ << Я не нашел информацию по вашему запросу.>>;
        /// - GigaChat Pro вернет ответ, который может содержать придуманные(недостоверные) сведения - актуальность такого ответа требует проверки.
        /// 
        /// Входящие документы автоматически конвертируются в текст.Картинки в документе не извлекаются.
        /// 
        /// Если использовать вместе с документом запросы, на которые обычно отвечает генеративная модель: "Сгенерируй...", "Нарисуй..." и т.п.пользователь получает пример запрашиваемого действия и текст, извлеченный из документа.
        /// Пример запроса: "Сгенерируй сообщение по образцу прикрепленного документа 41.pdf".Пользователь получит пример сообщения из файла, которое является обучающим примером.
        /// Корректный пример запроса: "На основе файла 41.pdf сгенерируй новое сообщение", - пользователь получит ответ относительно новости из файла.
        /// 
        /// При отправке изображений в GigaChat они преобразуются в токены. Количество токенов после преобразования зависит от размера и разрешения изображения.
        /// 
        /// Максимальное количество токенов, которые могут быть потрачены на обработку изображения — 1792.Для повышения доступности сервиса GigaChat для всех изображений устанавливается автоматическое масштабирование до разрешения 448x448 с сохранением пропорций - длинная сторона будет уменьшена до 448 пикселей с сохранением изначального соотношения сторон, а короткая - дополнена пробелами до 448 пикселей.
        /// 
        /// Токены из файлов данных распределяются между моделями автоматически - по возможности обрабатывается весь объем информации из загруженных файлов.Модели вернут ответ в соответствии со своими возможностями с учетом лимита входных токенов.
        /// 
        /// 4096 входных токенов GigaChat Lite- размер одного документа 10 Мб, распределение токенов зависит от файла.
        /// 15900 входных токенов GigaChat Pro - вы можете прикрепить один документ размером до 10 Мб, распределение токенов зависит от файла.
        /// 128000 входных токенов GigaChat Max - вы можете прикрепить один документ размером до 10 Мб, распределение токенов зависит от файла.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#param-attachments">Attachments</a>
        /// </examples>
        [ScreenName("Attachments")]
        [Description("Идентификатор файла из хранилища\nОдновременно можно использовать только один документ.При отправке изображений в GigaChat они преобразуются в токены. Количество токенов после преобразования зависит от размера и разрешения изображения.\nМаксимальное количество токенов, которые могут быть потрачены на обработку изображения — 1792.")]
        public string AttachmentId { get; set; }

        /// <summary>
        /// Ответ модели.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#response-body-param-choices-message-content">Choices/message/content</a>
        /// </examples>
        [ScreenName("Ответ модели:")]
        [Description("Результат генерации.")]
        [IsOut(true, false)]
        public string Content { get; set; }

        /// <summary>
        /// Количество токенов в ответе модели.
        /// </summary>
        /// <examples>
        /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#response-body-param-usage-precached_prompt_tokens">Usage/precached_prompt_tokens</a>
        /// </examples>
        [ScreenName("Списано токенов:")]
        [Description("Общее число токенов, подлежащих тарификации, после вычитания кэшированных токенов")]
        [IsOut(true, false)]
        public int TotalTokens { get; set; }

        /// <summary>
        /// Ответ сервис в json.
        /// </summary>
        [ScreenName("Ответ сервиса:")]
        [Description("Ответ сервиса в json")]
        [IsOut(true, false)]
        public JsonElement Response { get; set; }

        /// <summary>
        /// Holds failure text and stays null after a successful call on a fresh instance. Failures
        /// append to it.
        /// </summary>
        [ScreenName("Ошибка:")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true, false)]
        public string Error { get; set; }

        /// <summary>
        /// Выполняет POST-запрос к API GigaChat для генерации ответа на основе
        /// переданных сообщений и обрабатывает полученный результат.
        /// </summary>
        /// <exception cref="Exception">Перехватывает и обрабатывает исключения в методе <see cref="ValidateInputs"/>, <see cref="SendChatRequest"/>.</exception>
        public override void Execute(int? optionID)
        {
            try
            {
                Response = default;
                ValidateInputs();
                // Validation runs first, so a blank user prompt fails without any network call.
                var response = SendChatRequest();
                // Only the first choice is read. An empty or missing choices list leaves Content
                // null without reporting an error.
                Content = response.Choices?.FirstOrDefault()?.Message?.Content;
                // The null-conditionals are needed despite the default instances: a reply with
                // "usage": null or "choices": null deserializes those properties to null.
                TotalTokens = response.Usage?.TotalTokens ?? 0;
            }
            catch (Exception ex)
            {
                // Appends. Response is reset only at the start of the run, so if this run stored it
                // before the failure, it still holds the service reply for diagnosis.
                Error += $"{ex.Message}\n{ex.StackTrace}";
                // Outputs are cleared so a failed run never shows an answer left over from an
                // earlier run of the same instance.
                Content = null;
                TotalTokens = 0;
            }
        }

        /// <summary>
        /// Выполняет проверку корректности входных данных перед отправкой запроса в API GigaChat.
        /// </summary>
        /// <exception cref="ArgumentException">Перехватывает и обрабатывает исключения в методе <see cref="Execute"/>.</exception>
        private void ValidateInputs()
        {
            // Only the user prompt is checked. A blank system prompt is allowed and simply left
            // out of the messages.
            if (string.IsNullOrWhiteSpace(UserPrompt))
                throw new ArgumentException("Запрос пользователя обязателен");
        }
        
        /// <summary>
        /// Отправляет запрос в API GigaChat для генерации чат-ответа и обрабатывает его результат.
        /// </summary>
        /// <returns>Объект <see cref="ChatResponse"/> с результатами генерации.</returns>
        private ChatResponse SendChatRequest()
        {
            // A new client is created per request and disposed when this method returns; the body
            // is read inside that scope.
            using var httpClient = new HttpClient();
            
            // The SecureString is unwrapped here because the header needs plain text.
            httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", new System.Net.NetworkCredential("", AccessToken).Password);
            httpClient.DefaultRequestHeaders.Add("X-Client-ID", ClientID);

            // For example, Models.GigaChat becomes "GigaChat:latest". Underscores in the enum name
            // are turned into hyphens before the suffix is added.
            var request = new ChatRequest
            {
                Model = Model.ToString().Replace("_", "-") + ":latest",
                Temperature = Temperature,
                MaxTokens = MaxTokens,
                Messages = BuildMessages()
            };

            // An error reply is parsed and kept in Response, then its status throws, so the
            // failure lands in Error.
            var response = SendRequest(httpClient, request);
            
            var responseJson = response.Content.ReadAsStringAsync().Result;
            
            // Stored before the typed parse, so the raw reply survives even if deserialization
            // below fails. A non-JSON body throws here instead.
            Response = JsonDocument.Parse(responseJson).RootElement.Clone();
            response.EnsureSuccessStatusCode();
            
            // Keys are matched through the JsonPropertyName attributes on the response classes,
            // because the default options compare names case-sensitively.
            return JsonSerializer.Deserialize<ChatResponse>(responseJson)!;
        }
        
        /// <summary>
        /// Создает список сообщений для отправки в API GigaChat,
        /// включая системные указания, пользовательские запросы и вложения.
        /// </summary>
        /// <returns>Список объектов <see cref="ChatMessage"/>, готовых для отправки в запросе.</returns>
        private List<ChatMessage> BuildMessages()
        {
            var messages = new List<ChatMessage>();
            
            // The system message, when present, must come first. A blank one is omitted rather
            // than sent empty.
            if (!string.IsNullOrWhiteSpace(SystemPrompt))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = SystemPrompt,
                });
            }
            
            // The user message is always added and is always the last message in the list.
            messages.Add(new ChatMessage { 
                Role = "user", 
                Content = UserPrompt,
            });
            
            // Only one id is ever sent. It is placed on the user message, which is last at this
            // point, so this step must run after that message is added.
            if (!string.IsNullOrWhiteSpace(AttachmentId))
            {
                messages.Last().Attachments = new string[] { AttachmentId };
            }

            return messages;
        }
        
        /// <summary>
        /// Отправляет POST-запрос в API GigaChat для генерации ответа.
        /// </summary>
        /// <param name="client">Экземпляр <see cref="HttpClient"/>, используемый для отправки запроса.</param>
        /// <param name="request">Объект <see cref="ChatRequest"/>, содержащий параметры запроса и сообщения.</param>
        /// <returns>Объект <see cref="HttpResponseMessage"/> с ответом сервера.</returns>
        private HttpResponseMessage SendRequest(HttpClient client, ChatRequest request)
        {
            // The camel-case policy names the request properties that carry no attribute.
            // MaxTokens and Attachments keep their explicit names, and null values are dropped, so
            // a message without attachments has no attachments key at all.
            var json = JsonSerializer.Serialize(request, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });
            
            // Task.Result wraps transport failures in AggregateException, so Error then starts
            // with that wrapper's message rather than the inner one.
            return client.PostAsync(
                $"{Settings.ApiUrl}/chat/completions",
                new StringContent(json, Encoding.UTF8, "application/json")
            ).Result;
        }

        #region Request classes
        /// <summary>
        /// Request body; it is serialized only through the options in SendRequest.
        /// </summary>
        private class ChatRequest
        {
            public string Model { get; set; } = "";
            public double Temperature { get; set; }
            [JsonPropertyName("max_tokens")]
            public int MaxTokens { get; set; }
            public List<ChatMessage> Messages { get; set; } = new();
        }

        private class ChatMessage
        {
            /// <summary>
            /// Роль отправителя сообщения.
            /// Значение модели.
            /// Текст сообщения.
            /// Значение будет сформировано в соответствии с указаниями модели.
            /// При отправке данных в формате изображения в данном свойстве будет находиться зашифрованное содержимое изображения.
            /// </summary>
            /// <examples>
            /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#response-body-param-choices-message-content">Choices/message/content</a>
            /// </examples>
            public string Role { get; set; } = "user";
            public string Content { get; set; } = "";

            /// <summary>
            /// Массив идентификаторов его вложений.
            /// При использовании у предыдущего сообщения role = assistant вложение будет преобразовано в content.
            /// При тяжёлых запросах есть вероятность возникновения ошибок.
            /// Рекомендуется использовать свойство только для вложений.
            /// 
            /// Одновременно можно использовать только один документ.
            /// 
            /// Доступные форматы документов: doc, docx, pdf, txt, rtf, ppt, pptx, и т.п.
            /// 
            /// Максимальный размер документа, который может содержать 15000 токенов — 10 Мбайт.При этом если документа меньшего размера будет недостаточно для запрашиваемых действий, модель вернет ответ в зависимости от настроек профиля.По умолчанию:
            /// - GigaChat версии Lite вернет ответ << Я не нашел информацию по вашему запросу.>>;
            /// - GigaChat Pro вернет ответ, который может содержать придуманные(недостоверные) сведения - актуальность такого ответа требует проверки.
            /// 
            /// Входящие документы автоматически конвертируются в текст.Картинки в документе не извлекаются.
            /// 
            /// Если использовать вместе с документом запросы, на которые обычно отвечает генеративная модель: "Сгенерируй...", "Нарисуй..." и т.п.пользователь получает пример запрашиваемого действия и текст, извлеченный из документа.
            /// Пример запроса: "Сгенерируй сообщение по образцу прикрепленного документа 41.pdf".Пользователь получит пример сообщения из файла, которое является обучающим примером.
            /// Корректный пример запроса: "На основе файла 41.pdf сгенерируй новое сообщение", - пользователь получит ответ относительно новости из файла.
            /// 
            /// При отправке изображений в GigaChat они преобразуются в токены. Количество токенов после преобразования зависит от размера и разрешения изображения.
            /// 
            /// Максимальное количество токенов, которые могут быть потрачены на обработку изображения — 1792.Для повышения доступности сервиса GigaChat для всех изображений устанавливается автоматическое масштабирование до разрешения 448x448 с сохранением пропорций - длинная сторона будет уменьшена до 448 пикселей с сохранением изначального соотношения сторон, а короткая - дополнена пробелами до 448 пикселей.
            /// 
            /// Токены из файлов данных распределяются между моделями автоматически - по возможности обрабатывается весь объем информации из загруженных файлов.Модели вернут ответ в соответствии со своими возможностями с учетом лимита входных токенов.
            /// 
            /// 4096 входных токенов GigaChat Lite- размер одного документа 10 Мб, распределение токенов зависит от файла.
            /// 15900 входных токенов GigaChat Pro - вы можете прикрепить один документ размером до 10 Мб, распределение токенов зависит от файла.
            /// 128000 входных токенов GigaChat Max - вы можете прикрепить один документ размером до 10 Мб, распределение токенов зависит от файла.
            /// </summary>
            /// <example>
            /// 🔗 <a href="https://developers.sber.ru/docs/ru/gigachat/api/reference/rest/post-chat-completions#body-param-messages">Messages/Attachments</a>
            /// </example>
            [JsonPropertyName("attachments")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string[] Attachments { get; set; }
        }
        #endregion

        #region Response classes
        /// <summary>
        /// The defaults keep Choices and Usage non-null when the keys are absent, but not when the
        /// reply sets them to null explicitly.
        /// </summary>
        private class ChatResponse
        {
            [JsonPropertyName("choices")]
            public List<Choice> Choices { get; set; } = new();
            
            [JsonPropertyName("usage")]
            public UsageInfo Usage { get; set; } = new();
        }

        private class Choice
        {
            [JsonPropertyName("message")]
            public MessageInfo Message { get; set; } = new();
        }

        private class MessageInfo
        {
            [JsonPropertyName("content")]
            public string Content { get; set; } = "";
        }

        private class UsageInfo
        {
            [JsonPropertyName("total_tokens")]
            public int TotalTokens { get; set; }
            
            [JsonPropertyName("prompt_tokens")]
            public int PromptTokens { get; set; }
            
            [JsonPropertyName("completion_tokens")]
            public int CompletionTokens { get; set; }
            
            [JsonPropertyName("precached_prompt_tokens")]
            public int PrecachedPromptTokens { get; set; }
        }
        #endregion
    }
}
