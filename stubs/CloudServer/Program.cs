// Stand-in for the program's cloud server, used for local runs and tests. All data live in memory.
// Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
// Routes follow the client's contract (stores, backups, sync, system control, licences).
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using static CloudStore;

// Builds a minimal ASP.NET Core app that listens on loopback port 5080 unless a urls setting is
// given, and serves every route from one CloudStore created at startup. Handlers read the body
// with ReadObject, which gives null for unreadable or non-object JSON. Errors go through Fail as a
// JSON object with success false and an HTTP status. The tenant comes from X-Tenant-Id, then
// X-Store-Id, then the tenantId query value, then the body. For backups the storeId query value is
// read first.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null); // backups can be large
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

var urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls)) builder.WebHost.UseUrls("http://127.0.0.1:5080");

var app = builder.Build();
var store = new CloudStore();

static IResult Ok(object? extra = null) => Results.Json(extra ?? new { success = true });
static IResult Fail(int status, string error) => Results.Json(new { success = false, error }, statusCode: status);

static async Task<JsonObject?> ReadObject(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
    catch (Exception) { return null; }
}

static string? Header(HttpRequest req, string name) =>
    req.Headers.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v.ToString()) ? v.ToString().Trim() : null;

static string? Query(HttpRequest req, string name) =>
    string.IsNullOrWhiteSpace(req.Query[name].ToString()) ? null : req.Query[name].ToString().Trim();

static string? TenantOf(HttpRequest req, JsonObject? body = null) =>
    Header(req, "X-Tenant-Id") ?? Header(req, "X-Store-Id") ?? Query(req, "tenantId") ?? (body == null ? null : FirstStr(body, "tenantId"));

static string? StoreIdOf(HttpRequest req) =>
    Query(req, "storeId") ?? Header(req, "X-Store-Id") ?? Header(req, "X-Tenant-Id");

// ---------------- Stores ----------------
app.MapPost("/api/evreza/admin/tenants", async (HttpRequest req) =>
{
    if (await ReadObject(req) is not { } b) return Fail(400, "Body must be a JSON object.");
    var name = FirstStr(b, "name");
    var password = Str(b["password"]);
    if (name == null || string.IsNullOrEmpty(password)) return Fail(400, "Store name and password are required.");
    var tenant = store.CreateTenant(name, password, FirstStr(b, "ownerName") ?? name, FirstStr(b, "ownerEmail") ?? "",
        FirstStr(b, "ownerPhone") ?? "", FirstStr(b, "city") ?? "", FirstStr(b, "country") ?? "TG");
    if (tenant == null) return Fail(409, $"A store named '{name}' already exists.");
    return Results.Json(new { success = true, tenant = tenant.ToJson() }, statusCode: 201);
});

app.MapPost("/api/evreza/auth/store-login", async (HttpRequest req) =>
{
    if (await ReadObject(req) is not { } b) return Fail(400, "Body must be a JSON object.");
    var nameOrCode = FirstStr(b, "nameOrCode");
    var password = Str(b["password"]);
    if (nameOrCode == null || string.IsNullOrEmpty(password)) return Fail(400, "Store name (or code) and password are required.");
    var (found, tenant) = store.Login(nameOrCode, password);
    if (!found) return Fail(404, "Unknown store.");
    if (tenant == null) return Fail(401, "Wrong password.");
    return Ok(new { success = true, tenant = tenant.ToJson() });
});

// ---------------- Backups ----------------
app.MapPost("/api/evreza/backup", async (HttpRequest req) =>
{
    var storeId = StoreIdOf(req);
    if (storeId == null) return Fail(400, "storeId is required.");
    var fileName = Query(req, "fileName") ?? Header(req, "X-File-Name");
    using var ms = new MemoryStream();
    if (req.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true)
    {
        IFormCollection form;
        try { form = await req.ReadFormAsync(); }
        catch (Exception ex) { return Fail(400, "Unreadable multipart body: " + ex.Message); }
        var file = form.Files.GetFile("backup");
        if (file == null) return Fail(400, "The multipart body has no 'backup' part.");
        await file.CopyToAsync(ms);
        fileName ??= file.FileName;
    }
    else await req.Body.CopyToAsync(ms);
    if (ms.Length == 0) return Fail(400, "The backup is empty.");
    fileName = string.IsNullOrWhiteSpace(fileName) ? "backup.zip" : Path.GetFileName(fileName);
    store.SaveBackup(storeId, ms.ToArray(), fileName);
    return Ok(new { success = true, storeId, fileName, size = ms.Length });
});

app.MapGet("/api/evreza/backup", (HttpRequest req) =>
{
    var storeId = StoreIdOf(req);
    if (storeId == null) return Fail(400, "storeId is required.");
    var backup = store.LatestBackup(storeId);
    return backup == null ? Fail(404, "No backup for this store.") : Results.File(backup.Data, "application/octet-stream", backup.FileName);
});

// ---------------- Sync ----------------
var sync = app.MapGroup("/api/evreza/sync");

// Reads the JSON body and the tenant, then runs the action; 400 when either is missing.
async Task<IResult> WithTenant(HttpRequest req, Func<string, JsonObject, IResult> action)
{
    if (await ReadObject(req) is not { } body) return Fail(400, "Body must be a JSON object.");
    return TenantOf(req, body) is { } tenant ? action(tenant, body) : Fail(400, "Tenant id is required (X-Tenant-Id).");
}

sync.MapPost("/heartbeat", (HttpRequest req) => WithTenant(req, (t, b) => { store.Heartbeat(t, b); return Ok(); }));

sync.MapPost("/sales", (HttpRequest req) => WithTenant(req, (t, b) =>
    store.AddSale(t, b) ? Ok() : Fail(400, "receiptNumber is required.")));

sync.MapPost("/sales/batch", (HttpRequest req) => WithTenant(req, (t, b) =>
{
    if (b["sales"] is not JsonArray sales) return Fail(400, "'sales' must be an array.");
    // A sale without a receipt number is skipped so it cannot block the whole batch.
    int stored = sales.OfType<JsonObject>().Count(s => store.AddSale(t, s));
    return Ok(new { success = true, stored, skipped = sales.Count - stored });
}));

sync.MapPost("/sales/cancel", (HttpRequest req) => WithTenant(req, (t, b) =>
{
    var receipt = FirstStr(b, "receiptNumber", "receipt_number");
    var receiptId = FirstStr(b, "receiptId", "id");
    if (receipt == null && receiptId == null) return Fail(400, "receiptNumber is required.");
    store.CancelSale(t, receipt, receiptId, Str(b["cancelledAt"]) ?? DateTimeOffset.UtcNow.ToString("o"), Str(b["cancelledBy"]) ?? "Admin");
    return Ok();
}));

sync.MapGet("/sales", (HttpRequest req) =>
{
    if (TenantOf(req) is not { } t) return Fail(400, "tenantId is required.");
    int limit = int.TryParse(Query(req, "limit"), out var l) && l > 0 ? Math.Min(l, 10_000) : 500;
    return Results.Json(store.Sales(t, limit));
});

sync.MapPost("/users", (HttpRequest req) => WithTenant(req, (t, b) =>
{
    if (b["users"] is not JsonArray users) return Fail(400, "'users' must be an array.");
    store.SetUsers(t, users);
    return Ok(new { success = true, count = users.Count });
}));

sync.MapPost("/inventory", (HttpRequest req) => WithTenant(req, (t, b) =>
{
    var (articles, removed) = store.PushInventory(t, b);
    return Ok(new { success = true, articles, newTombstones = removed });
}));

sync.MapGet("/inventory", (HttpRequest req) =>
    TenantOf(req) is { } t ? Results.Json(store.PullInventory(t)) : Fail(400, "tenantId is required."));

// ---------------- System control and licences ----------------
// No lock, no hotfix, no update.
app.MapGet("/api/evreza/system/control", () => Ok());

// This stand-in holds no signing key, so it can never issue a licence.
app.MapPost("/api/evreza/licences/request", () =>
    Results.Json(new { success = false, error = "Licence requests are not handled by this test server." }));

app.MapGet("/api/evreza/licences/status", (HttpRequest req) => Results.Json(new
{
    status = "REJECTED",
    reason = "This test server does not issue licences.",
    message = $"No licence can be issued for {Query(req, "hwid") ?? "this machine"} by this test server.",
}));

app.MapFallback(() => Fail(404, "Unknown route."));

app.Run();
return 0;
