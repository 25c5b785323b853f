// Stand-in for Google's Drive servers: files (metadata, content, resumable uploads, export),
// permissions and shared drives, kept in memory. A file belongs to its creator and is seen by
// those it is shared with; files of a shared drive are seen by the drive's members.
using System.Globalization;
using System.Text.Json.Nodes;

public static class DriveApi
{
    private class DriveFile
    {
        public JsonObject Meta;
        public byte[] Content;
        public string Owner;
        public List<JsonObject> Permissions = new List<JsonObject>();
        public bool IsRoot;
    }

    private class UploadSession
    {
        public JsonObject Meta;
        public string FileId;
        public SeedUser User;
        public MemoryStream Data = new MemoryStream();
    }

    private const string Folder = "application/vnd.google-apps.folder";
    private static readonly string[] ReadOnlyFields = { "id", "kind", "owners", "permissions", "size", "webViewLink", "webContentLink", "teamDriveId" };
    private static readonly Dictionary<string, DriveFile> Files = new Dictionary<string, DriveFile>();
    private static readonly Dictionary<string, string> Roots = new Dictionary<string, string>();
    private static readonly Dictionary<string, UploadSession> Sessions = new Dictionary<string, UploadSession>();

    public static void Map(WebApplication app, State state)
    {
        Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> filter = (context, next) => Google.Guarded(state, context, next,
            Google.Caller(context.HttpContext) is SeedUser user && !user.Drive ? Google.Error(403, "The user does not have Drive enabled.", "forbidden") : null);
        var api = app.MapGroup("/drive/v3").AddEndpointFilter(filter);
        var upload = app.MapGroup("/upload/drive/v3").AddEndpointFilter(filter);

        api.MapGet("/files/{fileId}", (HttpContext context, string fileId, string alt, string fields) =>
        {
            SeedUser user = Google.Caller(context);
            DriveFile file = Find(state, user, fileId);
            if (file == null)
            {
                return NotFound(fileId);
            }
            if (alt != "media")
            {
                // With no fields parameter the whole resource is returned. Drive v3 then returns
                // only kind, id, name and mimeType.
                return Results.Json(Select(ToJson(state, file, user), fields));
            }
            if (((string)file.Meta["mimeType"]).StartsWith("application/vnd.google-apps."))
            {
                return Google.Error(403, "Only files with binary content can be downloaded. Use Export with Docs Editors files.", "fileNotDownloadable");
            }
            // A Range header gets 206 Partial Content with Content-Range.
            return Results.Bytes(file.Content ?? new byte[0], "application/octet-stream", enableRangeProcessing: true);
        });

        api.MapGet("/files/{fileId}/export", (HttpContext context, string fileId, string mimeType) =>
        {
            DriveFile file = Find(state, Google.Caller(context), fileId);
            if (file == null)
            {
                return NotFound(fileId);
            }
            if (!((string)file.Meta["mimeType"]).StartsWith("application/vnd.google-apps."))
            {
                return Google.Error(403, "Export only supports Docs Editors files.", "fileNotExportable");
            }
            // The stored bytes come back unchanged, only labelled with the requested type. Google
            // converts the document to that type and rejects types it cannot export to.
            return Results.Bytes(file.Content ?? new byte[0], mimeType);
        });

        api.MapGet("/files", (HttpContext context, string q, string orderBy, int? pageSize, string pageToken, string corpora, string driveId) =>
        {
            SeedUser user = Google.Caller(context);
            Func<JsonObject, bool> test;
            try
            {
                test = DriveQuery.Parse(q, Root(state, user).Meta["id"].ToString());
            }
            catch (FormatException)
            {
                return Google.Error(400, "Invalid Value", "invalid");
            }
            if (corpora == "drive" && !IsMember(state, user, driveId))
            {
                return Google.Error(404, "Shared drive not found: " + driveId, "notFound");
            }
            // Shared drive items are listed here without the includeItemsFromAllDrives and
            // supportsAllDrives parameters, which Drive v3 requires for corpora=drive.
            IEnumerable<JsonObject> files = Files.Values
                .Where(f => !f.IsRoot && (corpora == "drive" ? (string)f.Meta["driveId"] == driveId : f.Meta["driveId"] == null && CanSee(state, user, f)))
                .Select(f => ToJson(state, f, user))
                .Where(test);
            // Only the first orderBy key counts, and values are compared as ordinal strings. Drive
            // v3 sorts by every key given.
            string key = (orderBy ?? "").Split(',')[0].Trim();
            bool descending = key.EndsWith(" desc") || key == "recency";
            key = key.Replace(" desc", "") is "recency" or "" ? "modifiedTime" : key.Replace(" desc", "");
            files = descending ? files.OrderByDescending(f => (string)f[key], StringComparer.Ordinal) : files.OrderBy(f => (string)f[key], StringComparer.Ordinal);
            var (page, next) = Google.Page(files, pageToken, pageSize, 100);
            return Results.Json(new JsonObject { ["kind"] = "drive#fileList", ["files"] = new JsonArray(page.ToArray()), ["nextPageToken"] = next });
        });

        api.MapPost("/files", async (HttpContext context) =>
        {
            SeedUser user = Google.Caller(context);
            return Create(state, user, await Google.ReadJson(context.Request), null);
        });

        api.MapPatch("/files/{fileId}", async (HttpContext context, string fileId) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            SeedUser user = Google.Caller(context);
            DriveFile file = Find(state, user, fileId);
            if (file == null)
            {
                return NotFound(fileId);
            }
            // Any field outside ReadOnlyFields is written, parents included. Drive v3 does not let
            // parents be set this way and takes addParents and removeParents instead.
            foreach (var field in body.Where(p => !ReadOnlyFields.Contains(p.Key)).ToList())
            {
                file.Meta[field.Key] = field.Value?.DeepClone();
            }
            return Results.Json(ToJson(state, file, user));
        });

        api.MapDelete("/files/{fileId}", (HttpContext context, string fileId) =>
        {
            SeedUser user = Google.Caller(context);
            DriveFile file = Find(state, user, fileId);
            if (file == null)
            {
                return NotFound(fileId);
            }
            if (file.Meta["driveId"] == null && !Same(file.Owner, user.Email))
            {
                return Google.Error(403, "The user does not have sufficient permissions for this file.", "insufficientFilePermissions");
            }
            // Only this file is removed, so its children keep a parent id that no longer exists.
            // In Drive v3, deleting a folder also deletes the descendants the user owns.
            Files.Remove((string)file.Meta["id"]);
            return Results.NoContent();
        });

        api.MapPost("/files/{fileId}/permissions", async (HttpContext context, string fileId) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            DriveFile file = Find(state, Google.Caller(context), fileId);
            if (file == null)
            {
                return NotFound(fileId);
            }
            // The body is stored without checking role, type or address, and without asking
            // whether the caller may share. Drive v3 checks all of these.
            body["id"] = state.NewId("p");
            body["kind"] = "drive#permission";
            file.Permissions.Add(body);
            return Results.Json(body);
        });

        api.MapPatch("/files/{fileId}/permissions/{permissionId}", async (HttpContext context, string fileId, string permissionId) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            JsonObject permission = Find(state, Google.Caller(context), fileId)?.Permissions.FirstOrDefault(p => (string)p["id"] == permissionId);
            if (permission == null)
            {
                return Google.Error(404, "Permission not found: " + permissionId + ".", "notFound");
            }
            foreach (var field in body.Where(p => p.Key is "role" or "expirationTime").ToList())
            {
                permission[field.Key] = field.Value?.DeepClone();
            }
            return Results.Json(permission);
        });

        api.MapDelete("/files/{fileId}/permissions/{permissionId}", (HttpContext context, string fileId, string permissionId) =>
        {
            DriveFile file = Find(state, Google.Caller(context), fileId);
            JsonObject permission = file?.Permissions.FirstOrDefault(p => (string)p["id"] == permissionId);
            if (permission == null)
            {
                return Google.Error(404, "Permission not found: " + permissionId + ".", "notFound");
            }
            if ((string)permission["role"] == "owner")
            {
                return Google.Error(403, "The owner of a file cannot be removed.", "cannotRemoveOwner");
            }
            file.Permissions.Remove(permission);
            return Results.NoContent();
        });

        api.MapGet("/drives", (HttpContext context, int? pageSize, string pageToken) =>
        {
            SeedUser user = Google.Caller(context);
            var drives = state.SharedDrives.Where(d => IsMember(state, user, (string)d["id"]))
                .Select(d => (JsonNode)new JsonObject { ["kind"] = "drive#drive", ["id"] = (string)d["id"], ["name"] = (string)d["name"] });
            var (page, next) = Google.Page(drives, pageToken, pageSize, 10);
            return Results.Json(new JsonObject { ["kind"] = "drive#driveList", ["drives"] = new JsonArray(page.ToArray()), ["nextPageToken"] = next });
        });

        // Resumable uploads: a session is opened for a new file (POST) or over an existing one
        // (PATCH on its id); then the bytes come in Content-Range pieces to the session address.
        upload.MapPost("/files", async (HttpContext context, string upload_id) =>
        {
            SeedUser user = Google.Caller(context);
            return Open(state, context, new UploadSession { Meta = await Google.ReadJson(context.Request), User = user }, "");
        });

        upload.MapMethods("/files", new[] { "PUT" }, (HttpContext context, string upload_id) => Piece(state, context, upload_id));

        upload.MapPatch("/files/{fileId}", (HttpContext context, string fileId, string upload_id) =>
        {
            if (upload_id != null)
            {
                return Piece(state, context, upload_id);
            }
            SeedUser user = Google.Caller(context);
            if (Find(state, user, fileId) == null)
            {
                return NotFound(fileId);
            }
            return Open(state, context, new UploadSession { FileId = fileId, User = user }, "/" + fileId);
        });

        upload.MapMethods("/files/{fileId}", new[] { "PUT" }, (HttpContext context, string upload_id) => Piece(state, context, upload_id));
    }

    private static IResult Open(State state, HttpContext context, UploadSession session, string path)
    {
        string id = state.NewId("u");
        Sessions[id] = session;
        context.Response.Headers.Location = "https://www.googleapis.com/upload/drive/v3/files" + path + "?uploadType=resumable&upload_id=" + id;
        return Results.Ok();
    }

    private static IResult Piece(State state, HttpContext context, string uploadId)
    {
        if (uploadId == null || !Sessions.TryGetValue(uploadId, out UploadSession session))
        {
            return Google.Error(404, "Upload session not found.", "notFound");
        }
        // Content-Range is "bytes s-e/total", or "bytes */total" for a piece with no bytes.
        string range = context.Request.Headers["Content-Range"].ToString().Replace("bytes ", "");
        string[] parts = range.Split('/');
        long total = long.Parse(parts[1]);
        MemoryStream body = new MemoryStream();
        context.Request.Body.CopyToAsync(body).Wait();
        if (parts[0] != "*")
        {
            session.Data.Position = long.Parse(parts[0].Split('-')[0]);
            body.Position = 0;
            body.CopyTo(session.Data);
        }
        if (session.Data.Length < total)
        {
            Google.SetReason(context, "Resume Incomplete");
            // With no bytes received, this header reads bytes=0--1. Google leaves the Range header
            // out in that case.
            context.Response.Headers["Range"] = "bytes=0-" + (session.Data.Length - 1);
            return Results.StatusCode(308);
        }
        Sessions.Remove(uploadId);
        if (session.FileId == null)
        {
            return Create(state, session.User, session.Meta, session.Data.ToArray());
        }
        DriveFile file = Files[session.FileId];
        file.Content = session.Data.ToArray();
        file.Meta["modifiedTime"] = Google.Now();
        return Results.Json(ToJson(state, file, session.User));
    }

    private static IResult Create(State state, SeedUser user, JsonObject meta, byte[] content)
    {
        foreach (string field in ReadOnlyFields)
        {
            meta.Remove(field);
        }
        string driveId = (string)meta["driveId"];
        JsonArray parents = meta["parents"] as JsonArray ?? new JsonArray(driveId ?? Root(state, user).Meta["id"].ToString());
        foreach (string parent in parents.Select(p => (string)p))
        {
            DriveFile parentFile = Find(state, user, parent);
            if (!IsMember(state, user, parent) && (parentFile == null || (string)parentFile.Meta["mimeType"] != Folder))
            {
                return NotFound(parent);
            }
            driveId ??= IsMember(state, user, parent) ? parent : (string)parentFile.Meta["driveId"];
        }
        if (driveId != null && !IsMember(state, user, driveId))
        {
            return Google.Error(404, "Shared drive not found: " + driveId, "notFound");
        }
        string id = state.NewId("f");
        meta["id"] = id;
        meta["parents"] = parents.DeepClone();
        meta["driveId"] = driveId;
        meta["mimeType"] ??= "application/octet-stream";
        meta["trashed"] ??= false;
        meta["createdTime"] ??= Google.Now();
        meta["modifiedTime"] ??= Google.Now();
        DriveFile file = new DriveFile { Meta = meta, Content = content, Owner = user.Email };
        if (driveId == null)
        {
            file.Permissions.Add(new JsonObject
            {
                ["kind"] = "drive#permission", ["id"] = state.NewId("p"), ["type"] = "user", ["role"] = "owner", ["emailAddress"] = user.Email
            });
        }
        // A new file takes on the sharing of the folder it is created in.
        foreach (DriveFile parentFile in parents.Select(p => Files.GetValueOrDefault((string)p)).Where(p => p != null))
        {
            file.Permissions.AddRange(parentFile.Permissions.Where(p => (string)p["role"] != "owner").Select(p => p.DeepClone().AsObject()));
        }
        Files[id] = file;
        return Results.Json(ToJson(state, file, user));
    }

    /// <summary>
    /// The file as the caller sees it, with owners, permissions, size and links.
    /// </summary>
    private static JsonObject ToJson(State state, DriveFile file, SeedUser user)
    {
        JsonObject json = file.Meta.DeepClone().AsObject();
        string id = (string)json["id"];
        json["kind"] = "drive#file";
        if (json["driveId"] == null)
        {
            json.Remove("driveId");
            json["owners"] = new JsonArray(new JsonObject { ["emailAddress"] = file.Owner, ["me"] = Same(file.Owner, user.Email) });
        }
        else
        {
            json["teamDriveId"] = json["driveId"].DeepClone();
        }
        json["permissions"] = new JsonArray(file.Permissions.Select(p => p.DeepClone()).ToArray());
        if (file.Content != null && !((string)json["mimeType"]).StartsWith("application/vnd.google-apps."))
        {
            json["size"] = file.Content.Length.ToString(CultureInfo.InvariantCulture);
            json["webContentLink"] = "https://drive.google.com/uc?id=" + id + "&export=download";
        }
        json["webViewLink"] = "https://drive.google.com/file/d/" + id + "/view";
        return json;
    }

    /// <summary>
    /// Only the top-level fields a fields parameter names, as Google answers; all without one.
    /// </summary>
    private static JsonObject Select(JsonObject json, string fields)
    {
        // Only the part before a parenthesis is kept, so a selection such as permissions(id) keeps
        // the whole permissions array. Google trims the nested fields too.
        string[] names = fields?.Split(',').Select(f => f.Split('(')[0].Trim()).ToArray();
        foreach (string key in json.Select(p => p.Key).Where(k => names != null && !names.Contains(k)).ToList())
        {
            json.Remove(key);
        }
        return json;
    }

    private static DriveFile Root(State state, SeedUser user)
    {
        string key = user.Email.ToLowerInvariant();
        if (!Roots.TryGetValue(key, out string id))
        {
            id = state.NewId("root");
            Roots[key] = id;
            Files[id] = new DriveFile
            {
                Owner = user.Email,
                IsRoot = true,
                Meta = new JsonObject
                {
                    ["id"] = id, ["name"] = "My Drive", ["mimeType"] = Folder, ["trashed"] = false,
                    ["createdTime"] = Google.Now(), ["modifiedTime"] = Google.Now()
                },
                Permissions = { new JsonObject { ["kind"] = "drive#permission", ["id"] = state.NewId("p"), ["type"] = "user", ["role"] = "owner", ["emailAddress"] = user.Email } }
            };
        }
        return Files[id];
    }

    private static DriveFile Find(State state, SeedUser user, string fileId)
    {
        DriveFile file = fileId == "root" ? Root(state, user) : Files.GetValueOrDefault(fileId);
        return file != null && CanSee(state, user, file) ? file : null;
    }

    private static bool CanSee(State state, SeedUser user, DriveFile file)
    {
        string driveId = (string)file.Meta["driveId"];
        if (driveId != null)
        {
            return IsMember(state, user, driveId);
        }
        string domain = user.Email.Substring(user.Email.IndexOf('@') + 1);
        // Permissions of type anyone grant nothing here. Drive v3 lets any user open a file shared
        // with anyone by its id.
        return Same(file.Owner, user.Email) || file.Permissions.Any(p =>
            ((string)p["type"] is "user" or "group" && Same((string)p["emailAddress"], user.Email)) ||
            ((string)p["type"] == "domain" && Same((string)p["domain"], domain)));
    }

    private static bool IsMember(State state, SeedUser user, string driveId)
    {
        return state.SharedDrives.Any(d => (string)d["id"] == driveId &&
            d["members"].AsArray().Any(m => Same((string)m, user.Email)));
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static IResult NotFound(string fileId) => Google.Error(404, "File not found: " + fileId + ".", "notFound");
}
