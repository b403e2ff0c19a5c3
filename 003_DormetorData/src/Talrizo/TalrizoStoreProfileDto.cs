namespace Dormetor.Data.Talrizo;

/// <summary>
/// Store profile fields Talrizo keeps on file; any of them may be missing.
/// </summary>
public sealed record TalrizoStoreProfileDto(
    string? StoreNumber,
    string? StoreName,
    string? Address,
    string? City,
    string? State,
    string? Zip);
