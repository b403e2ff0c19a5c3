using System.Collections.Generic;

namespace Dormetor.Data;

/// <summary>
/// Splits large id collections for SQL <c>IN</c> queries (SQL Server limits ~2100 parameters per request).
/// </summary>
internal static class SqlParameterBatch
{
    /// <summary>
    /// Kept well under the roughly 2100 parameter limit so a query can add a few parameters of its
    /// own.
    /// </summary>
    internal const int MaxParametersPerBatch = 900;

    /// <summary>
    /// Yields full batches of batchSize, then any remainder; 1901 items give 900, 900 and 1. An
    /// empty source yields nothing.
    /// </summary>
    internal static IEnumerable<IReadOnlyList<T>> Batches<T>(
        IEnumerable<T> source,
        int batchSize = MaxParametersPerBatch)
    {
        var batch = new List<T>(batchSize);
        foreach (var item in source)
        {
            batch.Add(item);
            if (batch.Count != batchSize)
                continue;

            yield return batch;
            // A new list is allocated rather than cleared, because the yielded batch may still be
            // held by the caller.
            batch = new List<T>(batchSize);
        }

        if (batch.Count > 0)
            yield return batch;
    }
}
