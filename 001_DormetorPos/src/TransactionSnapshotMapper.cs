/*
 * Turns cart-line tuples into a TransactionSnapshot, with one TransactionLineItem per tuple in
 * input order. ToList copies the sequence immediately.
 */
using System.Collections.Generic;
using System.Linq;
using Dormetor.Domain;

namespace Dormetor.Pos
{
    public static class TransactionSnapshotMapper
    {
        public static TransactionSnapshot Map(IReadOnlyList<(string ProductId, string DepartmentId, string CategoryId, decimal UnitPrice, decimal Quantity)> lines)
            => new TransactionSnapshot(
                lines.Select(l => new TransactionLineItem(l.ProductId, l.DepartmentId, l.CategoryId, l.UnitPrice, l.Quantity)).ToList());
    }
}
