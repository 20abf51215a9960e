// Stands in for the DESC server (not rebuilt): a small working stand-in that answers the sign-in,
// the upload API, the fileset content API and the update manifest that the uploader calls, doing
// the work on the data folder given by --data (default ./desc-data).
using System.Security.Cryptography;
using DescServer;
using Microsoft.AspNetCore.Http.Features;
using Mivatix.DESC.Client.Proxies.Upload;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
var store = new Store(app.Configuration["data"] ?? "./desc-data");
store.Log($"DESC stand-in serving data folder {store.Root}");

// Every /api route needs the bearer token of a signed-in user; each request is logged in one line.
app.Use(async (context, next) =>
{
    var request = context.Request;
    if (request.Path.StartsWithSegments("/api"))
    {
        var header = request.Headers.Authorization.ToString();
        var user = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && store.Tokens.TryGetValue(header[7..].Trim(), out var token) && token.ExpiresOn > DateTimeOffset.UtcNow
            ? store.Users.FirstOrDefault(u => u.Name == token.Name)
            : null;
        if (user is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            store.Log($"{request.Method} {request.Path}{request.QueryString} -> 401 (no valid token)");
            return;
        }
        context.Items["user"] = user;
    }
    await next();
    store.Log($"{request.Method} {request.Path}{request.QueryString} -> {context.Response.StatusCode}");
});

app.MapPost("/signin", (SignIn body) =>
{
    var user = store.Users.FirstOrDefault(u => string.Equals(u.Name, body.Name, StringComparison.OrdinalIgnoreCase));
    if (user is null)
        return Results.Problem(statusCode: 404, detail: $"There is no user called '{body.Name}'.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expiresOn = DateTimeOffset.UtcNow.AddHours(12);
    store.Tokens[token] = new TokenRecord(user.Name, expiresOn);
    store.Log($"{user.Name} signed in");
    return Results.Json(new { accessToken = token, uniqueId = user.UniqueId, expiresOn });
});

app.MapGet("/desc/DESC.Uploader.version.json", () =>
{
    var manifest = Path.Combine(store.Root, "DESC.Uploader.version.json");
    return File.Exists(manifest) ? Results.File(manifest, "application/json") : Results.NotFound();
});

var upload = app.MapGroup("/api/upload");
var partGate = new object();
string SessionFolder(string sessionId) => Path.Combine(store.Root, "uploads", sessionId);
bool KnownSession(string? sessionId) => Guid.TryParse(sessionId, out _) && Directory.Exists(SessionFolder(sessionId!));

upload.MapGet("/whoami", (HttpContext context) => Answer(((UserRecord)context.Items["user"]!).DisplayName));

upload.MapGet("/alias-settings", () =>
{
    var settings = store.Settings;
    return Answer(new AliasSettings { FilesetMoniker = settings.FilesetMoniker, RequestMoniker = settings.RequestMoniker });
});

upload.MapGet("/search", (string? query, int take) => Answer(store.Filesets
    .Where(f => f.Id.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)
        || (f.Title ?? "").Contains(query ?? "", StringComparison.OrdinalIgnoreCase))
    .Take(Math.Max(0, take))
    .Select(f => new Fileset { Id = f.Id, FilesetID = f.FilesetID, Title = f.Title, Description = f.Description, Owner = new FilesetOwner { Name = f.Owner } })
    .ToList()));

upload.MapPost("/initialize", (Guid filesetId, long bytes) =>
{
    if (store.Find(filesetId) is null)
        return Results.Problem(statusCode: 404, detail: $"There is no fileset {filesetId}.");
    var max = store.Settings.MaxUploadBytes;
    return bytes > max
        ? Refuse(false, $"An upload of {Store.Size(bytes)} is larger than the {Store.Size(max)} that DESC accepts.")
        : Answer(true);
});

upload.MapPost("/partial", async (HttpRequest request, Guid filesetId, string? sessionId) =>
{
    var fileset = store.Find(filesetId);
    if (fileset is null)
        return Refuse<string?>(null, $"There is no fileset {filesetId}.");
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file is null)
        return Refuse<string?>(null, "The request carries no file.");
    var max = store.Settings.MaxPartBytes;
    if (file.Length > max)
        return Refuse<string?>(null, $"A part of {Store.Size(file.Length)} is larger than the {Store.Size(max)} that DESC accepts in one part.");
    if (string.IsNullOrEmpty(sessionId))
        Directory.CreateDirectory(SessionFolder(sessionId = Guid.NewGuid().ToString()));
    else if (!KnownSession(sessionId))
        return Refuse<string?>(null, $"Upload session {sessionId} is not known.");

    string part;
    lock (partGate)
    {
        var number = Directory.GetFiles(SessionFolder(sessionId)).Length;
        part = Path.Combine(SessionFolder(sessionId), $"{number:D6}.part");
        File.Create(part).Dispose();
    }
    await using (var target = File.OpenWrite(part))
        await file.CopyToAsync(target);
    store.Log($"Upload {sessionId} to {fileset.Id}: part {Path.GetFileNameWithoutExtension(part)} of {file.Length} bytes");
    return Answer<string?>(sessionId);
});

upload.MapPost("/partial/complete", async (Guid filesetId, string? sessionId) =>
{
    var fileset = store.Find(filesetId);
    if (fileset is null)
        return Refuse(false, $"There is no fileset {filesetId}.");
    if (!KnownSession(sessionId))
        return Refuse(false, $"Upload session {sessionId} is not known.");

    var parts = Directory.GetFiles(SessionFolder(sessionId!)).Order(StringComparer.Ordinal).ToArray();
    var package = Path.Combine(Directory.CreateDirectory(Path.Combine(store.Root, "received", fileset.Id)).FullName, sessionId + ".zip");
    await using (var output = File.Create(package))
        foreach (var part in parts)
            await using (var input = File.OpenRead(part))
                await input.CopyToAsync(output);
    string md5;
    await using (var joined = File.OpenRead(package))
        md5 = Convert.ToHexString(await MD5.HashDataAsync(joined));
    Directory.Delete(SessionFolder(sessionId!), true);
    store.Log($"Upload {sessionId} to {fileset.Id} complete: {new FileInfo(package).Length} bytes in {parts.Length} parts, MD5 {md5}");
    return Answer(true);
});

upload.MapGet("/maintenance", () => Answer(store.Read<List<MaintenanceEvent>>("maintenance.json")
    .Where(e => e.EndUtc > DateTimeOffset.UtcNow)
    .ToList()));

FilesetApi.Map(app.MapGroup("/api/filesets/{filesetId:guid}"), store);

app.Run();

static IResult Answer<T>(T data) => Results.Json(new ApiResponse<T> { Success = true, Data = data });

static IResult Refuse<T>(T data, string message) => Results.Json(new ApiResponse<T> { Success = false, Data = data, Error = new ApiError { Message = message } });

internal sealed record SignIn(string Name);
