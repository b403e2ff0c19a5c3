/*
 * Lets the user assign a Department, Category and Tax to each Brand/UOM row in an editable grid.
 * The window closes with a true DialogResult only once every row has a Department. Edits are
 * written into the caller's own row objects, so the caller reads the choices back from the list it
 * passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data.Pos;

namespace Dormetor.Admin
{
    /// <summary>Mutable row model for ItemCategoryMapWindow. Department is required to
    /// save; Category and Tax are optional.</summary>
    public sealed class ItemCategoryMapRow
    {
        public string Brand { get; init; } = string.Empty;
        public string Uom { get; init; } = string.Empty;
        public int ItemCount { get; init; }
        public int? DepartmentId { get; set; }
        public int? CategoryId { get; set; }
        public int? TaxId { get; set; }
    }

    /// <summary>Assigns every Brand/UOM pair to a Department, Category and/or Tax.
    /// The catalog lists are supplied by the caller, already fetched.</summary>
    public partial class ItemCategoryMapWindow : Window
    {
        private readonly IReadOnlyList<ItemCategoryMapRow> _rows;

        public IReadOnlyList<CatalogEntry> Departments { get; }
        public IReadOnlyList<CatalogEntry> Categories { get; }
        public IReadOnlyList<CatalogEntry> Taxes { get; }

        public ItemCategoryMapWindow(
            IReadOnlyList<ItemCategoryMapRow> rows,
            IReadOnlyList<CatalogEntry> departments,
            IReadOnlyList<CatalogEntry> categories,
            IReadOnlyList<CatalogEntry> taxes)
        {
            // The lists are assigned before InitializeComponent so they already hold values when
            // the XAML loads. These get-only properties raise no change notification.
            _rows = rows;
            Departments = departments;
            Categories = categories;
            Taxes = taxes;
            InitializeComponent();
            Loaded += (_, _) => MaxHeight = SystemParameters.WorkArea.Height * 0.9;
            MapGrid.ItemsSource = rows;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Pushes any cell still being edited into its row, so a Department picked just before
            // clicking OK is seen by the check below.
            MapGrid.CommitEdit();

            // Each row without a Department is named as Brand / Uom, for example "X / EA, X / CS".
            var missing = _rows.Where(r => r.DepartmentId is null)
                .Select(r => $"{r.Brand} / {r.Uom}").ToList();
            if (missing.Count > 0)
            {
                StatusText.Text = "Pick a Department for: " + string.Join(", ", missing);
                return;
            }
            DialogResult = true;
        }
    }
}
