// Stand-in for the Quality2Go back end (not available): a minimal-API ASP.NET Core server answering the
// URLs the app requests (app setup, login, translations, graphics, organisation, collections, documents,
// templates, favorites, private notes, tasks), computed from the read-only data/ folder plus a JSON state
// file of what the app posted. Listens on 127.0.0.1 only: "Urls" in appsettings.json, overridden by
// --urls or ASPNETCORE_URLS; state folder from setting/env BACKEND_STATE_DIR (default <temp>/q2g-backend-state),
// data folder from BACKEND_DATA_DIR (default data/ beside the program).
// Prints one line per request: method, path, status.
//
// data/ (read-only; a record counts as changed since a sync's "date" when its file was written later):
//   appsetup.json      app setup fields (tabs, flags, valid versions, metadata); database URLs are added per request
//   users.json         username, password, name, affiliation (level1 + level2), initial favorites and notes
//   organisation.json  regional level and the level tree (hospital 4, department 6, ward 8 characters)
//   collections.json   collections with publisher levels and a category tree whose leaves name documents
//   documents.json     db (q2g/docs.nsf is public, others hold drafts reached through tasks), metadata,
//                      validfor levels ("****" = all), sections, attachments, local additions
//   docs/*.html        document bodies;  files/  attachments, template images and category icons
//   graphics.json      templates (document types), quickguide/emergency categories, publisher level colours
//   tasks.json         tasks per user: ApproveDocument (approve/reject codes) or SignForDocument
//   translations.json  texts per language (en, de);  appdocs.json  Help2/About2/ForgotPassword pages
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Renvinia.Quality2Go.Backend;
using static Renvinia.Quality2Go.Backend.DataFolder;

const string CookieName = "DomAuthSessId";

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
// ASPNETCORE_URLS is read again after appsettings.json so it overrides "Urls"; --urls still comes last.
builder.Configuration.AddEnvironmentVariables("ASPNETCORE_").AddCommandLine(args);
var urls = builder.Configuration["urls"] ?? "";
if (urls.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host : "")
        .DefaultIfEmpty("").Any(host => host != "127.0.0.1"))
{
    throw new InvalidOperationException($"The back end listens on 127.0.0.1 only, not on \"{urls}\".");
}

var app = builder.Build();
var dataDir = builder.Configuration["BACKEND_DATA_DIR"];
var data = new DataFolder(string.IsNullOrWhiteSpace(dataDir) ? Path.Combine(AppContext.BaseDirectory, "data") : dataDir);
var stateDir = builder.Configuration["BACKEND_STATE_DIR"];
var state = new StateFile(string.IsNullOrWhiteSpace(stateDir) ? Path.Combine(Path.GetTempPath(), "q2g-backend-state") : stateDir);
var sessions = new ConcurrentDictionary<string, string>();

// The app setup fields naming databases; every route lives under the database its caller asks for.
var databases = new Dictionary<string, string>
{
    ["AdminDatabase"] = "q2g/admin.nsf",
    ["OrganisationDatabase"] = "q2g/org.nsf",
    ["CollectionDatabase"] = "q2g/collections.nsf",
    ["ContainerDatabase"] = PublicDb,
    ["GraphicsDatabase"] = "q2g/graphics.nsf",
    ["FavoriteDatabase"] = "q2g/favorites.nsf",
    ["MyPageDatabase"] = "q2g/mypage.nsf",
};

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Quality2Go back-end stand-in on {string.Join(", ", app.Urls)}, state in {state.FilePath}"));

// Query strings are left out of the log: the browser login passes the password in one.
app.Use(async (c, next) =>
{
    try
    {
        await next();
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e);
        c.Response.StatusCode = 500;
    }
    Console.WriteLine($"{c.Request.Method} {c.Request.Path} {c.Response.StatusCode}");
});

// Login: the app posts "username=..&password=.." as plain text and looks for the session cookie; the
// document viewer sends the browser here with the username and a redirectTo path in the query, and gets
// a login form that posts the same fields back.
app.MapMethods("/names.nsf", new[] { "GET", "POST" }, async (HttpContext c) =>
{
    var form = c.Request.Method == "POST"
        ? QueryHelpers.ParseQuery(await new StreamReader(c.Request.Body).ReadToEndAsync())
        : c.Request.Query.ToDictionary(q => q.Key, q => q.Value);
    string Field(string key) => form.TryGetValue(key, out var v) ? v.ToString() : "";
    string Input(string type, string key) => $"<input type=\"{type}\" name=\"{key}\" value=\"{System.Net.WebUtility.HtmlEncode(Field(key))}\">";

    if (c.Request.Method == "GET" && !form.ContainsKey("password"))
    {
        return Results.Text($"<html><body><form method=\"post\">{Input("text", "username")}{Input("password", "password")}"
            + $"{Input("hidden", "redirectTo")}<button>Log in</button></form></body></html>", "text/html");
    }

    var user = data.User(Field("username"));
    if (user == null || S(user, "password") != Field("password"))
    {
        return Results.Text("<html><body>Invalid user name or password.</body></html>", "text/html", statusCode: 401);
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sessions[token] = S(user, "username");
    c.Response.Cookies.Append(CookieName, token, new CookieOptions { Path = "/", HttpOnly = true });
    var target = Field("redirectTo");
    return target.StartsWith('/') && !target.StartsWith("//")
        ? Results.Redirect(target)
        : Results.Text("<html><body>Logged in.</body></html>", "text/html");
});

app.MapGet(Route("AdminDatabase", "GetAppSetup"), (HttpContext c) =>
{
    var setup = data.Read("appsetup.json").AsObject();
    foreach (var (field, db) in databases)
    {
        setup[field] = Base(c) + db + "/";
    }
    setup["Domain"] = Base(c);
    return Json(setup);
});

// Texts unchanged since the day the app last loaded them ("modified", dd-MM-yyyy) come back empty,
// which tells the app to keep its copies; every key is always listed.
app.MapGet(Route("AdminDatabase", "GetAppLanguageText"), (HttpContext c) =>
{
    var answer = new Dictionary<string, string> { ["success"] = "false" };
    if (data.Read("translations.json")[Q(c, "language")] is not JsonObject texts)
    {
        return Json(answer);
    }

    var unchanged = DateTime.TryParseExact(Q(c, "modified"), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var since)
        && File.GetLastWriteTime(data.PathOf("translations.json")).Date < since;
    answer["success"] = "true";
    foreach (var (key, value) in texts.Where(t => t.Key is not ("success" or "language" or "modified")))
    {
        answer[key] = unchanged ? "" : value?.ToString() ?? "";
    }
    return Json(answer);
});

app.MapGet(Route("AdminDatabase", "getAppHTMLDocs"), () => Json(new
{
    success = true,
    docs = data.List("appdocs.json").Select(d => new { language = S(d, "language"), title = S(d, "title"), html = Pack(S(d, "html")) }),
}));

app.MapGet(Route("GraphicsDatabase", "GetAppConfigMetadata"), (HttpContext c) =>
{
    var graphics = data.Read("graphics.json");
    var modified = DateTimeOffset.FromUnixTimeMilliseconds(data.Changed("graphics.json")).UtcDateTime;
    JsonObject Item(JsonObject source, string type, params (string Key, JsonNode? Value)[] extra)
    {
        var item = (JsonObject)source.DeepClone();
        item["Type"] = type;
        foreach (var (key, value) in extra)
        {
            item[key] = value;
        }
        return item;
    }

    var items = Objects(graphics["templates"]).Select(t => Item(t, "Template", ("Name", S(t, "templatename"))))
        .Concat(Objects(graphics["categories"]).Select(k => Item(k, "Category", ("CategoryId", S(k, "id")), ("Modified", modified),
            ("IconUrl", $"{Base(c)}{databases["GraphicsDatabase"]}/vLookupAttachmentsByID/{S(k, "id")}icon/$FILE/{S(k, "icon")}"))))
        .Concat(Objects(graphics["publisherLevels"]).Select(p => Item(p, "PubLevel")));
    return Json(new { Success = true, Data = items });
});

app.MapGet(Route("GraphicsDatabase", "GetTemplatesApp"), (HttpContext c) =>
{
    var changed = data.Changed("graphics.json");
    var templates = data.List("graphics.json", "templates").Select(t => new
    {
        id = S(t, "id"),
        templatename = S(t, "templatename"),
        imagename = S(t, "imagename"),
        modifiedtime = DateTimeOffset.FromUnixTimeMilliseconds(changed).ToString("o"),
        modified = changed > Since(c),
    }).ToList();
    return Json(new { success = true, templates, count = templates.Count });
});

// Attachments: template images and category icons in the graphics database, document files in the
// document's database (drafts only for a user with a task on them).
app.MapGet("/q2g/{db}/{view}/{key}/$FILE/{name}", (HttpContext c, string db, string key, string name) =>
{
    var graphics = data.Read("graphics.json");
    var inGraphics = "q2g/" + db == databases["GraphicsDatabase"];
    var doc = inGraphics ? null : data.Document(key);
    var known = inGraphics
        ? Objects(graphics["templates"]).Any(t => S(t, "id") + "image" == key && S(t, "imagename") == name)
          || Objects(graphics["categories"]).Any(k => S(k, "id") + "icon" == key && S(k, "icon") == name)
        : doc != null && S(doc, "db") == "q2g/" + db && Strings(doc["attachments"]).Contains(name);
    if (!known)
    {
        return Results.NotFound();
    }
    if (doc != null && !Readable(doc, UserOf(c)))
    {
        return Refusal(c);
    }
    return Results.File(data.PathOf(Path.Combine("files", name)),
        new FileExtensionContentTypeProvider().TryGetContentType(name, out var type) ? type : "application/octet-stream");
});

// The whole tree is always sent, each level flagged "modified" when the file changed after "date":
// the app deletes levels missing from the answer.
app.MapGet(Route("OrganisationDatabase", "aGetOrganisation"), (HttpContext c) =>
{
    var org = data.Read("organisation.json");
    var modified = data.Changed("organisation.json") > Since(c);
    var count = 0;
    void Mark(JsonNode level)
    {
        count++;
        level["modified"] = modified;
        foreach (var sub in Objects(level["subLevels"]))
        {
            Mark(sub);
        }
    }

    var regional = org["regional"]!.DeepClone();
    var levels = org["levels"]!.DeepClone();
    Mark(regional);
    foreach (var level in Objects(levels))
    {
        Mark(level);
    }
    return Json(new { success = true, regionalLevel = regional, organisation = levels, totalLevelCount = count });
});

app.MapGet(Route("CollectionDatabase", "GetCollectionsApp"), (HttpContext c) =>
{
    var docs = data.PublicDocuments().ToDictionary(d => S(d, "id"));
    var modified = data.Changed("collections.json", "documents.json") > Since(c);
    var publisher = Q(c, "publisher");

    // Tree nodes as the app reads them: categories carry children, leaves carry DocId.
    JsonArray Tree(JsonNode? nodes, string publisherName) => new(Objects(nodes)
        .Where(n => S(n, "doc") == "" || docs.ContainsKey(S(n, "doc")))
        .Select(n => S(n, "doc") is { Length: > 0 } id
            ? new JsonObject { ["Id"] = id, ["DocId"] = id, ["Text"] = S(docs[id], "name"), ["Publisher"] = S(docs[id], "publisher") }
            : new JsonObject { ["Id"] = S(n, "id"), ["Text"] = S(n, "text"), ["Publisher"] = publisherName, ["Children"] = Tree(n["children"], publisherName) })
        .ToArray<JsonNode?>());

    var collections = data.List("collections.json")
        .Where(k => publisher is "" or "ALL" || S(k, "publevel1id") == publisher || S(k, "publevel2id") == publisher)
        .Select(k => new
        {
            docid = S(k, "id"),
            title = S(k, "title"),
            publisherdisplay = S(k, "publisherdisplay"),
            publevel1id = S(k, "publevel1id"),
            publevel2id = S(k, "publevel2id"),
            treeJSON = Pack(Tree(k["tree"], S(k, "publisherdisplay")).ToJsonString()),
            version = 1,
            status = "Published",
            modified,
        }).ToList();
    return Json(new { success = true, collections, count = collections.Count });
});

app.MapGet(Route("ContainerDatabase", "GetDocumentsByLevel"), (HttpContext c) =>
    Q(c, "publevelid") is { Length: > 0 } publisher
        ? Documents(c, data.PublicDocuments().Where(d => PublisherOf(d) == publisher))
        : Documents(c, data.PublicDocuments().Where(d => Strings(d["validfor"]).Any(l => l == Q(c, "id") || l == "****"))));

app.MapGet(Route("ContainerDatabase", "GetDocumentsForCollection"), (HttpContext c) =>
{
    IEnumerable<string> Leaves(JsonNode? nodes) =>
        Objects(nodes).SelectMany(n => S(n, "doc") is { Length: > 0 } id ? new[] { id } : Leaves(n["children"]));

    var collection = data.List("collections.json").FirstOrDefault(k => S(k, "id") == Q(c, "id"));
    var ids = Leaves(collection?["tree"]).ToHashSet();
    return collection == null
        ? Json(new { success = false, docs = Array.Empty<object>(), count = 0 })
        : Documents(c, data.PublicDocuments().Where(d => ids.Contains(S(d, "id"))));
});

// Favourite and task documents one by one; "modified" means the app's version differs. A document
// that no longer exists comes back as modified without id, so the app drops it.
app.MapGet(Route("ContainerDatabase", "GetDocumentByID"), (HttpContext c) =>
{
    var doc = data.Document(Q(c, "id"));
    var db = Q(c, "dbfilepath").Replace('\\', '/');
    if (doc == null || db.Length > 0 && db != S(doc, "db"))
    {
        return Json(new { modified = true, id = (string?)null });
    }
    if (!Readable(doc, UserOf(c)))
    {
        return Refusal(c);
    }

    var answer = DocumentJson(doc, 0);
    answer["modified"] = Q(c, "version") != S(doc, "version");
    return Json(answer);
});

app.MapGet(Route("ContainerDatabase", "getlocaladditionsbylevel"), (HttpContext c) =>
{
    var changed = data.Changed("documents.json");
    var additions = data.PublicDocuments()
        .SelectMany(d => Objects(d["localAdditions"]).Where(a => S(a, "validFor") == Q(c, "id")).Select(a => new
        {
            ownId = S(a, "id"),
            docId = S(d, "id"),
            additionId = S(a, "additionId"),
            additionName = S(a, "additionName"),
            html = Pack(S(a, "html")),
            validFor = S(a, "validFor"),
            lastmodified = DateTimeOffset.FromUnixTimeMilliseconds(changed).LocalDateTime.ToString("dd-MM-yyyy"),
            modified = changed > Since(c),
        })).ToList();
    return Json(new { success = true, docs = additions, count = additions.Count });
});

// Favourites (doctype 0 = document, 1 = collection): act=add|del answers {error, message}.
app.MapGet(Route("FavoriteDatabase", "wechat_zsdt_favorites"), (HttpContext c) => AsUser(c, user =>
{
    var (act, type, id) = (Q(c, "act"), Q(c, "doctype"), Q(c, "doctypeid"));
    var exists = type == "0" ? data.Document(id) != null : type == "1" && data.List("collections.json").Any(k => S(k, "id") == id);
    if (!exists || act is not ("add" or "del"))
    {
        return Json(new { error = 1, message = exists ? $"Unknown act \"{act}\"" : $"Unknown item {type}/{id}" });
    }

    state.Update(root =>
    {
        var list = StateFile.UserList(root, data, "favorites", user);
        foreach (var old in list.OfType<JsonObject>().Where(f => S(f, "doctype") == type && S(f, "doctypeid") == id).ToList())
        {
            list.Remove(old);
        }
        if (act == "add")
        {
            list.Add(new JsonObject { ["doctype"] = int.Parse(type), ["doctypeid"] = id });
        }
    });
    return Json(new { error = 0, message = "ok" });
}));

app.MapGet(Route("FavoriteDatabase", "wechat_my_zsdt_by_ajax"), (HttpContext c) => AsUser(c, user =>
{
    var all = state.Read(root => StateFile.UserList(root, data, "favorites", user).DeepClone().AsArray());
    var page = int.TryParse(Q(c, "p"), out var p) && p > 0 ? p : 1;
    var size = int.TryParse(Q(c, "pagesize"), out var s) && s > 0 ? s : 20;
    return Json(new { error = 0, message = "", total = all.Count, p = page, pagesize = size, data = all.Skip((page - 1) * size).Take(size) });
}));

// Private notes: action=save stores one note per document section (empty text deletes it),
// action=user lists the user's notes.
app.MapGet(Route("FavoriteDatabase", "PrivateNotesPost"), (HttpContext c) => AsUser(c, user =>
{
    var (action, docId, sectionId, text) = (Q(c, "action"), Q(c, "docid"), Q(c, "sectionid"), Q(c, "text"));
    if (action == "user")
    {
        return Json(new { success = true, data = state.Read(root => StateFile.UserList(root, data, "notes", user).DeepClone()) });
    }
    if (action != "save" || data.Document(docId) == null)
    {
        return Json(new { success = false, msg = action != "save" ? $"Unknown action \"{action}\"" : $"Unknown document {docId}" });
    }

    state.Update(root =>
    {
        var list = StateFile.UserList(root, data, "notes", user);
        foreach (var old in list.OfType<JsonObject>().Where(n => S(n, "DocumentId") == docId && S(n, "SectionId") == sectionId).ToList())
        {
            list.Remove(old);
        }
        if (text != "")
        {
            list.Add(new JsonObject
            {
                ["DocumentId"] = docId, ["SectionId"] = sectionId, ["SectionName"] = Q(c, "sectionname"), ["Text"] = text,
                ["Modified"] = DateTime.Today.ToString("yyyy-MM-dd"),
            });
        }
    });
    return Json(new { success = true, msg = "" });
}));

app.MapGet(Route("MyPageDatabase", "GetUserOrgLevel"), (HttpContext c) => AsUser(c, user =>
{
    IEnumerable<JsonObject> All(JsonNode? levels) => Objects(levels).SelectMany(l => All(l["subLevels"]).Prepend(l));
    string Name(string id) => S(All(data.Read("organisation.json")["levels"]).FirstOrDefault(l => S(l, "id") == id), "name");

    var record = data.User(user);
    var (level1, level2) = (S(record, "level1"), S(record, "level2"));
    return Json(new
    {
        success = true,
        data = new { UserName = user, Level1 = level1, Level1Text = Name(level1), Level2 = level2, Level2Text = Name(level1 + level2) },
    });
}));

// Open tasks grouped by type and codes, each group listing its documents and their databases.
app.MapGet(Route("MyPageDatabase", "GetMyTasks"), (HttpContext c) => AsUser(c, user => Json(new
{
    success = true,
    data = OpenTasks(user)
        .GroupBy(t => (Type: S(t, "type"), Approve: S(t, "approveCode"), Reject: S(t, "rejectCode")))
        .Select(g => new
        {
            TaskType = g.Key.Type,
            Endpoint = Base(c),
            ApproveCode = g.Key.Approve,
            RejectCode = g.Key.Reject,
            Documents = g.Select(t => new { Id = S(t, "doc"), DbFilePath = S(data.Document(S(t, "doc")), "db") }),
        }),
})));

// Task results go to the document's own database ({DbFilePath}/agent), relative to ApproveBaseEndpoint.
app.MapGet("/{dir}/{db}/aUpdateInfoDoc", (HttpContext c, string dir, string db) => AsUser(c, user => CompleteTask(c, user, dir + "/" + db, "ApproveDocument")));
app.MapGet("/{dir}/{db}/aSetReadReceipt", (HttpContext c, string dir, string db) => AsUser(c, user => CompleteTask(c, user, dir + "/" + db, "SignForDocument")));

app.Run();

string Route(string setupField, string agent) => "/" + databases[setupField] + "/" + agent;

string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";

string Q(HttpContext c, string key) => c.Request.Query[key].ToString();

long Since(HttpContext c) => long.TryParse(Q(c, "date"), out var date) ? date : 0;

IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");

string? UserOf(HttpContext c) =>
    c.Request.Cookies.TryGetValue(CookieName, out var token) && sessions.TryGetValue(token, out var user) ? user : null;

// No valid session cookie gives 401, on which the app logs in again and repeats the request once.
IResult Refusal(HttpContext c) => UserOf(c) == null ? Results.Unauthorized() : Results.StatusCode(StatusCodes.Status403Forbidden);

IResult AsUser(HttpContext c, Func<string, IResult> answer) => UserOf(c) is { } user ? answer(user) : Refusal(c);

string PublisherOf(JsonObject doc) =>
    new[] { S(doc, "publevel2id"), S(doc, "publevel1id"), "0000" }.First(level => level.Length > 0);

bool Readable(JsonObject doc, string? user) =>
    S(doc, "db") == PublicDb || user != null && OpenTasks(user).Any(t => S(t, "doc") == S(doc, "id"));

// A task is done once its result is stored; a signature counts only for the document's current version.
List<JsonObject> OpenTasks(string user) => state.Read(root => data.List("tasks.json")
    .Where(t => Same(S(t, "user"), user))
    .Where(t => !StateFile.Results(root).OfType<JsonObject>().Any(r =>
        Same(S(r, "user"), user) && S(r, "doc") == S(t, "doc") && S(r, "type") == S(t, "type")
        && (S(t, "type") != "SignForDocument" || S(r, "version") == S(data.Document(S(t, "doc")), "version"))))
    .ToList());

IResult CompleteTask(HttpContext c, string user, string db, string type)
{
    var doc = data.Document(Q(c, "id"));
    var task = OpenTasks(user).FirstOrDefault(t => S(t, "doc") == Q(c, "id") && S(t, "type") == type);
    var code = Q(c, "submitCode");
    var error =
        Q(c, "user") is { Length: > 0 } named && !Same(named, user) ? $"Signed in as {user}, not {named}"
        : doc == null || S(doc, "db") != db ? $"No document {Q(c, "id")} in {db}"
        : task == null ? $"No open {type} task on {Q(c, "id")}"
        : type == "ApproveDocument" && code != S(task, "approveCode") && code != S(task, "rejectCode") ? $"Unknown submit code \"{code}\""
        : type == "SignForDocument" && Q(c, "version") != S(doc, "version") ? $"Version {Q(c, "version")} is not the current version"
        : null;
    if (error != null)
    {
        return Json(new { success = false, msg = error });
    }

    state.Update(root => StateFile.Results(root).Add(new JsonObject
    {
        ["user"] = user, ["doc"] = S(doc, "id"), ["type"] = type, ["version"] = S(doc, "version"), ["code"] = code,
        ["accepted"] = type != "ApproveDocument" || code == S(task, "approveCode"), ["status"] = Q(c, "Status"),
        ["comment"] = Q(c, "rejecttxt"), ["time"] = DateTime.UtcNow.ToString("o"),
    }));
    return Json(new { success = true, msg = "" });
}

IResult Documents(HttpContext c, IEnumerable<JsonObject> docs)
{
    var list = docs.Select(d => DocumentJson(d, Since(c))).ToList();
    return Json(new { success = true, docs = list, count = list.Count });
}

// The document as the app's Document class reads it: server-only fields dropped, html packed, the
// validfor levels split by length into unit (4), department (6) and ward (8) lists.
JsonObject DocumentJson(JsonObject doc, long since)
{
    var changed = data.Changed("documents.json", Path.Combine("docs", S(doc, "file")));
    var levels = Strings(doc["validfor"]).ToList();
    var answer = (JsonObject)doc.DeepClone();
    foreach (var key in new[] { "db", "file", "validfor", "attachments", "localAdditions" })
    {
        answer.Remove(key);
    }
    foreach (var key in new[] { "name", "publisher", "publevel1id", "publevel2id", "version" })
    {
        answer[key] ??= "";
    }
    answer["lastmodified"] ??= DateTimeOffset.FromUnixTimeMilliseconds(changed).LocalDateTime.ToString("dd-MM-yyyy");
    answer["sections"] ??= new JsonArray();
    answer["html"] = Pack(data.Text(Path.Combine("docs", S(doc, "file"))));
    answer["unitlevels"] = string.Join(";", levels.Where(l => l.Length <= 4));
    answer["departmentlevels"] = string.Join(";", levels.Where(l => l.Length is 5 or 6));
    answer["wardlevels"] = string.Join(";", levels.Where(l => l.Length > 6));
    answer["modified"] = changed > since;
    return answer;
}
