using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Data.Pos;

namespace Dormetor.Admin;

/// <summary>
/// Modal choice of the physical Item, Department and Category tables among the database's tables.
/// On OK, UpdatedSettings holds the given settings with the chosen tables; the caller saves it.
/// </summary>
public partial class CatalogTableSetupWindow : Window
{
    private readonly SharedConnectionSettings _settings;

    public SharedConnectionSettings UpdatedSettings { get; private set; }

    public CatalogTableSetupWindow(string connectionString, SharedConnectionSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        UpdatedSettings = settings;

        IReadOnlyList<string> tables;
        try
        {
            tables = new PosCatalogAdapter().GetTableNames(connectionString);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not list the database's tables: {exception.Message}";
            OkButton.IsEnabled = false;
            return;
        }

        // Each box starts on the table in use now, when the database has it.
        Fill(ItemTableBox, tables, settings.EffectiveItemTable);
        Fill(DepartmentTableBox, tables, settings.EffectiveDepartmentTable);
        Fill(CategoryTableBox, tables, settings.EffectiveCategoryTable);
    }

    private static void Fill(ComboBox box, IReadOnlyList<string> tables, string current)
    {
        box.ItemsSource = tables;
        box.SelectedItem = tables.FirstOrDefault(t => t.Equals(current, StringComparison.OrdinalIgnoreCase));
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemTableBox.SelectedItem is not string itemTable ||
            DepartmentTableBox.SelectedItem is not string departmentTable ||
            CategoryTableBox.SelectedItem is not string categoryTable)
        {
            StatusText.Text = "Choose a table for each.";
            return;
        }

        UpdatedSettings = _settings with
        {
            ItemTable = itemTable,
            DepartmentTable = departmentTable,
            CategoryTable = categoryTable
        };
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
