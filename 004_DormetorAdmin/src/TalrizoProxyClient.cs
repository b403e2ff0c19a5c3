/*
 * Wraps the pricing proxy's HTTP endpoints. Each public method builds a URL from a caller-supplied
 * base address, sends a GET or a JSON POST through one HttpClient per instance, and passes every
 * response through ThrowIfFailedAsync before reading JSON. Non-success status codes surface as
 * TalrizoProxyException carrying the raw body, so callers can show the proxy's own error text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Dormetor.Data.Talrizo;

namespace Dormetor.Admin;

public sealed class TalrizoProxyException : Exception
{
    public int StatusCode { get; }

    public string ResponseBody { get; }

    /// <summary>
    /// The message is the response body itself when it has any non-whitespace text; otherwise it
    /// falls back to a line naming the status code, e.g. 502 with an empty body gives "Proxy
    /// returned 502."
    /// </summary>
    public TalrizoProxyException(int statusCode, string responseBody)
        : base(string.IsNullOrWhiteSpace(responseBody)
            ? $"Proxy returned {statusCode}."
            : responseBody)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }
}

public sealed class TalrizoProxyClient
{
    private readonly HttpClient _httpClient = new HttpClient();

    public async Task<TalrizoPricingSnapshotDto> GetPricingSnapshotAsync(
        string proxyBaseUrl,
        string rcn)
    {
        HttpResponseMessage response = await _httpClient.GetAsync(
            CombineUrl(proxyBaseUrl, "/api/pricing-snapshot/" + Uri.EscapeDataString(rcn)));

        await ThrowIfFailedAsync(response);

        TalrizoPricingSnapshotDto? snapshot =
            await response.Content.ReadFromJsonAsync<TalrizoPricingSnapshotDto>();

        // A body of JSON null deserializes to null, which is turned into an error here rather than
        // returned.
        return snapshot ?? throw new InvalidOperationException("Proxy returned an empty response.");
    }

    public async Task<TalrizoStoreProfileResultDto> GetStoreProfileAsync(
        string proxyBaseUrl,
        string rcn,
        string apiProductCode = "0001")
    {
        // The query string is appended after CombineUrl, so only the path part is joined to the
        // base.
        HttpResponseMessage response = await _httpClient.GetAsync(
            CombineUrl(proxyBaseUrl, "/api/store-profile/" + Uri.EscapeDataString(rcn)) +
            "?apiProductCode=" + Uri.EscapeDataString(apiProductCode));

        await ThrowIfFailedAsync(response);

        return await response.Content.ReadFromJsonAsync<TalrizoStoreProfileResultDto>()
            ?? throw new InvalidOperationException("Proxy returned an empty response.");
    }

    public Task<TalrizoEaivResponseDto?> SubmitEaivRecordAsync(
        string proxyBaseUrl,
        string rcn,
        string api,
        TalrizoEaivRecordDto record)
    {
        // Only a case-insensitive "Match" picks the match endpoint; any other value, including
        // null, posts to choice.
        string endpoint = string.Equals(api, "Match", StringComparison.OrdinalIgnoreCase)
            ? "match"
            : "choice";

        string path = "/api/eaiv/" + endpoint + "/" + Uri.EscapeDataString(rcn);

        return PostEaivAsync(proxyBaseUrl, path, record);
    }

    private async Task<TalrizoEaivResponseDto?> PostEaivAsync(
        string proxyBaseUrl,
        string path,
        TalrizoEaivRecordDto record)
    {
        HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
            CombineUrl(proxyBaseUrl, path),
            record);

        await ThrowIfFailedAsync(response);

        // Unlike the GET methods, a JSON null body is returned as null instead of throwing.
        return await response.Content.ReadFromJsonAsync<TalrizoEaivResponseDto>();
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync();
            throw new TalrizoProxyException((int)response.StatusCode, body);
        }
    }

    private static string CombineUrl(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + path;
    }
}
