// Stand-in for the GigaChat service: its sign-in (POST /api/v2/oauth) and its REST API
// (/api/v1), with all state kept in memory while it runs. The sign-in and the model are plain
// stand-ins: any well-formed key gets a token, and an answer is made from the request itself.
// Start: dotnet run --project stubs/GigaChatServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GigaChatServer
{
    public static class Server
    {
        /// <summary>
        /// Tokens in each model's package at start.
        /// </summary>
        public const int PackageSize = 1000000;

        private static readonly string[] Models = { "GigaChat", "GigaChat-Pro", "GigaChat-Max" };
        private static readonly string[] Scopes = { "GIGACHAT_API_PERS", "GIGACHAT_API_B2B", "GIGACHAT_API_CORP" };
        // One token per word or punctuation mark.
        private static readonly Regex Token = new Regex(@"\w+|[^\w\s]");

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
            var files = new ConcurrentDictionary<string, StoredFile>();
            var balances = new ConcurrentDictionary<string, int>(Models.ToDictionary(model => model, model => PackageSize));

            app.MapPost("/api/v2/oauth", async (HttpRequest request) =>
            {
                if (!IsClientKey(request.Headers.Authorization))
                    return Results.Unauthorized();
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                if (!Guid.TryParse(request.Headers["RqUID"], out _) || !Scopes.Contains((string)form?["scope"]))
                    return Results.BadRequest();

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var expires = DateTimeOffset.UtcNow.AddMinutes(30);
                tokens[token] = expires;
                return Results.Json(new { access_token = token, expires_at = expires.ToUnixTimeMilliseconds() });
            });

            // Every /api/v1 call needs a token that was issued here and has not expired.
            app.Use(async (context, next) =>
            {
                var header = context.Request.Headers.Authorization.ToString();
                if (context.Request.Path.StartsWithSegments("/api/v1") &&
                    !(header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring("Bearer ".Length), out var expires) && expires > DateTimeOffset.UtcNow))
                {
                    await Error(401, "Токен доступа недействителен или истёк").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });

            app.MapPost("/api/v1/files", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                var upload = form?.Files["file"];
                if (upload == null)
                    return Error(400, "В запросе нет файла");

                using var stream = new MemoryStream();
                await upload.CopyToAsync(stream);
                var file = new StoredFile(Guid.NewGuid().ToString(), upload.FileName, form["purpose"], upload.ContentType, stream.ToArray(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                files[file.Id] = file;
                return Results.Json(file.Describe());
            });

            app.MapGet("/api/v1/files", () => Results.Json(new { data = files.Values.OrderBy(file => file.CreatedAt).Select(file => file.Describe()) }));

            app.MapPost("/api/v1/files/{id}/delete", (string id) => files.TryRemove(id, out _)
                ? Results.Json(new { id, deleted = true })
                : Error(404, $"Файл {id} не найден"));

            app.MapPost("/api/v1/tokens/count", (CountRequest request) => ModelName(request.Model) == null
                ? Error(404, $"Модель {request.Model} не найдена")
                : Results.Json((request.Input ?? Array.Empty<string>()).Select(text => new { @object = "tokens", tokens = Count(text), characters = text.Length })));

            app.MapPost("/api/v1/chat/completions", (ChatRequest request) =>
            {
                var model = ModelName(request.Model);
                if (model == null)
                    return Error(404, $"Модель {request.Model} не найдена");

                var messages = request.Messages ?? Array.Empty<ChatMessage>();
                var answer = new StringBuilder("Ваш запрос: " + messages.LastOrDefault(message => message.Role == "user")?.Content);
                foreach (var id in messages.SelectMany(message => message.Attachments ?? Array.Empty<string>()))
                {
                    if (!files.TryGetValue(id, out var file))
                        return Error(404, $"Файл {id} не найден");
                    if (file.ContentType.StartsWith("text/"))
                        answer.Append($"\nПервая строка файла {file.FileName}: {Encoding.UTF8.GetString(file.Bytes).Split('\n')[0].TrimEnd('\r')}");
                }

                var content = answer.ToString();
                var words = Token.Matches(content);
                var finishReason = "stop";
                if (request.MaxTokens < words.Count)
                {
                    var last = request.MaxTokens > 0 ? words[request.MaxTokens.Value - 1] : null;
                    content = last == null ? "" : content.Substring(0, last.Index + last.Length);
                    finishReason = "length";
                }

                var promptTokens = messages.Sum(message => Count(message.Content));
                var completionTokens = Count(content);
                var totalTokens = promptTokens + completionTokens;
                balances.AddOrUpdate(model, 0, (name, value) => value - totalTokens);
                return Results.Json(new
                {
                    choices = new[] { new { message = new { role = "assistant", content }, index = 0, finish_reason = finishReason } },
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    model = request.Model,
                    @object = "chat.completion",
                    usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = totalTokens, precached_prompt_tokens = 0 }
                });
            });

            app.MapGet("/api/v1/balance", () => Results.Json(new { balance = Models.Select(model => new { usage = model, value = balances[model] }) }));

            return app;
        }

        /// <summary>
        /// A model's name, also with the suffix ":latest"; null for a model that is not served.
        /// </summary>
        private static string ModelName(string model)
        {
            var name = model != null && model.EndsWith(":latest") ? model.Substring(0, model.Length - ":latest".Length) : model;
            return Models.Contains(name) ? name : null;
        }

        /// <summary>
        /// Counts here are regex matches of words and marks, so they differ from the service, which
        /// counts the model's tokens.
        /// </summary>
        private static int Count(string text)
        {
            return Token.Matches(text ?? "").Count;
        }

        private static IResult Error(int status, string message)
        {
            return Results.Json(new { status, message }, statusCode: status);
        }

        /// <summary>
        /// The authorization key is HTTP Basic credentials: Base64 of "id:secret".
        /// </summary>
        private static bool IsClientKey(string header)
        {
            if (!AuthenticationHeaderValue.TryParse(header, out var value) || value.Scheme != "Basic" || value.Parameter == null)
                return false;
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(value.Parameter)).Split(':');
                return pair.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public record CountRequest(string Model, string[] Input);

    public record ChatRequest(string Model, ChatMessage[] Messages, [property: JsonPropertyName("max_tokens")] int? MaxTokens);

    public record ChatMessage(string Role, string Content, string[] Attachments);

    internal record StoredFile(string Id, string FileName, string Purpose, string ContentType, byte[] Bytes, long CreatedAt)
    {
        public object Describe()
        {
            return new { id = Id, @object = "file", bytes = Bytes.Length, created_at = CreatedAt, filename = FileName, purpose = Purpose, access_policy = "private" };
        }
    }
}
