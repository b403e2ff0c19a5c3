/*
 * Shows two grids of records for a date range chosen in two pickers: under-cost audit entries, and
 * discount events turned into display rows. The range defaults to the last 30 days and is reloaded
 * on Refresh. Each grid is loaded in its own try block, so an error in one grid leaves the other
 * grid filled.
 */
using System.Windows;
using Dormetor.Data;
using Dormetor.Data.ScanData;
using Dormetor.Domain;

namespace Dormetor.Admin;

public partial class AuditLogView
{
    /// <summary>
    /// Both repositories are built when the view is constructed, from the connection string set at
    /// that moment, so AppConnection must be configured before this view is created.
    /// </summary>
    private readonly UnderCostAuditLogRepository _repository = new(AppConnection.ConnectionString);
    private readonly ScanDataDiscountEventRepository _discountEventRepository = new(AppConnection.ConnectionString);

    public AuditLogView()
    {
        InitializeComponent();
        ToDatePicker.SelectedDate = DateTime.Today;
        FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
        LoadEntries();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadEntries();

    private void LoadEntries()
    {
        // A cleared picker falls back to the same defaults that the constructor sets.
        var fromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
        var toDate = ToDatePicker.SelectedDate ?? DateTime.Today;

        // Convert the calendar dates using the machine's local offset.
        try
        {
            var from = new DateTimeOffset(fromDate);
            // Midnight of the day after toDate, minus one tick, is the last instant of toDate
            // itself, so entries from any time on the end day are included.
            var to = new DateTimeOffset(toDate.AddDays(1).AddTicks(-1));
            AuditGrid.ItemsSource = _repository.GetByDateRange(from, to);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DORMETOR Admin");
        }

        // Discount events are loaded separately; a failure here only affects the discount grid,
        // never the under-cost audit grid above, which has already loaded.
        try
        {
            // This repository is given the plain calendar dates, with no offset and no end-of-day
            // adjustment.
            var discountEvents = _discountEventRepository.GetByDateRange(fromDate, toDate);
            DiscountEventGrid.ItemsSource = discountEvents.Select(e => new DiscountReportRow
            {
                DateText = e.TransactionDate.ToString("yyyy-MM-dd"),
                TransactionNumber = e.TransactionNumber,
                CustomerDisplay = string.IsNullOrWhiteSpace(e.CustomerName) ? "Guest" : e.CustomerName!,
                Provider = e.Provider,
                MultipackDiscountText = e.MultipackDiscountAmount.ToString("C"),
                LoyaltyDiscountText = e.LoyaltyDiscountAmount.ToString("C"),
                TotalDiscountText = e.TotalDiscountAmount.ToString("C"),
            }).ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DORMETOR Admin");
        }
    }
}
