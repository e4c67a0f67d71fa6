// The host's part, in short: creates an activity by its class name, sets its inputs from text,
// calls Execute(null) and prints every [IsOut] property.
using System.Collections;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.Json;
using Activities.GigaChatCommunity;
using Activities.OutlookCommunity;
using BR.Core;
using BR.Core.Attributes;
using NetOffice.OutlookApi;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Activity itself is left out, because IsSubclassOf is false for a type compared with
        /// itself.
        /// </summary>
        private static readonly Type[] ActivityTypes = new[] { typeof(GetOutlookMails).Assembly, typeof(TokenHandler).Assembly }
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.IsSubclassOf(typeof(Activity)) && !type.IsAbstract)
            .ToArray();

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Запуск: dotnet run --project example -- <Активность> [Свойство=Значение ...]");
                Console.WriteLine("Активности: " + string.Join(", ", ActivityTypes.Select(type => type.Name)));
                return 1;
            }
            try
            {
                var activity = Create(args[0], args.Skip(1));
                activity.Execute(null);
                foreach (var line in Outputs(activity))
                    Console.WriteLine(line);
                return 0;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each assignment is Name=Value. A List&lt;string&gt; takes one item per repeated name; an
        /// empty value gives it no item.
        /// </summary>
        public static Activity Create(string className, IEnumerable<string> assignments)
        {
            var type = ActivityTypes.FirstOrDefault(candidate => candidate.Name == className)
                ?? throw new ArgumentException($"Активность '{className}' не найдена. Есть: {string.Join(", ", ActivityTypes.Select(candidate => candidate.Name))}");
            var activity = (Activity)Activator.CreateInstance(type);
            // Names are matched case-sensitively, and [IsOut] properties cannot be set from the
            // command line.
            var inputs = type.GetProperties().Where(property => property.CanWrite && !property.IsDefined(typeof(IsOutAttribute))).ToArray();

            foreach (var assignment in assignments)
            {
                // Only the first '=' splits, so Filter=a=b sets Filter to a=b. A bare name sets an
                // empty value.
                var parts = assignment.Split('=', 2);
                var property = inputs.FirstOrDefault(candidate => candidate.Name == parts[0])
                    ?? throw new ArgumentException($"У активности {className} нет свойства '{parts[0]}'. Есть: {string.Join(", ", inputs.Select(candidate => candidate.Name))}");
                var text = parts.Length > 1 ? parts[1] : "";

                if (property.PropertyType == typeof(List<string>))
                {
                    // The current list is reused, so repeated names add items to it in order.
                    var list = property.GetValue(activity) as List<string> ?? new List<string>();
                    if (text.Length > 0)
                        list.Add(text);
                    property.SetValue(activity, list);
                }
                else
                {
                    property.SetValue(activity, Parse(property.PropertyType, text));
                }
            }
            return activity;
        }

        public static IEnumerable<string> Outputs(Activity activity)
        {
            foreach (var property in activity.GetType().GetProperties().Where(candidate => candidate.IsDefined(typeof(IsOutAttribute))))
            {
                var value = property.GetValue(activity);
                // A string is an IEnumerable of char, so it is excluded here and printed as one
                // value.
                if (value is IEnumerable items && value is not string)
                {
                    yield return property.Name + ":";
                    foreach (var item in items)
                        yield return "  " + Format(item);
                }
                else
                {
                    yield return $"{property.Name}: {Format(value)}";
                }
            }
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(SecureString))
                return new NetworkCredential(string.Empty, text).SecurePassword;
            if (type.IsEnum)
                return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            return value switch
            {
                SecureString secure => new NetworkCredential(string.Empty, secure).Password,
                JsonElement json => json.ValueKind == JsonValueKind.Undefined ? "" : json.GetRawText(),
                MailItem mail => $"{mail.ReceivedTime:yyyy-MM-dd HH:mm} | {mail.SenderEmailAddress} | {mail.Subject} | {(mail.UnRead ? "не прочитано" : "прочитано")}",
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            };
        }
    }
}
