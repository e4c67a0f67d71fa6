// Part of the Outlook stand-in: reads the subset of DASL filters that the activities send and
// matches mails against it.
using System.Globalization;
using System.Text.RegularExpressions;

namespace NetOffice.OutlookApi
{
    internal static class DaslFilter
    {
        private static readonly Regex Clause = new Regex(
            @"\G\s*""(?<property>[^""]+)""\s*(?<op><>|=|<|>|LIKE)\s*(?:'(?<text>(?:[^']|'')*)'|(?<number>-?\d+(?:\.\d+)?))\s*(?<and>AND\s)?",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Clauses are joined by AND.
        /// </summary>
        public static Func<MailItem, bool> Parse(string filter)
        {
            var text = filter;
            if (text.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
                text = text.Substring("@SQL=".Length);

            var clauses = new List<Func<MailItem, bool>>();
            var position = 0;
            Match match;
            do
            {
                match = Clause.Match(text, position);
                if (!match.Success)
                    throw new ArgumentException($"Недопустимое условие фильтра: {filter}");
                clauses.Add(Compile(match));
                position = match.Index + match.Length;
            }
            while (match.Groups["and"].Success);

            if (position != text.Length)
                throw new ArgumentException($"Недопустимое условие фильтра: {filter}");
            return mail => clauses.All(clause => clause(mail));
        }

        private static Func<MailItem, bool> Compile(Match match)
        {
            var (read, parse) = Property(match.Groups["property"].Value);
            var literal = match.Groups["text"].Success ? match.Groups["text"].Value.Replace("''", "'") : match.Groups["number"].Value;
            var value = parse(literal);
            var op = match.Groups["op"].Value.ToUpperInvariant();

            if (op == "LIKE")
            {
                if (value is not string pattern)
                    throw new ArgumentException($"LIKE не применим к {match.Groups["property"].Value}");
                var like = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*") + "$", RegexOptions.Singleline);
                return mail => like.IsMatch((string)read(mail));
            }

            return op switch
            {
                "=" => mail => Compare(read(mail), value) == 0,
                "<>" => mail => Compare(read(mail), value) != 0,
                "<" => mail => Compare(read(mail), value) < 0,
                _ => mail => Compare(read(mail), value) > 0
            };
        }

        /// <summary>
        /// Text is read in lower case, so that text compares ignoring case.
        /// </summary>
        private static (Func<MailItem, IComparable> read, Func<string, IComparable> parse) Property(string name)
        {
            Func<string, IComparable> text = Lower;
            return name.ToLowerInvariant() switch
            {
                "urn:schemas:httpmail:subject" => (mail => Lower(mail.Subject), text),
                "urn:schemas:httpmail:fromemail" or "http://schemas.microsoft.com/mapi/proptag/0x5d01001f" => (mail => Lower(mail.SenderEmailAddress), text),
                "urn:schemas:httpmail:textdescription" => (mail => Lower(mail.Body), text),
                "http://schemas.microsoft.com/mapi/proptag/0x001a001f" => (mail => Lower(mail.MessageClass), text),
                "urn:schemas:httpmail:datereceived" => (mail => mail.ReceivedTime, value => DateTime.Parse(value, CultureInfo.InvariantCulture)),
                "urn:schemas:httpmail:read" => (mail => mail.UnRead ? 0 : 1, value => int.Parse(value, CultureInfo.InvariantCulture)),
                _ => throw new ArgumentException($"Свойство {name} не поддерживается в фильтре")
            };
        }

        private static string Lower(string value)
        {
            return (value ?? "").ToLowerInvariant();
        }

        private static int Compare(IComparable actual, IComparable value)
        {
            return actual is string text ? string.CompareOrdinal(text, (string)value) : actual.CompareTo(value);
        }
    }
}
