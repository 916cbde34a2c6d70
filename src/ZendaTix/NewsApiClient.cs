/*
 * Fetches news.json from the update service and keeps only the items marked enabled.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace ZendaTix;

sealed class NewsInfo
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    // The URL of the item's image.
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// An item without this field deserializes as false and is filtered out.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}

sealed class NewsApiClient(HttpClient httpClient)
{
    public async Task<IReadOnlyList<NewsInfo>> GetNewsAsync(CancellationToken cancellationToken)
    {
        List<NewsInfo>? items = await UpdateService.GetJsonAsync<List<NewsInfo>>(httpClient, "news.json", cancellationToken);
        // A JSON null body gives an empty list; HTTP errors propagate from GetJsonAsync.
        return items?.Where(item => item.Enabled).ToList() ?? new List<NewsInfo>();
    }
}
