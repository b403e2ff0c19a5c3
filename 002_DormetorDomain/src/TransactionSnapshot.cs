/*
 * Represents a basket as line items carrying product, department and category ids, a unit price
 * and a decimal quantity that can be fractional.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dormetor.Domain
{
    public sealed class TransactionLineItem
    {
        public string ProductId { get; }
        public string DepartmentId { get; }
        public string CategoryId { get; }
        public decimal UnitPrice { get; }
        public decimal Quantity { get; }
        /// <summary>
        /// Computed on each read as price times quantity, for example $2.50 × 1.5 = $3.75.
        /// </summary>
        public decimal ExtendedPrice => UnitPrice * Quantity;

        public TransactionLineItem(string productId, string departmentId, string categoryId, decimal unitPrice, decimal quantity)
        {
            ProductId = productId;
            DepartmentId = departmentId;
            CategoryId = categoryId;
            UnitPrice = unitPrice;
            Quantity = quantity;
        }
    }

    public sealed class TransactionSnapshot
    {
        public IReadOnlyList<TransactionLineItem> LineItems { get; }
        /// <summary>
        /// Re-summed from every line on each access; an empty basket gives 0.
        /// </summary>
        public decimal Subtotal => LineItems.Sum(li => li.ExtendedPrice);

        public TransactionSnapshot(IReadOnlyList<TransactionLineItem> lineItems)
        {
            LineItems = lineItems;
        }
    }
}
