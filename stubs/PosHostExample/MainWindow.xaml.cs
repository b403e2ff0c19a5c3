// An example POS host (stubs/PosHostExample), not the host: it does the host's part and no more,
// so the three plug-ins (001 loyalty, 005 under-cost, 006 age verification) can start. It
// registers its in-memory sale with the SDK's ServiceProvider, composes the plug-ins with MEF,
// shows each info panel under its Title, and raises the sale's events where a cashier's keys
// would. The plug-ins' licence gate stands first, as in the host: nothing here passes it.
// Runs on Windows only, against a SQL Server holding the POS database (see the README).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RetailHero.POS.Core.Shared.Contracts.Extensions;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using RetailHero.POS.Core.Shared.Services;

namespace PosHostExample;

public partial class MainWindow : Window
{
    private readonly InMemoryTransaction _transaction = new();
    private readonly IReadOnlyList<ICustomExtension> _extensions = Array.Empty<ICustomExtension>();

    [STAThread]
    public static void Main()
    {
        new Application().Run(new MainWindow());
    }

    public MainWindow()
    {
        InitializeComponent();

        // Registered before the plug-ins are built: each looks the sale up in its constructor.
        ServiceProvider.Instance.Register(typeof(ITransaction), _transaction);

        try
        {
            // The plug-ins' assemblies sit beside the exe (the project references build them
            // there). MEF makes one shared instance of each plug-in, serving both its exports.
            var container = new CompositionContainer(
                new DirectoryCatalog(AppContext.BaseDirectory, "Dormetor.*Pos.dll"));
            _extensions = container.GetExportedValues<ICustomExtension>().ToList();
            foreach (var panel in container.GetExportedValues<ICustomInfoPanelContent>())
            {
                PanelsHost.Children.Add(new GroupBox
                {
                    Header = panel.Title,
                    Content = panel.InfoPanelContent,
                    Margin = new Thickness(0, 0, 0, 8),
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("The plug-ins could not be composed:" + Environment.NewLine + ex);
        }

        _transaction.ItemEvent_Added += (item, e) => ShowSale();
        _transaction.ItemEvent_Changed += (item, e) => ShowSale();
        _transaction.ItemEvent_Deleted += (item, e) => ShowSale();
        // The sale's own events refresh the window, for what the cashier and the plug-ins change.
        _transaction.CustomerEvent_Selected += (customer, e) => ShowSale();
        ShowSale();
    }

    private void BeginSale_Click(object sender, RoutedEventArgs e)
    {
        _transaction.Begin();
        ShowSale();
    }

    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaleOpen())
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(LookupCodeBox.Text)
            || !decimal.TryParse(PriceBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var price)
            || !double.TryParse(QuantityBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var quantity))
        {
            MessageBox.Show("Enter a lookup code, a price and a quantity.");
            return;
        }
        _transaction.Scan(LookupCodeBox.Text.Trim(), DescriptionBox.Text.Trim(), price, quantity);
    }

    private void SelectCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaleOpen())
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(AccountNumberBox.Text))
        {
            MessageBox.Show("Enter an account number.");
            return;
        }
        _transaction.Customer_Add(AccountNumberBox.Text.Trim(), false);
    }

    /// <summary>The four loyalty keys: each button's Tag is its command string.</summary>
    private void CustomButton_Click(object sender, RoutedEventArgs e)
    {
        _transaction.RaiseCustomAction((string)((Button)sender).Tag);
        ShowSale();
    }

    private void Tender_Click(object sender, RoutedEventArgs e)
    {
        if (IsSaleOpen() && !_transaction.Tender())
        {
            MessageBox.Show("Tender cancelled.");
        }
        ShowSale();
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaleOpen())
        {
            return;
        }
        if (!_transaction.IsTendered)
        {
            MessageBox.Show("Tender first.");
            return;
        }
        if (!_transaction.Post())
        {
            MessageBox.Show("Post cancelled.");
        }
        ShowSale();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (IsSaleOpen())
        {
            _transaction.Cancel();
        }
        ShowSale();
    }

    private void LinesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _transaction.SelectedItem = LinesList.SelectedItem as ITransactionItem;
    }

    private bool IsSaleOpen()
    {
        if (_transaction.TransactionState != TransactionState.Started)
        {
            MessageBox.Show("Begin a sale first.");
            return false;
        }
        return true;
    }

    private void ShowSale()
    {
        var selected = _transaction.SelectedItem;
        LinesList.ItemsSource = _transaction.TransactionItemCollection.ToList();
        LinesList.SelectedItem = selected;

        var total = _transaction.TransactionItemCollection.Sum(line => line.EffectivePrice * (decimal)line.Quantity);
        SaleText.Text =
            $"{_extensions.Count} plug-in(s) loaded. Sale {_transaction.Transaction_Number}: "
            + $"{_transaction.TransactionState}{(_transaction.IsTendered ? ", tendered" : "")}. "
            + $"Customer: {_transaction.Customer?.AccountNumber ?? "none"}. Total {total:C}."
            + (string.IsNullOrEmpty(_transaction.Transaction_Comment)
                ? ""
                : Environment.NewLine + "Receipt comment: " + _transaction.Transaction_Comment);
    }
}
