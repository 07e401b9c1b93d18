using System.Net;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

public sealed class CatalogService
{
    private readonly LauncherStorage _storage;

    public CatalogService(LauncherStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// The server's catalog for the channel and this machine's architecture, validated.
    /// </summary>
    public async Task<CatalogResponse> GetCatalogAsync(string channel)
    {
        var catalog = await LauncherApi.GetAsync<CatalogResponse>(
            "catalog?" + LauncherApi.Query(("channel", channel), ("architecture", RuntimeArchitecture.Current)),
            (error, status) => $"Server odmítl načtení katalogu ({(int)status}): {error ?? "neznámá chyba"}.");
        await ValidateCatalogAsync(catalog);
        return catalog;
    }

    /// <summary>
    /// Throws when the install path could not use the catalog: no app list, an app without key,
    /// or a release without a 64-hex SHA-256 or an absolute download address.
    /// </summary>
    public Task ValidateCatalogAsync(CatalogResponse catalog)
    {
        if (catalog.Apps is null) throw new InvalidDataException("Katalog neobsahuje seznam aplikací.");
        foreach (var app in catalog.Apps)
        {
            if (app is null || string.IsNullOrWhiteSpace(app.AppKey))
                throw new InvalidDataException("Katalog obsahuje aplikaci bez klíče.");
            var release = app.Release;
            if (release is null) continue;
            if (release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException($"Release aplikace {app.AppKey} nemá platný SHA-256.");
            if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url)
                || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException($"Release aplikace {app.AppKey} nemá platnou adresu ke stažení.");
        }
        return Task.CompletedTask;
    }
}
