using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// Product entry with its identifier, name, brand and packings.
/// </summary>
public sealed record TalrizoProductDto(
    string? SKUGUID,
    string? SKUName,
    string? Brand,
    IReadOnlyList<TalrizoPackingDto>? Packings);
