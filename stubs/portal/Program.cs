// Stand-in for the portal server (https://portal.example), which can't be had here. Written from what
// the desktop's Backend and DesktopClient send and read: the accounts of accounts.json, sessions kept
// in memory, and each account's data seeded from data.json and changed in memory. It serves HTTPS on
// 127.0.0.1:443. Arguments: the certificate's PEM file, its key's PEM file, the folder of the seeds.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var folder = args.Length > 2 ? args[2] : AppContext.BaseDirectory;
var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "accounts.json")))!.AsArray().Select(a => a!.AsObject()).ToList();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json")))!.AsObject();
var sessions = new ConcurrentDictionary<string, JsonObject>();
var failures = new Dictionary<string, (int Count, DateTime LockedUntil)>();
var uploads = new ConcurrentDictionary<string, (string Name, byte[] Body)>();
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[0], args[1]))));
var app = builder.Build();

IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
IResult Error(string message, int status) => Json(new JsonObject { ["error"] = message }, status);
JsonObject? Account(HttpContext context) => context.Request.Cookies.TryGetValue("orbit_session", out var token) && sessions.TryGetValue(token, out var account) ? account : null;
JsonObject Data(JsonObject account) => data[(string)account["username"]!]!.AsObject();
string Revision(JsonObject account) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Data(account)["transactions"]!.ToJsonString())))[..16].ToLowerInvariant();
async Task<JsonObject?> Body(HttpContext context) { try { return JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject; } catch { return null; } }

// Every API path but sign-in and sign-out needs a live session.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/auth") || Account(context) != null) { await next(); return; }
    await Error("Sign in required.", 401).ExecuteAsync(context);
});

// Five wrong passwords in a row for one username lock it for a minute.
app.MapPost("/api/auth/login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    string username = form["username"].ToString(), password = form["password"].ToString(), returnTo = form["return_to"].ToString();
    JsonObject? account;
    lock (gate)
    {
        var now = DateTime.UtcNow;
        if (failures.TryGetValue(username, out var failure) && failure.LockedUntil > now) return Error("Too many sign-in attempts.", 429);
        account = accounts.FirstOrDefault(a => (string)a["username"]! == username && (string)a["password"]! == password);
        if (account == null)
        {
            int count = failure.LockedUntil != default ? 1 : failure.Count + 1;
            failures[username] = (count, count >= 5 ? now.AddMinutes(1) : default);
            return Error("The username or password was not accepted.", 401);
        }
        failures.Remove(username);
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = account;
    context.Response.Cookies.Append("orbit_session", token, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
    context.Response.Headers.Location = returnTo.StartsWith('/') && !returnTo.StartsWith("//") ? returnTo : "/workspace";
    return Results.StatusCode(303);
});

app.MapPost("/api/auth/logout", (HttpContext context) =>
{
    bool ended = context.Request.Cookies.TryGetValue("orbit_session", out var token) && sessions.TryRemove(token, out _);
    return Json(new JsonObject { ["signedOut"] = ended });
});

app.MapGet("/api/profile", (HttpContext context) =>
{
    var account = Account(context)!;
    return Json(new JsonObject { ["actorId"] = (string?)account["actorId"], ["name"] = (string?)account["name"], ["position"] = (string?)account["position"], ["department"] = (string?)account["department"], ["company"] = (string?)account["company"] });
});

app.MapGet("/api/preferences", (HttpContext context, string? view) =>
{
    var account = Account(context)!;
    var preferences = new JsonObject { ["actorId"] = (string?)account["actorId"], ["menus"] = account["menus"]!.DeepClone(), ["navigation"] = account["navigation"]!.DeepClone(), ["widgets"] = account["widgets"]!.DeepClone() };
    if (view == "mobile-shell") preferences["actor"] = new JsonObject { ["id"] = (string?)account["actorId"], ["name"] = (string?)account["name"] };
    return Json(preferences);
});

app.MapGet("/api/theme", (HttpContext context) =>
{
    var account = Account(context)!;
    return Json(new JsonObject { ["actorId"] = (string?)account["actorId"], ["admin"] = (bool)account["admin"]! });
});

app.MapGet("/api/store", (HttpContext context) =>
{
    lock (gate) return Json(new JsonObject { ["rows"] = Data(Account(context)!)["store"]!.DeepClone() });
});

app.MapPost("/api/store", async (HttpContext context) =>
{
    var row = await Body(context);
    if (row == null || row.Count == 0) return Error("A stock row is required.", 400);
    lock (gate)
    {
        var rows = Data(Account(context)!)["store"]!.AsArray();
        rows.Add(row);
        return Json(new JsonObject { ["added"] = row.DeepClone(), ["count"] = rows.Count });
    }
});

// The dashboard is answered in full unless the desktop already holds its current revision.
app.MapPost("/api/reader", async (HttpContext context) =>
{
    var request = await Body(context);
    if (request == null || (string?)request["action"] != "fetchDashboard") return Error("Unknown reader action.", 400);
    var account = Account(context)!;
    lock (gate)
    {
        var revision = Revision(account);
        var cached = request["cachedSourceModified"] as JsonArray ?? new JsonArray();
        if (cached.Any(r => r?.GetValueKind() == System.Text.Json.JsonValueKind.String && (string?)r == revision)) return Json(new JsonObject { ["unchanged"] = true, ["sourceModified"] = revision });
        return Json(new JsonObject { ["transactions"] = Data(account)["transactions"]!.DeepClone(), ["attachments"] = Data(account)["attachments"]!.DeepClone(), ["sourceModified"] = revision });
    }
});

app.MapGet("/api/daily-working-progress", (HttpContext context) =>
{
    var account = Account(context)!;
    if (!(bool)account["canSubmit"]!) return Error("Daily working progress is not assigned to this account.", 403);
    lock (gate) return Json(new JsonObject { ["canSubmit"] = true, ["actor"] = new JsonObject { ["id"] = (string?)account["actorId"], ["name"] = (string?)account["name"] }, ["entries"] = Data(account)["entries"]!.DeepClone() });
});

app.MapPost("/api/daily-working-progress", async (HttpContext context) =>
{
    var account = Account(context)!;
    if (!(bool)account["canSubmit"]!) return Error("Daily working progress is not assigned to this account.", 403);
    var entry = await Body(context);
    if (entry == null) return Error("An entry is required.", 400);
    lock (gate)
    {
        var entries = Data(account)["entries"]!.AsArray();
        entries.Add(entry);
        return Json(new JsonObject { ["saved"] = true, ["count"] = entries.Count });
    }
});

app.MapPost("/api/daily-working-progress/media", async (HttpContext context) =>
{
    string id = context.Request.Headers["X-DWP-Upload-ID"].ToString(), name = context.Request.Headers["X-DWP-Name"].ToString();
    if (id.Length == 0 || name.Length == 0) return Error("X-DWP-Upload-ID and X-DWP-Name are required.", 400);
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    uploads[id] = (name, body.ToArray());
    return Json(new JsonObject { ["uploadId"] = id, ["name"] = name, ["size"] = body.Length });
});

app.Run();
