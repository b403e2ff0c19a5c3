using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// The proxy's store-profile answer for one RCN; StoreProfile may be empty or missing.
/// </summary>
public sealed record TalrizoStoreProfileResultDto(
    IReadOnlyList<TalrizoStoreProfileDto>? StoreProfile);
