using System.Collections.Generic;
using System.Linq;
using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// Turns raw cart lines into the domain snapshot, one line item per tuple, keeping their order.
    /// </summary>
    public static class TransactionSnapshotMapper
    {
        public static TransactionSnapshot Map(IReadOnlyList<(string Id, string Desc, string Cat, decimal Qty, decimal Ext)> lines)
            => new TransactionSnapshot(
                lines.Select(l => new TransactionLineItem(l.Id, l.Desc, l.Cat, l.Qty, l.Ext)).ToList());
    }
}
