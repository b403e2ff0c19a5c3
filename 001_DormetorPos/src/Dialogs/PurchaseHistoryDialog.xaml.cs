/*
 * Holds the customer name, sales, line loader, points balance and points history until
 * OnCreateViewModel passes them unchanged to a new PurchaseHistoryDialogViewModel.
 */
using System;
using System.Collections.Generic;
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.Pos.Dialogs
{
    public partial class PurchaseHistoryDialog : BaseRHControl
    {
        private readonly string _customerName;
        private readonly IReadOnlyList<PurchaseHistorySaleRow> _sales;
        /// <summary>
        /// Takes a sale's transaction number and returns its lines; the view model calls it only
        /// when a sale is selected.
        /// </summary>
        private readonly Func<int, IReadOnlyList<PurchaseHistoryLineRow>> _loadLines;
        /// <summary>
        /// A null balance marks a customer who is not a loyalty member.
        /// </summary>
        private readonly int? _balance;
        private readonly IReadOnlyList<PointsHistoryRow> _points;

        public PurchaseHistoryDialog(string customerName, IReadOnlyList<PurchaseHistorySaleRow> sales,
            Func<int, IReadOnlyList<PurchaseHistoryLineRow>> loadLines, int? balance, IReadOnlyList<PointsHistoryRow> points)
        {
            _customerName = customerName;
            _sales = sales;
            _loadLines = loadLines;
            _balance = balance;
            _points = points;

            InitializeComponent();
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            return new PurchaseHistoryDialogViewModel(_customerName, _sales, _loadLines, _balance, _points);
        }
    }
}
