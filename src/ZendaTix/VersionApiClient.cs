/*
 * Defines the shape of a version.json, which maps snake_case fields to properties, and a client
 * that fetches the latest one from the update service. VersionService reads the same type from the
 * installed game's version.json.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace ZendaTix;

sealed class VersionInfo
{
    [JsonPropertyName("version_number")]
    public string? VersionNumber { get; set; }

    [JsonPropertyName("filename")]
    public string? FileName { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    // A URL to the full changelog, or the changelog's text.
    [JsonPropertyName("changelog")]
    public string? ChangelogValue { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

sealed class VersionApiClient(HttpClient httpClient)
{
    /// <summary>
    /// The result is null when the body is the JSON literal null; HTTP failures throw.
    /// </summary>
    public Task<VersionInfo?> GetLatestVersionAsync(CancellationToken cancellationToken) =>
        UpdateService.GetJsonAsync<VersionInfo>(httpClient, "version.json", cancellationToken);
}
