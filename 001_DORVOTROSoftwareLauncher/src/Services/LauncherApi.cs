/*
 * Every request goes through SendAsync on one shared HttpClient with a 30-second timeout and a
 * versioned User-Agent. SendAsync resolves the path against the base address, attaches the
 * optional bearer token and reads the body as text before judging the status. This lets an error
 * reply be scanned for a server error code. Transport failures, timeouts, refusals and unreadable
 * JSON all become exceptions that carry user-facing text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DORVOTRO.Software.Launcher.Services;

/// <summary>
/// JSON calls to the launcher server at LauncherConstants.ApiBaseUri. A refused call (non-2xx)
/// throws with the Czech text that the caller gives for the server's error code.
/// </summary>
internal static class LauncherApi
{
    /// <summary>
    /// One client serves the whole process, so connections are reused and the headers set in
    /// CreateClient apply to every call.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    public static Task<T> GetAsync<T>(string path, Func<string?, HttpStatusCode, string> errorText, string? bearerToken = null)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, Address(path)), errorText, bearerToken);

    public static Task<T> PostAsync<T>(string path, object body, Func<string?, HttpStatusCode, string> errorText, string? bearerToken = null)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Post, Address(path)) { Content = JsonContent.Create(body) }, errorText, bearerToken);

    /// <summary>
    /// Only the values are escaped, not the names, so ("channel", "beta x") gives channel=beta%20x.
    /// </summary>
    public static string Query(params (string Name, string Value)[] values)
        => string.Join("&", values.Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value)));

    /// <summary>
    /// A relative path resolves under the base path because the base ends in a slash; a path that
    /// starts with '/' would replace the base's path.
    /// </summary>
    private static Uri Address(string path) => new(LauncherConstants.ApiBaseUri, path);

    private static async Task<T> SendAsync<T>(HttpRequestMessage request, Func<string?, HttpStatusCode, string> errorText, string? bearerToken)
    {
        using (request)
        {
            if (bearerToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request);
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException("Server DORVOTRO není dostupný. Zkontroluj připojení k internetu. (" + ex.Message + ")", ex);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient's timeout surfaces as TaskCanceledException, which is turned into the
                // did-not-respond message here.
                throw new InvalidOperationException("Server DORVOTRO neodpověděl včas.", ex);
            }

            using (response)
            {
                var raw = await response.Content.ReadAsStringAsync();
                // The raw body goes through InstallationService.ReadErrorCode, and that result
                // goes with the status to the caller's mapper.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(errorText(InstallationService.ReadErrorCode(raw), response.StatusCode));
                try
                {
                    // A body that is the literal null deserialises to null and is also reported as
                    // an invalid reply.
                    return JsonSerializer.Deserialize<T>(raw) ?? throw new JsonException("Prázdná odpověď.");
                }
                catch (JsonException ex)
                {
                    throw new InvalidDataException("Server DORVOTRO vrátil neplatnou odpověď.", ex);
                }
            }
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DORVOTRO-Software-Launcher/" + LauncherConstants.Version);
        return client;
    }
}
