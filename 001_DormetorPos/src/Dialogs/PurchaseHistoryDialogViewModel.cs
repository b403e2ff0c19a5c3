using System;
using System.Collections.Generic;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// The customer's recent sales and points history. A sale's lines are loaded through the
    /// given loader only when that sale is selected.
    /// </summary>
    public sealed class PurchaseHistoryDialogViewModel : RHDialogViewModelBase
    {
        private readonly Func<int, IReadOnlyList<PurchaseHistoryLineRow>> _loadLines;
        private PurchaseHistorySaleRow? _selectedSale;
        private IReadOnlyList<PurchaseHistoryLineRow> _lines = Array.Empty<PurchaseHistoryLineRow>();

        public PurchaseHistoryDialogViewModel(string customerName, IReadOnlyList<PurchaseHistorySaleRow> sales,
            Func<int, IReadOnlyList<PurchaseHistoryLineRow>> loadLines, int? balance, IReadOnlyList<PointsHistoryRow> points)
        {
            CustomerName = customerName;
            Sales = sales;
            _loadLines = loadLines;
            // No balance means the customer is not a loyalty member.
            BalanceText = balance.HasValue ? $"{balance.Value} points" : "Not a loyalty member";
            Points = points;
        }

        public string CustomerName { get; }
        public IReadOnlyList<PurchaseHistorySaleRow> Sales { get; }
        public string BalanceText { get; }
        public IReadOnlyList<PointsHistoryRow> Points { get; }

        public PurchaseHistorySaleRow? SelectedSale
        {
            get { return _selectedSale; }
            set
            {
                if (ReferenceEquals(_selectedSale, value)) { return; }
                _selectedSale = value;
                NotifyPropertyChanged(nameof(SelectedSale));
                Lines = value == null
                    ? Array.Empty<PurchaseHistoryLineRow>()
                    : _loadLines(value.TransactionNumber);
            }
        }

        /// <summary>The selected sale's lines; empty while no sale is selected.</summary>
        public IReadOnlyList<PurchaseHistoryLineRow> Lines
        {
            get { return _lines; }
            private set { _lines = value; NotifyPropertyChanged(nameof(Lines)); }
        }

        protected override void OnExecuteCancelCommand(object parameter) => Close(false);
    }

    /// <summary>Per-sale summary row for the Purchase History dialog's list.</summary>
    public sealed class PurchaseHistorySaleRow
    {
        public int TransactionNumber { get; }
        public string Summary { get; }
        public string Detail { get; }

        public PurchaseHistorySaleRow(int transactionNumber, DateTime time, decimal total, int? points)
        {
            TransactionNumber = transactionNumber;
            // Current-culture formatting. For example, a 3:05 PM sale of 12.5 shows "03/04/2024
            // 3:05 PM   $12.50" under en-US.
            Summary = string.Format("{0:MM/dd/yyyy h:mm tt}   {1:C}", time, total);
            // Null or zero points show only the sale number. Positive points get "+" and negative
            // ones keep their "-".
            Detail = points.HasValue && points.Value != 0
                ? string.Format("Sale #{0} · {1}{2} pts", transactionNumber, points.Value > 0 ? "+" : string.Empty, points.Value)
                : string.Format("Sale #{0}", transactionNumber);
        }
    }

    /// <summary>One expanded line item under a chosen sale.</summary>
    public sealed class PurchaseHistoryLineRow
    {
        public string Description { get; }
        public string Detail { get; }

        public PurchaseHistoryLineRow(string description, string itemLookupCode, double quantity, decimal price)
        {
            // A blank description falls back to the lookup code, then to an empty string.
            Description = string.IsNullOrWhiteSpace(description) ? itemLookupCode ?? string.Empty : description;
            // Example: quantity 2.5 at 3 shows "2.5 × $3.00", and 2.0 shows "2 × $3.00".
            Detail = string.Format("{0:0.##} × {1:C}", quantity, price);
        }
    }

    /// <summary>Points-ledger history row. Type is the prettified entry kind;
    /// Points is shown with a sign, negated for redemptions and clawbacks; Reference shows
    /// numeric references as a sale number and a "CUSTOM:" reference as "Custom redemption".</summary>
    public sealed class PointsHistoryRow
    {
        public string Date { get; }
        public string Type { get; }
        public string Points { get; }
        public string Reference { get; }

        public PointsHistoryRow(PointsLedgerEntry entry)
        {
            // Redeemed and Clawback counts are negated for display, so Redeemed 50 shows "-50".
            // Every other type keeps the stored sign.
            int signed = entry.Type == LedgerEntryType.Redemption || entry.Type == LedgerEntryType.Clawback
                ? -entry.Points
                : entry.Points;
            Date = entry.OccurredAt.LocalDateTime.ToString("MM/dd/yyyy h:mm tt");
            Type = entry.Type switch
            {
                LedgerEntryType.Accrual => "Earned",
                LedgerEntryType.Redemption => "Redeemed",
                LedgerEntryType.Clawback => "Refund clawback",
                _ => "Adjustment"
            };
            // Zero shows as "0" with no sign.
            Points = (signed > 0 ? "+" : string.Empty) + signed;
            // Adjustments never show as a sale number, even when their reference is numeric.
            Reference = entry.Type != LedgerEntryType.ManualAdjustment && int.TryParse(entry.Reference, out _)
                ? "Sale #" + entry.Reference
                : entry.Reference?.StartsWith("CUSTOM:", StringComparison.Ordinal) == true ? "Custom redemption" : entry.Reference ?? string.Empty;
        }
    }
}
