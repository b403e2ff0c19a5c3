/*
 * A dialog for picking items, departments or categories from the POS catalog. It reads them
 * through PosCatalogAdapter, using the connection string and table names in AppConnection. Ids
 * passed in as comma-separated text are preselected whenever the list loads. Only items can be
 * searched; departments and categories are listed in full. OK returns the selected ids as
 * comma-separated text in ResultIds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dormetor.Data.Pos;

namespace Dormetor.Admin;

public partial class CatalogPickerWindow
{
    private readonly CatalogKind _kind;
    private readonly bool _multiSelect;
    private readonly HashSet<int> _initiallySelectedIds;
    private readonly PosCatalogAdapter _adapter = new();

    // Comma-separated ids of the entries the user selected (empty if they cancelled).
    public string ResultIds { get; private set; } = string.Empty;

    public CatalogPickerWindow(CatalogKind kind, bool multiSelect, string existingIdsCsv)
    {
        InitializeComponent();
        Loaded += OnLoaded;

        _kind = kind;
        _multiSelect = multiSelect;
        // Example: "3, x, ,7,3" gives {3, 7}: blank entries are removed, non-numeric ones are
        // skipped and duplicates collapse. A null string would throw here.
        _initiallySelectedIds = existingIdsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var parsed) ? parsed : (int?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();

        Title = kind switch
        {
            CatalogKind.Item => "Select Item(s)",
            CatalogKind.Department => "Select Department(s)",
            CatalogKind.Category => "Select Category(ies)",
            _ => "Select",
        };
        // Extended selection allows Ctrl- and Shift-clicks; Single allows one entry only.
        EntriesList.SelectionMode = multiSelect ? SelectionMode.Extended : SelectionMode.Single;
        InstructionText.Text = kind == CatalogKind.Item
            ? "Search by SKU or description, then select item(s)."
            : multiSelect
                ? "Select one or more, then click OK."
                : "Select one, then click OK.";
        SearchPanel.Visibility = kind == CatalogKind.Item ? Visibility.Visible : Visibility.Collapsed;

        // Added after OnLoaded, so the height limit is set before the first load; a null term
        // lists items without a search filter.
        Loaded += (_, _) => LoadEntries(null);
    }

    private void LoadEntries(string? searchTerm)
    {
        StatusText.Text = string.Empty;
        try
        {
            IReadOnlyList<CatalogEntry> entries = _kind switch
            {
                CatalogKind.Item => _adapter.SearchItems(AppConnection.ConnectionString, AppConnection.ItemTable, searchTerm),
                CatalogKind.Department => _adapter.GetDepartments(AppConnection.ConnectionString, AppConnection.DepartmentTable),
                CatalogKind.Category => _adapter.GetCategories(AppConnection.ConnectionString, AppConnection.CategoryTable),
                _ => Array.Empty<CatalogEntry>(),
            };

            // Each entry is shown as "Id - Name", for example "12 - Bakery".
            var items = entries.Select(entry => new EntryItem(entry.Id, $"{entry.Id} - {entry.Name}")).ToList();
            EntriesList.ItemsSource = items;
            // Each load replaces ItemsSource, which drops the current selection; only the initial
            // ids are selected again, so picks made before a new search are not kept.
            foreach (var item in items.Where(i => _initiallySelectedIds.Contains(i.Id)))
            {
                // SelectedItems.Add throws in single-select mode, so there the item is set as
                // SelectedItem; of several preselected ids the last one stays selected.
                if (_multiSelect)
                {
                    EntriesList.SelectedItems.Add(item);
                }
                else
                {
                    EntriesList.SelectedItem = item;
                }
            }
        }
        catch (Exception ex)
        {
            // For example, "Could not load Departments: …"; the list is left as it was before the
            // failed load.
            StatusText.Text = $"Could not load {_kind}s: {ex.Message}";
        }
    }

    private sealed record EntryItem(int Id, string Display)
    {
        public bool IsChecked { get; set; }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Keep the dialog within the screen's work area.
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e) => LoadEntries(SearchBox.Text);

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            LoadEntries(SearchBox.Text);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIds = EntriesList.SelectedItems.Cast<EntryItem>().Select(i => i.Id).ToList();
        // Multi-select results are joined with ", ", which the constructor's parsing reads back
        // when the text is passed in again.
        ResultIds = _multiSelect
            ? string.Join(", ", selectedIds)
            : selectedIds.Count > 0 ? selectedIds[0].ToString() : string.Empty;
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
