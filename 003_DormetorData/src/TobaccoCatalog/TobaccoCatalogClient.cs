using System.Net.Http;
using System.Net.Http.Json;

namespace Dormetor.Data.TobaccoCatalog;

/// <summary>
/// The vendor's tobacco catalog over HTTP: the codes are POSTed as JSON <c>{"upcs": [...]}</c> to
/// <c>{base}/api/tobacco-catalog/lookup</c>, which answers with the array of entries it found.
/// A missing base URL or a failed call returns no entries, so the codes go on to the resolver's
/// later tiers as any code the catalog does not know.
/// </summary>
public sealed class TobaccoCatalogClient : ITobaccoCatalogClient
{
    private readonly HttpClient _httpClient = new HttpClient();

    public async Task<IEnumerable<TobaccoCatalogCacheEntry>> LookupAsync(string? licenseServerBaseUrl, IReadOnlyList<string> upcs)
    {
        if (string.IsNullOrWhiteSpace(licenseServerBaseUrl) || upcs.Count == 0)
            return Array.Empty<TobaccoCatalogCacheEntry>();

        try
        {
            // Trimming trailing slashes avoids a double slash before the path.
            using var response = await _httpClient.PostAsJsonAsync(
                licenseServerBaseUrl.TrimEnd('/') + "/api/tobacco-catalog/lookup",
                new { upcs });
            if (!response.IsSuccessStatusCode)
                return Array.Empty<TobaccoCatalogCacheEntry>();

            return await response.Content.ReadFromJsonAsync<List<TobaccoCatalogCacheEntry>>()
                ?? new List<TobaccoCatalogCacheEntry>();
        }
        catch (Exception)
        {
            // Unreachable host, timeout or an unreadable body: the catalog found nothing.
            return Array.Empty<TobaccoCatalogCacheEntry>();
        }
    }
}
