namespace Dormetor.Data.TobaccoCatalog;

/// <summary>
/// Looks UPCs up in the vendor's tobacco catalog.
/// </summary>
public interface ITobaccoCatalogClient
{
    /// <summary>
    /// Returns the catalog entries found for the given codes; codes the catalog does not know are
    /// absent from the result.
    /// </summary>
    Task<IEnumerable<TobaccoCatalogCacheEntry>> LookupAsync(string? licenseServerBaseUrl, IReadOnlyList<string> upcs);
}
