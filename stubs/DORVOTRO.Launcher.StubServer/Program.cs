// Stand-in for the maker's launcher server (not available here). It serves the launcher's server
// contract on 127.0.0.1 from a data folder: the catalog and its packages and the launcher's own
// update, which it zips and hashes itself. The licence server is not rebuilt: every licence call and licensed download is refused.
// The account calls are a plain sign-in stand-in: any e-mail with '@' and any non-empty password
// get a random token that expires; accounts own nothing (no entitlements).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DORVOTRO.Software.Launcher.Services;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var sessions = new ConcurrentDictionary<string, (string Email, DateTimeOffset ExpiresAt)>();
var dataDirectory = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));

app.MapGet("/catalog", (HttpRequest request, string? channel, string? architecture) =>
{
    var apps = new JsonArray();
    foreach (var folder in Directory.GetDirectories(Path.Combine(dataDirectory, "apps")).Order(StringComparer.Ordinal))
    {
        var entry = ReadManifest(folder);
        entry["release"] = CatalogRelease(request, folder, entry, channel ?? "stable", architecture ?? "", "download/" + Path.GetFileName(folder));
        apps.Add(entry);
    }
    return Results.Json(new JsonObject { ["ok"] = true, ["apps"] = apps });
});

app.MapGet("/download/{appKey}", (string appKey) =>
{
    var folder = Path.Combine(dataDirectory, "apps", appKey);
    if (!Path.GetFileName(folder).Equals(appKey, StringComparison.Ordinal) || !Directory.Exists(folder))
        return Refuse(StatusCodes.Status404NotFound, "not_found");
    // The licence server is not rebuilt here, so no lease is ever accepted for a download.
    if (ReadManifest(folder)["license_mode"]?.GetValue<string>() == "licensed")
        return Refuse(StatusCodes.Status403Forbidden, "license_invalid");
    return Results.File(BuildPackage(Path.Combine(folder, "files")), "application/zip", appKey + ".zip");
});

app.MapGet("/launcher/update", (HttpRequest request, string? channel, string? architecture, string? version) =>
{
    var folder = Path.Combine(dataDirectory, "launcher");
    var release = CatalogRelease(request, folder, ReadManifest(folder), channel ?? "stable", architecture ?? "", "launcher/download");
    var newer = release is not null && VersionComparer.Compare(release["version"]!.GetValue<string>(), version ?? "") > 0;
    return Results.Json(new JsonObject { ["ok"] = true, ["update_available"] = newer, ["release"] = newer ? release : null });
});

app.MapGet("/launcher/download", () =>
    Results.File(BuildPackage(Path.Combine(dataDirectory, "launcher", "files")), "application/zip", "launcher.zip"));

app.MapPost("/license/activate", () => Refuse(StatusCodes.Status403Forbidden, "license_invalid"));
app.MapPost("/license/trial", () => Refuse(StatusCodes.Status403Forbidden, "trial_unavailable"));
app.MapPost("/license/refresh", () => Refuse(StatusCodes.Status403Forbidden, "license_invalid"));
app.MapPost("/license/deactivate", () => Refuse(StatusCodes.Status403Forbidden, "license_invalid"));

app.MapPost("/account/login", (JsonObject body) =>
{
    var email = body["email"]?.GetValue<string>() ?? "";
    if (!email.Contains('@') || string.IsNullOrEmpty(body["password"]?.GetValue<string>()))
        return Refuse(StatusCodes.Status401Unauthorized, "invalid_credentials");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    var expiresAt = DateTimeOffset.UtcNow.AddHours(12);
    sessions[token] = (email, expiresAt);
    return Results.Json(new JsonObject { ["ok"] = true, ["access_token"] = token, ["expires_at"] = expiresAt.ToString("O") });
});

app.MapGet("/account/me", (HttpRequest request) =>
{
    if (!sessions.TryGetValue(BearerToken(request), out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
        return Refuse(StatusCodes.Status401Unauthorized, "unauthorized");
    return Results.Json(new JsonObject
    {
        ["ok"] = true,
        ["account"] = new JsonObject { ["email"] = session.Email, ["display_name"] = session.Email[..session.Email.IndexOf('@')] },
        ["expires_at"] = session.ExpiresAt.ToString("O"),
        ["entitlements"] = new JsonArray()
    });
});

app.MapPost("/account/logout", (HttpRequest request) =>
{
    sessions.TryRemove(BearerToken(request), out _);
    return Results.Json(new JsonObject { ["ok"] = true });
});

app.Run();

static string BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
}

static JsonObject ReadManifest(string folder)
    => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "app.json")))!.AsObject();

static IResult Refuse(int status, string error)
    => Results.Json(new JsonObject { ["ok"] = false, ["error"] = error }, statusCode: status);

/// <summary>
/// The manifest's release as the catalog shows it for one channel and architecture, with the
/// package's address, size and hashes filled in; null when none is published for them.
/// </summary>
static JsonNode? CatalogRelease(HttpRequest request, string folder, JsonObject entry, string channel, string architecture, string downloadPath)
{
    if (entry["release"] is not JsonObject release
        || release["channel"]?.GetValue<string>() != channel
        || release["architectures"] is not JsonArray architectures
        || !architectures.Any(x => x?.GetValue<string>() == architecture))
        return null;

    var files = Path.Combine(folder, "files");
    var package = BuildPackage(files);
    var result = release.DeepClone().AsObject();
    result.Remove("architectures");
    result["architecture"] = architecture;
    result["download_url"] = $"{request.Scheme}://{request.Host}/{downloadPath}";
    result["package_size"] = package.Length;
    result["sha256"] = Sha256(package);
    result["main_executable_sha256"] = Sha256(File.ReadAllBytes(Path.Combine(files, release["main_executable"]!.GetValue<string>())));
    return result;
}

/// <summary>
/// Zips a folder the same way every time (sorted entries, the files' own times and permissions),
/// so the catalog's size and SHA-256 match the download.
/// </summary>
static byte[] BuildPackage(string folder)
{
    using var buffer = new MemoryStream();
    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
    {
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'), CompressionLevel.Optimal);
    }
    return buffer.ToArray();
}

static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
