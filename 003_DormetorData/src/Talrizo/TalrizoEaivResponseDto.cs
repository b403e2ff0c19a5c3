/*
 * Immutable reply records: a request id, a read-only list of status code-and-message entries, and
 * a type code.
 */
using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

public sealed record TalrizoEaivStatusDto(
    string StatusCode,
    string StatusMessage,
    string ConsumerMessage);

public sealed record TalrizoEaivResponseDto(
    string RequestId,
    IReadOnlyList<TalrizoEaivStatusDto> StatusData,
    string ConsumerTypeCd);
