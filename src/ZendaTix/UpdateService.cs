/*
 * Builds request URIs for files under the update base address and fetches a JSON file from there,
 * deserialized into the requested type.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZendaTix;

// The studio's update service: its address is the studio's site unless ZENDATIX_UPDATE_URL gives another.
static class UpdateService
{
    const string StudioAddress = "https://studio-home.example/";

    public static Uri GetAddress(string file)
    {
        string? configured = Environment.GetEnvironmentVariable("ZENDATIX_UPDATE_URL");
        string address = string.IsNullOrWhiteSpace(configured) ? StudioAddress : configured!;
        // Forcing exactly one trailing slash makes the file resolve under the base path; without
        // it, a base ending in /updates would lose that last segment.
        return new Uri(new Uri(address.TrimEnd('/') + "/"), file);
    }

    public static async Task<T?> GetJsonAsync<T>(HttpClient httpClient, string file, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient.GetAsync(GetAddress(file), cancellationToken);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
    }
}
