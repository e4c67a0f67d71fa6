/*
 * Uploads one local file to the GigaChat files endpoint and exposes the service's JSON reply and
 * the new file's id as outputs. Execute resolves the path and turns the SecureString token into
 * plain text for a Bearer header. It then builds a multipart form with a "purpose" part and a
 * "file" part, whose Content-Type GetMediaType picks from the MimeTypes extension table, and posts
 * it to Settings.ApiUrl plus "/files". Any exception on this path, such as an unsupported
 * extension, an unreadable file, a non-JSON reply or an error status, is appended to Error instead
 * of escaping Execute.
 */
using BR.Core;
using BR.Core.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;
using System.Text.Json;
using System.Net.Http;
using System.IO;
using System.Net.Http.Headers;
using System.Drawing;
using System.Net;

namespace Activities.GigaChatCommunity
{
    [ScreenName("Загрузить файл GigaChat")]
    [Representation("Загрузить файл GigaChat")]
    [Description("Загружает в хранилище текстовые документы или изображения. Возвращает объект с данными загруженного файла. Загруженные файлы доступны только вам.\nИдентификатор файла, указанный в поле id, можно использовать при запросах на генерацию")]
    [Path("Custom activities.Модели.GigaChat")]
    [Image(typeof(UploadFile), "Activities.GigaChatCommunity.GigaChat.png")]
    public class UploadFile : Activity
    {
        /// <summary>
        /// Kept as a SecureString on the property; it becomes a plain string only inside Execute,
        /// through NetworkCredential.Password.
        /// </summary>
        [ScreenName("Access token (SecureString):")]
        [Description("Токен доступа, который можно получить обменяв Client_secret на Access_token")]
        [IsRequired(true)]
        public required SecureString AccessToken { get; set; }

        /// <summary>
        /// Sent unchanged as the X-Client-ID header of the upload request.
        /// </summary>
        [ScreenName("Client ID:")]
        [Description("Персональный идентификатор пользователя из настроек API.")]
        [IsRequired(true)]
        public required string ClientID { get; set; }

        /// <summary>
        /// May be relative, since Execute resolves it with GetFullPath against the current
        /// directory; the whole file is read into memory before sending.
        /// </summary>
        [ScreenName("Файл:")]
        [Description("Загружаемый объект\nДопустимые расширения: .txt, .doc, .docx, .pdf, .epub, .ppt, .pptx, .png, .jpg, .tiff, .bmp\nОграничения размеров:\n- Текстовые файлы: до 40 Мб\n- Изображения: до 15 Мб")]
        [IsRequired(true)]
        [IsFilePathChooser(true)]
        public required string FilePath { get; set; }

        /// <summary>
        /// Written only after a successful status and when the reply's root has an "id"; if that id
        /// is not a JSON string, GetString throws and the failure lands in Error.
        /// </summary>
        [ScreenName("ID файла:")]
        [Description("Идентификатор файла, который можно использовать при запросах на генерацию.")]
        [IsOut(true)]
        public required string FileId { get; set; }

        /// <summary>
        /// Cloned from the parsed root so the element stays usable apart from the JsonDocument it
        /// came from.
        /// </summary>
        [ScreenName("Ответ сервиса:")]
        [Description("Ответ сервиса в json")]
        [IsOut(true)]
        public JsonElement Response { get; set; }


        //Допустимые расширения: .txt, .doc, .docx, .pdf, .epub, .ppt, .pptx, .png, .jpg, .tiff, .bmp.
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            { ".txt", "text/plain" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".pdf", "application/pdf" },
            { ".epub", "application/epub+zip" },
            { ".ppt", "application/vnd.ms-powerpoint" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".tiff", "image/tiff" },
            { ".bmp", "image/bmp" }
        };

        /// <summary>
        /// Reads the file fully into memory and posts purpose "general" plus the file as multipart
        /// form data. It blocks on .Result. FileId is set only when the reply succeeds and its root
        /// object has an "id".
        /// </summary>
        public override void Execute(int? optionID)
        {
            // Every step below, including reading the file and parsing the reply, is inside this
            // try, so Execute itself does not throw.
            try
            {
                //find full path if relative
                string path = System.IO.Path.GetFullPath(FilePath);
                //unsecure token
                var credential = new System.Net.NetworkCredential(string.Empty, AccessToken);
                // Decrypt the token
                string plainToken = credential.Password;
                // Create an instance of HttpClient
                using (HttpClient httpClient = new HttpClient())
                {
                    // Set the headers
                    httpClient.DefaultRequestHeaders.Add("X-Client-ID", ClientID);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", plainToken);

                    // Define the boundary
                    string boundary = Guid.NewGuid().ToString().Replace("-", "");

                    // Create the multipart content
                    using (MultipartFormDataContent content = new MultipartFormDataContent(boundary))
                    {
                        // Add the purpose of upload
                        var purp = new StringContent("general");
                        // The name is quoted by hand so that the header reads name="purpose".
                        purp.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                        {
                            Name = "\"purpose\""
                        };
                        content.Add(purp);

                        // Add the file
                        var fileBytes = File.ReadAllBytes(path);
                        // The file is held fully in memory as a byte array before the request is
                        // sent.
                        var file = new ByteArrayContent(fileBytes);
                        // The file name is sent with its extension; the Content-Type set below
                        // also tells the file type.
                        file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                        {
                            Name = "\"file\"",
                            FileName = "\""+System.IO.Path.GetFileName(path)+"\""
                        };
                        // An extension missing from MimeTypes throws here, before any request is
                        // sent.
                        file.Headers.ContentType = GetMediaType(path);
                        content.Add(file);

                        // MultipartFormDataContent writes the boundary into the Content-Type
                        // header; this finds that parameter so its value can be rewritten.
                        var boundaryParameter = content.Headers.ContentType.Parameters.FirstOrDefault(p => p.Name == "boundary");
                        // Any quotes around the boundary are removed, so the header carries it
                        // bare; the boundary is a GUID with its dashes removed, so it holds only
                        // hex digits.
                        boundaryParameter.Value = boundaryParameter.Value.Replace("\"", string.Empty);
                        // Send the request
                        HttpResponseMessage response = httpClient.PostAsync($"{Settings.ApiUrl}/files", content).Result;

                        // Get the response content
                        string responseContent = response.Content.ReadAsStringAsync().Result;
                        // The body is parsed before the status check, so Response keeps the
                        // service's error body when the status is a failure.
                        Response = JsonDocument.Parse(responseContent).RootElement.Clone();
                        // An error status then throws, so it lands in Error and FileId is not set.
                        response.EnsureSuccessStatusCode();

                        // Получение ID файла
                        if (Response.TryGetProperty("id", out var id)) FileId = id.GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Appends rather than replaces, so messages from several runs of the same instance
                // pile up in Error.
                Error += $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            }
        }

        /// <summary>
        /// For example, "Report.PDF" gives ".pdf" and then "application/pdf", while "photo.jpeg"
        /// gives ".jpeg", which is not a key, so the method throws.
        /// </summary>
        private MediaTypeHeaderValue GetMediaType(string filePath)
        {
            // Lower-casing makes the lookup case-insensitive, because the keys in MimeTypes are
            // all lower case.
            string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

            if (MimeTypes.TryGetValue(extension, out string mimeType)) return MediaTypeHeaderValue.Parse(mimeType);
            throw new NotSupportedException("Unsupported file type: " + extension);
        }

        /// <summary>
        /// Starts empty, and only the catch in Execute adds text to it.
        /// </summary>
        [ScreenName("Ошибка")]
        [Description("Текст ошибки при выполнении.")]
        [IsOut(true)]
        public string Error { get; set; } = "";
    }
}
