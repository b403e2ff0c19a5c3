namespace Dormetor.Data.TobaccoCatalog;

/// <summary>
/// Resolved maps each requested code to its product; Unresolved holds the codes no tier matched,
/// each with the reason.
/// </summary>
public sealed record TobaccoProductResolution(
    IReadOnlyDictionary<string, ResolvedTobaccoProduct> Resolved,
    IReadOnlyList<(string Upc, string Reason)> Unresolved);
