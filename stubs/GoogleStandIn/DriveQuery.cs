// Part of the stand-in for Google's Drive servers: reads the q parameter of files.list (the
// comparisons, 'x' in owners and 'x' in parents, and/or/not and parentheses) into a test on a
// file's JSON as the caller sees it.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Unlike Google's Drive, which also takes contains, has and 'x' in writers or readers, this stub
/// knows only the six comparisons and owners or parents membership. An operator such as contains is
/// not refused while parsing. It throws FormatException only when the test runs on a file.
/// </summary>
public class DriveQuery
{
    private readonly List<string> tokens = new List<string>();
    private readonly string rootId;
    private int position;

    /// <summary>
    /// rootId stands for 'root' in a parents test.
    /// </summary>
    public static Func<JsonObject, bool> Parse(string query, string rootId)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return file => true;
        }
        DriveQuery parser = new DriveQuery(query, rootId);
        Func<JsonObject, bool> test = parser.ParseOr();
        if (parser.position != parser.tokens.Count)
        {
            throw new FormatException("Invalid Value");
        }
        return test;
    }

    private DriveQuery(string query, string rootId)
    {
        this.rootId = rootId;
        for (int i = 0; i < query.Length;)
        {
            char c = query[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '\'')
            {
                StringBuilder text = new StringBuilder("'");
                for (i++; i < query.Length && query[i] != '\''; i++)
                {
                    if (query[i] == '\\' && i + 1 < query.Length) i++;
                    text.Append(query[i]);
                }
                if (i >= query.Length) throw new FormatException("Invalid Value");
                tokens.Add(text.ToString());
                i++;
            }
            else if ("<>!=".IndexOf(c) >= 0)
            {
                int length = i + 1 < query.Length && query[i + 1] == '=' ? 2 : 1;
                tokens.Add(query.Substring(i, length));
                i += length;
            }
            else if (c == '(' || c == ')')
            {
                tokens.Add(c.ToString());
                i++;
            }
            else
            {
                int start = i;
                while (i < query.Length && (char.IsLetterOrDigit(query[i]) || query[i] == '_' || query[i] == '.')) i++;
                if (i == start) throw new FormatException("Invalid Value");
                tokens.Add(query.Substring(start, i - start));
            }
        }
    }

    private string Peek() => position < tokens.Count ? tokens[position] : null;

    private string Next() => position < tokens.Count ? tokens[position++] : throw new FormatException("Invalid Value");

    private bool Accept(string word)
    {
        if (string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase))
        {
            position++;
            return true;
        }
        return false;
    }

    private Func<JsonObject, bool> ParseOr()
    {
        Func<JsonObject, bool> left = ParseAnd();
        while (Accept("or"))
        {
            Func<JsonObject, bool> first = left, second = ParseAnd();
            left = file => first(file) || second(file);
        }
        return left;
    }

    private Func<JsonObject, bool> ParseAnd()
    {
        Func<JsonObject, bool> left = ParseNot();
        while (Accept("and"))
        {
            Func<JsonObject, bool> first = left, second = ParseNot();
            left = file => first(file) && second(file);
        }
        return left;
    }

    private Func<JsonObject, bool> ParseNot()
    {
        if (Accept("not"))
        {
            Func<JsonObject, bool> inner = ParseNot();
            return file => !inner(file);
        }
        if (Accept("("))
        {
            Func<JsonObject, bool> inner = ParseOr();
            if (!Accept(")")) throw new FormatException("Invalid Value");
            return inner;
        }
        return ParseTerm();
    }

    private Func<JsonObject, bool> ParseTerm()
    {
        string first = Next();
        if (first.StartsWith("'"))
        {
            string value = first.Substring(1);
            if (!Accept("in")) throw new FormatException("Invalid Value");
            switch (Next())
            {
                case "owners":
                    return file => file["owners"]?.AsArray().Any(o => value == "me" ? (bool?)o["me"] == true : (string)o["emailAddress"] == value) ?? false;
                case "parents":
                    string parent = value == "root" ? rootId : value;
                    return file => file["parents"]?.AsArray().Any(p => (string)p == parent) ?? false;
                default:
                    throw new FormatException("Invalid Value");
            }
        }
        string field = first;
        string op = Next();
        string operand = Next();
        string text = operand.StartsWith("'") ? operand.Substring(1) : operand;
        return file => Compare(file[field], text, field.EndsWith("Time")) is int order && op switch
        {
            "=" => order == 0,
            "!=" => order != 0,
            "<" => order < 0,
            "<=" => order <= 0,
            ">" => order > 0,
            ">=" => order >= 0,
            _ => throw new FormatException("Invalid Value")
        };
    }

    private static int Compare(JsonNode value, string operand, bool isTime)
    {
        string text = value?.ToString() ?? "";
        if (value is JsonValue boolean && boolean.TryGetValue(out bool flag))
        {
            text = flag ? "true" : "false";
        }
        if (isTime)
        {
            return Time(text).CompareTo(Time(operand));
        }
        return string.CompareOrdinal(text, operand);
    }

    private static DateTimeOffset Time(string text)
    {
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    }
}
