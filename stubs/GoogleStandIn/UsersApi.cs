// Stand-in for Google's Directory and Gmail servers: the users list and get of the Admin
// Directory API (admins only, as Google answers), and Gmail's label get for the caller.
using System.Text.Json.Nodes;

/// <summary>
/// Unlike Google, users.list here ignores customer. A userKey finds a user only by email, not by ID
/// or alias. Only eight system labels exist, so CATEGORY_ labels and user labels give 404.
/// </summary>
public static class UsersApi
{
    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/admin/directory/v1/users", (HttpContext context, string customer, int? maxResults, string pageToken, string sortOrder) =>
        {
            if (!Google.Caller(context).Admin)
            {
                return Google.Error(403, "Not Authorized to access this resource/api", "forbidden");
            }
            IEnumerable<SeedUser> users = state.Users.Values.OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase);
            if (sortOrder == "DESCENDING")
            {
                users = users.Reverse();
            }
            var (page, next) = Google.Page(users, pageToken, maxResults, 100);
            return Results.Json(new JsonObject
            {
                ["kind"] = "admin#directory#users",
                ["users"] = new JsonArray(page.Select(ToJson).ToArray()),
                ["nextPageToken"] = next
            });
        });

        app.MapGet("/admin/directory/v1/users/{userKey}", (HttpContext context, string userKey) =>
        {
            if (!Google.Caller(context).Admin)
            {
                return Google.Error(403, "Not Authorized to access this resource/api", "forbidden");
            }
            if (!state.Users.TryGetValue(userKey.ToLowerInvariant(), out SeedUser user))
            {
                return Google.Error(404, "Resource Not Found: userKey", "notFound");
            }
            return Results.Json(ToJson(user));
        });

        app.MapGet("/gmail/v1/users/{userId}/labels/{id}", (HttpContext context, string userId, string id) =>
        {
            if (!Google.IsCaller(context, userId))
            {
                return Google.Error(403, "Delegation denied for " + Google.Caller(context).Email, "forbidden");
            }
            if (!Google.Caller(context).Mail)
            {
                return Google.Error(400, "Mail service not enabled", "failedPrecondition");
            }
            string[] systemLabels = { "INBOX", "SENT", "DRAFT", "SPAM", "TRASH", "UNREAD", "STARRED", "IMPORTANT" };
            if (!systemLabels.Contains(id))
            {
                return Google.Error(404, "Requested entity was not found.", "notFound");
            }
            return Results.Json(new { id, name = id, type = "system" });
        });
    }

    private static JsonNode ToJson(SeedUser user)
    {
        return new JsonObject
        {
            ["kind"] = "admin#directory#user",
            ["primaryEmail"] = user.Email,
            ["name"] = new JsonObject { ["givenName"] = user.GivenName, ["familyName"] = user.FamilyName },
            ["isAdmin"] = user.Admin,
            ["suspended"] = user.Suspended
        };
    }
}
