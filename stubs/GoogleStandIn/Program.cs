// Stand-in for Google's servers (sign-in, Directory, Gmail, Calendar, Drive and the contacts
// feeds) for this project's tests and example. State lives in memory, per user; users and shared
// drives come from the seed file. Usage: GoogleStandIn CERT.pem KEY.pem SEED.json
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Error);
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
// The Google.Apis core sends its JSON bodies gzipped.
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
var state = new State(JsonNode.Parse(File.ReadAllText(args[2])));

// Every call but the token exchange acts as the user its bearer token was handed out to. The
// pieces sent to an upload session's address need no token: the session is the credential.
app.Use(async (context, next) =>
{
    if (context.Request.Path != "/token" && !context.Request.Query.ContainsKey("upload_id"))
    {
        string header = context.Request.Headers.Authorization.ToString();
        string token = header.StartsWith("Bearer ") ? header.Substring(7).Trim() : null;
        if (token == null || !state.Tokens.TryGetValue(token, out SeedUser user))
        {
            await Google.Error(401, "Request had invalid authentication credentials.", "authError").ExecuteAsync(context);
            return;
        }
        context.Items["user"] = user;
    }
    await next();
});

// The service-account JWT exchange: the assertion's sub (else iss) names the user.
app.MapPost("/token", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string[] parts = form["assertion"].ToString().Split('.');
    JsonNode claims = parts.Length == 3 ? JsonNode.Parse(Google.FromBase64Url(parts[1])) : null;
    string email = (string)(claims?["sub"] ?? claims?["iss"]);
    if (email == null || !state.Users.TryGetValue(email.ToLowerInvariant(), out SeedUser user))
    {
        return Results.Json(new { error = "invalid_grant", error_description = "Invalid email or User ID" }, statusCode: 400);
    }
    string token = Guid.NewGuid().ToString("N");
    state.Tokens[token] = user;
    return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
});

UsersApi.Map(app, state);
CalendarApi.Map(app, state);
DriveApi.Map(app, state);
ContactsApi.Map(app, state);
app.Run();

public class SeedUser
{
    public string Email;
    public string GivenName;
    public string FamilyName;
    public bool Admin;
    public bool Suspended;
    public bool Mail;
    public bool Calendar;
    public bool Drive;
}

/// <summary>
/// Everything the stand-in holds. Handlers take the lock on it while they read or change it.
/// </summary>
public class State
{
    public readonly Dictionary<string, SeedUser> Users = new Dictionary<string, SeedUser>();
    public readonly ConcurrentDictionary<string, SeedUser> Tokens = new ConcurrentDictionary<string, SeedUser>();
    public readonly JsonArray SharedDrives;
    private long counter;

    public State(JsonNode seed)
    {
        foreach (JsonNode user in seed["users"].AsArray())
        {
            SeedUser seedUser = new SeedUser
            {
                Email = (string)user["email"],
                GivenName = (string)user["givenName"],
                FamilyName = (string)user["familyName"],
                Admin = (bool?)user["admin"] ?? false,
                Suspended = (bool?)user["suspended"] ?? false,
                Mail = (bool?)user["mail"] ?? true,
                Calendar = (bool?)user["calendar"] ?? true,
                Drive = (bool?)user["drive"] ?? true
            };
            Users[seedUser.Email.ToLowerInvariant()] = seedUser;
        }
        SharedDrives = seed["drives"]?.AsArray() ?? new JsonArray();
    }

    public string NewId(string prefix) => prefix + Interlocked.Increment(ref counter).ToString("D6");
}

public static class Google
{
    /// <summary>
    /// Google's JSON error shape, with its HTTP status.
    /// </summary>
    public static IResult Error(int code, string message, string reason, string domain = "global")
    {
        return Results.Json(new { error = new { code, message, errors = new[] { new { message, domain, reason } } } }, statusCode: code);
    }

    /// <summary>
    /// A group's endpoint filter: answers the refusal when there is one, else runs the call with
    /// the state locked.
    /// </summary>
    public static ValueTask<object> Guarded(State state, EndpointFilterInvocationContext context, EndpointFilterDelegate next, IResult refusal)
    {
        if (refusal != null)
        {
            return ValueTask.FromResult<object>(refusal);
        }
        lock (state)
        {
            return ValueTask.FromResult(next(context).AsTask().Result);
        }
    }

    public static SeedUser Caller(HttpContext context) => context.Items["user"] as SeedUser;

    /// <summary>
    /// 'me' and 'default' name the caller; so does the caller's own address.
    /// </summary>
    public static bool IsCaller(HttpContext context, string user)
    {
        return user == "me" || user == "default" || string.Equals(user, Caller(context).Email, StringComparison.OrdinalIgnoreCase);
    }

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    public static string FromBase64Url(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
    }

    /// <summary>
    /// One page of a list: the page token is the offset of the page's first item.
    /// </summary>
    public static (List<T> Page, string NextPageToken) Page<T>(IEnumerable<T> items, string pageToken, int? pageSize, int defaultSize)
    {
        List<T> all = items.ToList();
        int start = int.TryParse(pageToken, out int offset) ? offset : 0;
        int size = pageSize > 0 ? pageSize.Value : defaultSize;
        List<T> page = all.Skip(start).Take(size).ToList();
        return (page, start + size < all.Count ? (start + size).ToString() : null);
    }

    public static async Task<JsonObject> ReadJson(HttpRequest request)
    {
        using StreamReader reader = new StreamReader(request.Body);
        string text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
    }

    public static void SetReason(HttpContext context, string reason)
    {
        context.Features.Get<IHttpResponseFeature>().ReasonPhrase = reason;
    }
}
