/*
 * Admin screen for the Scan Data extension, built on WPF code-behind with repository objects that
 * each open their own connection from AppConnection.ConnectionString. The constructor sets button
 * access from AdminSession and loads the saved state into the form. Handlers then edit store
 * settings, tobacco departments and manual products, and each writes straight to its repository
 * when saved. A weekly file is built in two steps: Generate builds the file and keeps it in the
 * _lastGenerated* fields, and Upload or Save to File then send exactly that stored text. Before
 * any upload or retry, the upload history is checked for an earlier attempt on the same week.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dormetor.Data.Talrizo;
using Dormetor.Data.Pos;
using Dormetor.Data.ScanData;
using Dormetor.Data.TobaccoCatalog;
using Dormetor.Domain;
using Dormetor.Licensing;

namespace Dormetor.Admin;

public partial class ScanDataView : UserControl
{
    /// <summary>
    /// Each repository is created once per view and lives as long as the control.
    /// </summary>
    private readonly ScanDataSettingsRepository _settingsRepository = new(AppConnection.ConnectionString);
    private readonly ScanDataTobaccoDepartmentRepository _tobaccoDepartmentRepository = new(AppConnection.ConnectionString);
    private readonly ScanDataManualProductRepository _manualProductRepository = new(AppConnection.ConnectionString);
    private readonly ScanDataCapturedLineRepository _capturedLineRepository = new(AppConnection.ConnectionString);
    private readonly ScanDataExtensionSettingsRepository _extensionSettingsRepository = new(AppConnection.ConnectionString);
    private readonly ScanDataDiscountEventRepository _discountEventRepository = new(AppConnection.ConnectionString);
    private readonly PosCatalogAdapter _catalogAdapter = new();
    private readonly TalrizoDiscountSettingsRepository _talrizoSettingsRepository = new(AppConnection.ConnectionString);
    private readonly TalrizoProxyClient _talrizoProxyClient = new();
    private readonly ScanDataUploadHistoryRepository _uploadHistoryRepository = new(AppConnection.ConnectionString);
    /// <summary>
    /// The four _lastGenerated* fields are written together only by a successful Generate and read
    /// by Save to File and Upload, so both send the previewed file and never rebuild it.
    /// </summary>
    private string? _lastGeneratedFileContent;
    private string? _lastGeneratedFileName;
    private DateTime _lastGeneratedWeekEndingDate;
    private int _lastGeneratedLineCount;
    /// <summary>
    /// When true, ExtensionEnabledCheckBox_Changed returns at once, so setting IsChecked from code
    /// does not save the setting or show the install prompt.
    /// </summary>
    bool _suppressToggleHandler;

    /// <summary>
    /// Read-only users still see every section, but the save buttons and the enable toggle start
    /// disabled; each handler also checks access again through RequireFull.
    /// </summary>
    public ScanDataView()
    {
        InitializeComponent();
        var fullAccess = AdminSession.HasFull(FeatureKey.ScanData);
        ExtensionEnabledCheckBox.IsEnabled = fullAccess;
        SaveSettingsButton.IsEnabled = fullAccess;
        SaveDepartmentsButton.IsEnabled = fullAccess;
        SaveManualProductButton.IsEnabled = fullAccess;
        ManualProductUnitOfMeasureComboBox.ItemsSource = new[] { "Each", "Pack", "Carton", "Can", "Roll", "Tray", "Case" };
        // All five loads share one try, so an exception in one of them skips every load after it,
        // and one message appears in the settings status line.
        try
        {
            LoadExtensionEnabledState();
            LoadSettings();
            LoadDepartments();
            LoadManualProducts();
            LoadUploadHistory();
        }
        catch (Exception ex)
        {
            StatusMessage.Show(SettingsStatusText, $"Could not load saved settings: {ex.Message}", ok: false);
        }

        // The date picker cannot go past the last completed week, and that week is preselected, so
        // the usual Generate needs no date choice.
        var mostRecentCompletedWeek = AgdcWeek.MostRecentCompleted(DateTime.Today);
        WeekEndingDatePicker.DisplayDateEnd = mostRecentCompletedWeek;
        WeekEndingDatePicker.SelectedDate = mostRecentCompletedWeek;
        // The discount report starts on the last 30 days up to today.
        ReportFromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
        ReportToDatePicker.SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// A marker file in the machine-wide application data folder mirrors the enabled flag on disk;
    /// the toggle handler creates it or deletes it.
    /// </summary>
    private static string MarkerFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormetor", "scandata-enabled.flag");

    /// <summary>
    /// Reads the stored flag and sets the checkbox without firing its handler. The configuration
    /// panel is greyed out whenever the extension is off.
    /// </summary>
    private void LoadExtensionEnabledState()
    {
        bool enabled = _extensionSettingsRepository.GetEnabled();
        // The try/finally resets the flag even if setting IsChecked throws, so later user clicks
        // are not ignored.
        _suppressToggleHandler = true;
        try { ExtensionEnabledCheckBox.IsChecked = enabled; }
        finally { _suppressToggleHandler = false; }
        ConfigurationSectionsPanel.IsEnabled = enabled;
        ExtensionToggleStatusText.Text = enabled
            ? "Enabled. Configure the settings below, then install/update the extension on this register from Settings > Update POS Extensions Now."
            : "Disabled - this extension is not installed on most registers by default. Enable it, configure it below, then install it.";
    }

    /// <summary>
    /// Shows the 25 most recent upload attempts and refreshes the auto-upload note from the current
    /// enabled flag.
    /// </summary>
    private void LoadUploadHistory()
    {
        var entries = _uploadHistoryRepository.GetRecent(take: 25);
        UploadHistoryGrid.ItemsSource = entries.Select(entry => new UploadHistoryRow
        {
            WeekEndingText = entry.WeekEndingDate.ToString("yyyy-MM-dd"),
            UploadedAtText = entry.UploadedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            FileName = entry.FileName,
            LineCount = entry.LineCount,
            TriggerType = entry.TriggerType,
            ResultText = entry.Success ? "Uploaded" : $"Failed: {entry.ErrorMessage}"
        }).ToList();
        // The enabled flag is read again here, so the note stays correct when this method runs on
        // its own after an upload.
        bool enabled = _extensionSettingsRepository.GetEnabled();
        AutoUploadStatusText.Text = enabled
            ? "Automatic weekly upload is active - a Windows Scheduled Task runs every Sunday at 6 AM and uploads the most recently completed week if it hasn't already succeeded, no manual step needed."
            : "Automatic weekly upload is off - enable the Scan Data extension above to turn it on (the scheduled task itself always installs when this app runs, but skips uploading while disabled).";
    }

    private void RefreshUploadHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        try { LoadUploadHistory(); }
        catch (Exception ex) { StatusMessage.Show(RetryStatusText, $"Could not load the upload history: {ex.Message}", ok: false); }
    }

    /// <summary>
    /// Retry is allowed only with full Scan Data access and only when a history row is selected.
    /// </summary>
    private void UploadHistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RetryUploadButton.IsEnabled = AdminSession.HasFull(FeatureKey.ScanData) && UploadHistoryGrid.SelectedItem is UploadHistoryRow;
    }

    /// <summary>
    /// Rebuilds the selected week from the captured lines and settings as they are now, not from
    /// the file that was sent before, and records the attempt with trigger "Retry".
    /// </summary>
    private async void RetryUploadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }
        // A failed parse of the row's date text ends the handler without a message.
        if (UploadHistoryGrid.SelectedItem is not UploadHistoryRow selected || !DateTime.TryParse(selected.WeekEndingText, out var weekEndingDate))
        {
            return;
        }
        // Any earlier attempt for this week needs a Yes from the user before it is sent again.
        if (!ConfirmPossibleDuplicate(weekEndingDate))
        {
            return;
        }

        RetryUploadButton.IsEnabled = false;
        // The status is shown in the normal text colour while the retry runs; StatusMessage.Show
        // replaces it when the retry ends.
        RetryStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        RetryStatusText.Text = $"Retrying week ending {weekEndingDate:yyyy-MM-dd}...";
        try
        {
            var enriched = await _capturedLineRepository.GetEnrichedForWeekAsync(weekEndingDate, "https://license.vendor.example", AppConnection.ItemTable, AppConnection.DepartmentTable, AppConnection.CategoryTable);
            var settings = _settingsRepository.GetSettings();
            // The file is built from the current settings, so a store name changed since the first
            // attempt also changes the file name built on the next line.
            var content = ScanDataFileWriter.Build(enriched, settings, weekEndingDate);
            var fileName = BuildFileName(settings, weekEndingDate);
            await ScanDataAutoUploadService.UploadAndRecordAsync(AppConnection.ConnectionString, weekEndingDate, fileName, content, enriched.Count, "Retry");
            StatusMessage.Show(RetryStatusText, $"Retried and uploaded {fileName}.", ok: true);
            LoadUploadHistory();
        }
        catch (Exception ex)
        {
            StatusMessage.Show(RetryStatusText, $"Retry failed: {ex.Message}", ok: false);
            // Reloading the list after a failure shows the failed attempt, if one was recorded. A
            // second error here is dropped so the first message stays on screen.
            try { LoadUploadHistory(); } catch { /* the failure is already shown above */ }
        }
        finally
        {
            // The button is enabled again whatever the result, even if no row is selected any
            // more.
            RetryUploadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Persists the toggle in the repository and in the marker file, then offers to install at once
    /// when it was turned on.
    /// </summary>
    private void ExtensionEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressToggleHandler) { return; }

        // Without full access, the click is undone by flipping IsChecked back, with the suppress
        // flag set so the flip does not run this handler again.
        if (!AdminSession.RequireFull(FeatureKey.ScanData))
        {
            _suppressToggleHandler = true;
            ExtensionEnabledCheckBox.IsChecked = !ExtensionEnabledCheckBox.IsChecked;
            _suppressToggleHandler = false;
            return;
        }

        var enabled = ExtensionEnabledCheckBox.IsChecked == true;
        try
        {
            // The repository is written before the marker file; if a file step throws, the catch
            // shows the error but the stored flag has already changed.
            _extensionSettingsRepository.SetEnabled(enabled);

            var markerDirectory = Path.GetDirectoryName(MarkerFilePath)!;
            if (enabled)
            {
                Directory.CreateDirectory(markerDirectory);
                // An empty file is enough, since only its presence is used.
                File.WriteAllText(MarkerFilePath, string.Empty);
            }
            else if (File.Exists(MarkerFilePath))
            {
                File.Delete(MarkerFilePath);
            }

            // The configuration panel follows the new state only after both writes have succeeded.
            ConfigurationSectionsPanel.IsEnabled = enabled;
            if (enabled)
            {
                ExtensionToggleStatusText.Text = "Enabled. Configure the settings below, then install it on this register now.";
                if (MessageBox.Show(
                        "Scan Data extension enabled. Install/update it on this register now?\n\nRMH POS and this app will be closed and restarted to apply it - make sure no sale is open.",
                        "DORMETOR Admin", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Fire-and-forget; the update restarts this app.
                    _ = AdminUpdates.UpdateEverythingAsync(force: true);
                }
            }
            else
            {
                ExtensionToggleStatusText.Text = "Disabled - the extension goes inert immediately (no restart needed). It stays installed on this register but does nothing until re-enabled; it is not automatically uninstalled.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage.Show(ExtensionToggleStatusText, $"Failed to save: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Copies saved settings into the text boxes, with null shown as empty. The one exception is
    /// the SFTP host, which falls back to a fixed default host name.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _settingsRepository.GetSettings();
        RetailControlNumberBox.Text = settings.RetailControlNumber ?? string.Empty;
        StoreNumberBox.Text = settings.StoreNumber ?? string.Empty;
        StoreNameBox.Text = settings.StoreName ?? string.Empty;
        StoreAddressBox.Text = settings.StoreAddress ?? string.Empty;
        StoreCityBox.Text = settings.StoreCity ?? string.Empty;
        StoreStateBox.Text = settings.StoreState ?? string.Empty;
        StoreZip4Box.Text = settings.StoreZip4 ?? string.Empty;
        StoreTelephoneBox.Text = settings.StoreTelephone ?? string.Empty;
        ProviderNameBox.Text = settings.ProviderName ?? string.Empty;
        LoyaltyPromotionCodeBox.Text = settings.LoyaltyPromotionCode ?? string.Empty;
        // The password box is never filled from storage; SaveSettingsButton_Click writes a
        // password only when one is typed.
        ReportAotCheckBox.IsChecked = settings.ReportAotScanData;
        SftpHostBox.Text = settings.SftpHost ?? "scandata2.insightsc3m.com";
        SftpUsernameBox.Text = settings.SftpUsername ?? string.Empty;
    }

    /// <summary>
    /// Builds one grid row per stored tobacco department, with the department name looked up in the
    /// catalog.
    /// </summary>
    private void LoadDepartments()
    {
        var tobaccoDepartments = _tobaccoDepartmentRepository.GetAll();
        var departmentNames = TryGetDepartmentNames();

        DepartmentsGrid.ItemsSource = tobaccoDepartments.Select(d => new TobaccoDepartmentRow
        {
            DepartmentId = d.DepartmentId,
            DepartmentName = departmentNames.TryGetValue(d.DepartmentId, out var name) ? name : "(unknown)",
            DefaultManufacturer = d.DefaultManufacturer
        }).ToList();
    }

    private Dictionary<int, string> TryGetDepartmentNames() =>
        TryGetNames(() => _catalogAdapter.GetDepartments(AppConnection.ConnectionString, AppConnection.DepartmentTable));

    private Dictionary<int, string> TryGetCategoryNames() =>
        TryGetNames(() => _catalogAdapter.GetCategories(AppConnection.ConnectionString, AppConnection.CategoryTable));

    /// <summary>
    /// Any exception from the loader turns into an empty map, and so does a duplicate Id, which
    /// makes ToDictionary throw. Callers then show ids with "(unknown)" and the grids still load.
    /// </summary>
    private static Dictionary<int, string> TryGetNames(Func<IEnumerable<Dormetor.Data.Pos.CatalogEntry>> load)
    {
        try { return load().ToDictionary(e => e.Id, e => e.Name); }
        catch { return new Dictionary<int, string>(); }
    }

    /// <summary>
    /// Each manual product becomes a display row with raw ids and readable labels. For example,
    /// department 12 named "Cigarettes" shows "12 - Cigarettes", and a name not found shows just
    /// "12".
    /// </summary>
    private void LoadManualProducts()
    {
        var manualProducts = _manualProductRepository.GetAll();
        var departmentNames = TryGetDepartmentNames();
        var categoryNames = TryGetCategoryNames();

        ManualProductsGrid.ItemsSource = manualProducts.Select(p => new ManualProductRow
        {
            Upc = p.Upc,
            Description = p.Description,
            DepartmentId = p.DepartmentId,
            DepartmentDisplay = departmentNames.TryGetValue(p.DepartmentId, out var deptName) ? $"{p.DepartmentId} - {deptName}" : $"{p.DepartmentId}",
            CategoryId = p.CategoryId,
            CategoryDisplay = p.CategoryId is { } catId ? (categoryNames.TryGetValue(catId, out var catName) ? $"{catId} - {catName}" : catId.ToString()) : string.Empty,
            Manufacturer = p.Manufacturer,
            UnitOfMeasure = p.UnitOfMeasure,
            ConsumerUnitsPerUnit = p.ConsumerUnitsPerUnit,
            ParentUpc = p.ParentUpc,
            ParentUnitQuantity = p.ParentUnitQuantity,
            ParentDisplay = string.IsNullOrWhiteSpace(p.ParentUpc) ? string.Empty : $"{p.ParentUpc}{(p.ParentUnitQuantity is { } q ? $" ({q:0.####}/parent)" : string.Empty)}"
        }).ToList();
    }

    /// <summary>
    /// The live counter turns red past ScanDataFileWriter.MaxSkuDescriptionLength but does not stop
    /// typing.
    /// </summary>
    private void ManualProductDescriptionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var length = ManualProductDescriptionBox.Text.Length;
        ManualProductDescriptionCounterText.Foreground = length > ScanDataFileWriter.MaxSkuDescriptionLength
            ? (System.Windows.Media.Brush)FindResource("DangerBrush")
            : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        ManualProductDescriptionCounterText.Text = $"{length}/{ScanDataFileWriter.MaxSkuDescriptionLength} characters";
    }

    /// <summary>
    /// The department and category picked in the manual product form live in these fields, not in a
    /// text box; the label shows the text, and save reads the id from here.
    /// </summary>
    private int? _selectedManualProductDepartmentId;
    private int? _selectedManualProductCategoryId;

    /// <summary>
    /// Opens the catalog picker in single-select mode with the current department preselected. The
    /// chosen id and its label change only if the dialog is confirmed and returns one whole number.
    /// </summary>
    private void ChooseManualProductDepartmentButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new CatalogPickerWindow(CatalogKind.Department, false, _selectedManualProductDepartmentId?.ToString() ?? string.Empty)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true && int.TryParse(picker.ResultIds, out var departmentId))
        {
            var name = TryGetDepartmentNames().TryGetValue(departmentId, out var n) ? n : "(unknown)";
            _selectedManualProductDepartmentId = departmentId;
            ManualProductDepartmentText.Text = $"{departmentId} - {name}";
        }
    }

    /// <summary>
    /// Works like the department picker but for the optional category;
    /// ClearManualProductCategoryButton_Click is how it is set back to none.
    /// </summary>
    private void ChooseManualProductCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new CatalogPickerWindow(CatalogKind.Category, false, _selectedManualProductCategoryId?.ToString() ?? string.Empty)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true && int.TryParse(picker.ResultIds, out var categoryId))
        {
            var name = TryGetCategoryNames().TryGetValue(categoryId, out var n) ? n : "(unknown)";
            _selectedManualProductCategoryId = categoryId;
            ManualProductCategoryText.Text = $"{categoryId} - {name}";
        }
    }

    private void ClearManualProductCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedManualProductCategoryId = null;
        ManualProductCategoryText.Text = string.Empty;
    }

    /// <summary>
    /// Validates the form, then inserts or updates the manual product keyed by UPC and reloads the
    /// grid.
    /// </summary>
    private void SaveManualProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }

        var upc = ManualProductUpcBox.Text.Trim();
        var description = ManualProductDescriptionBox.Text.Trim();
        // UPC, description and department are checked by ScanDataManualProduct.Validate;
        // manufacturer is checked here as well, and all messages are joined into one status line.
        var errors = ScanDataManualProduct.Validate(upc, description, _selectedManualProductDepartmentId);
        // A blank, unparsable, zero or negative value becomes 1, so "0" saves as 1 and "12" saves
        // as 12. Parsing follows the current culture.
        var consumerUnitsPerUnit = decimal.TryParse(ManualProductConsumerUnitsBox.Text, out var cu) && cu > 0 ? cu : 1m;
        // An unparsable parent quantity is saved as null, not rejected.
        decimal? parentQuantity = decimal.TryParse(ManualProductParentQuantityBox.Text, out var pq) ? pq : null;
        if (string.IsNullOrWhiteSpace(ManualProductManufacturerBox.Text))
        {
            errors = errors.Concat(new[] { "Manufacturer is required." }).ToList();
        }
        if (errors.Count > 0)
        {
            StatusMessage.Show(ManualProductStatusText, string.Join(" ", errors), ok: false);
            return;
        }

        try
        {
            // An existing row for this UPC gives back its CreatedAtUtc, so an edit keeps the first
            // creation time and changes only the updated time.
            var existing = _manualProductRepository.GetByUpcs(new[] { upc }).Values.FirstOrDefault();
            var now = DateTime.UtcNow;
            var product = new ScanDataManualProduct(
                upc,
                description,
                _selectedManualProductDepartmentId!.Value,
                _selectedManualProductCategoryId,
                ManualProductManufacturerBox.Text.Trim(),
                string.IsNullOrWhiteSpace(ManualProductUnitOfMeasureComboBox.Text) ? "Each" : ManualProductUnitOfMeasureComboBox.Text.Trim(),
                consumerUnitsPerUnit,
                NullIfEmpty(ManualProductParentUpcBox.Text),
                parentQuantity,
                existing?.CreatedAtUtc ?? now,
                now);
            _manualProductRepository.Upsert(product);
            LoadManualProducts();
            ClearManualProductForm();
            StatusMessage.Show(ManualProductStatusText, $"Saved {upc}.", ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(ManualProductStatusText, $"Save failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Loads the selected product back into the form so Save updates it. A null selection, for
    /// example after the grid is reloaded, only disables Delete.
    /// </summary>
    private void ManualProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DeleteManualProductButton.IsEnabled = AdminSession.HasFull(FeatureKey.ScanData) && ManualProductsGrid.SelectedItem is ManualProductRow;

        if (ManualProductsGrid.SelectedItem is not ManualProductRow row)
        {
            return;
        }

        ManualProductUpcBox.Text = row.Upc;
        ManualProductDescriptionBox.Text = row.Description;
        _selectedManualProductDepartmentId = row.DepartmentId;
        ManualProductDepartmentText.Text = row.DepartmentDisplay;
        _selectedManualProductCategoryId = row.CategoryId;
        ManualProductCategoryText.Text = row.CategoryId is null ? string.Empty : row.CategoryDisplay;
        ManualProductManufacturerBox.Text = row.Manufacturer;
        ManualProductUnitOfMeasureComboBox.Text = row.UnitOfMeasure;
        // Numbers are written back in the current culture so Save's decimal.TryParse reads them
        // the same way.
        ManualProductConsumerUnitsBox.Text = row.ConsumerUnitsPerUnit.ToString(CultureInfo.CurrentCulture);
        ManualProductParentUpcBox.Text = row.ParentUpc ?? string.Empty;
        ManualProductParentQuantityBox.Text = row.ParentUnitQuantity?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// Clearing the selection raises SelectionChanged with no item, which only disables Delete.
    /// </summary>
    private void ClearManualProductFormButton_Click(object sender, RoutedEventArgs e)
    {
        ClearManualProductForm();
        ManualProductsGrid.SelectedItem = null;
    }

    /// <summary>
    /// Resets the fields, the stored department and category ids, and the status text; it does not
    /// touch the grid selection.
    /// </summary>
    private void ClearManualProductForm()
    {
        ManualProductUpcBox.Text = string.Empty;
        ManualProductDescriptionBox.Text = string.Empty;
        _selectedManualProductDepartmentId = null;
        ManualProductDepartmentText.Text = string.Empty;
        _selectedManualProductCategoryId = null;
        ManualProductCategoryText.Text = string.Empty;
        ManualProductManufacturerBox.Text = string.Empty;
        ManualProductUnitOfMeasureComboBox.Text = string.Empty;
        ManualProductConsumerUnitsBox.Text = string.Empty;
        ManualProductParentUpcBox.Text = string.Empty;
        ManualProductParentQuantityBox.Text = string.Empty;
        ManualProductStatusText.Text = string.Empty;
    }

    /// <summary>
    /// Removes the selected product by its UPC, then reloads the grid and empties the form.
    /// </summary>
    private void DeleteManualProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }

        if (ManualProductsGrid.SelectedItem is not ManualProductRow row)
        {
            return;
        }

        try
        {
            _manualProductRepository.Remove(row.Upc);
            LoadManualProducts();
            ClearManualProductForm();
            StatusMessage.Show(ManualProductStatusText, $"Deleted {row.Upc}.", ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(ManualProductStatusText, $"Delete failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Writes every text field as trimmed text, or null when blank, so whitespace never reaches
    /// storage.
    /// </summary>
    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }

        try
        {
            var settings = new ScanDataSettings(
                RetailControlNumber: NullIfEmpty(RetailControlNumberBox.Text),
                StoreNumber: NullIfEmpty(StoreNumberBox.Text),
                StoreName: NullIfEmpty(StoreNameBox.Text),
                StoreAddress: NullIfEmpty(StoreAddressBox.Text),
                StoreCity: NullIfEmpty(StoreCityBox.Text),
                StoreState: NullIfEmpty(StoreStateBox.Text),
                StoreZip4: NullIfEmpty(StoreZip4Box.Text),
                StoreTelephone: NullIfEmpty(StoreTelephoneBox.Text),
                ProviderName: NullIfEmpty(ProviderNameBox.Text),
                SftpHost: NullIfEmpty(SftpHostBox.Text),
                SftpUsername: NullIfEmpty(SftpUsernameBox.Text),
                ReportAotScanData: ReportAotCheckBox.IsChecked == true,
                LoyaltyPromotionCode: NullIfEmpty(LoyaltyPromotionCodeBox.Text));
            _settingsRepository.SaveSettings(settings);
            // An empty password box keeps the stored password. A typed one is saved separately and
            // then cleared from the box.
            if (SftpPasswordBox.Password.Length > 0)
            {
                _settingsRepository.SaveSftpPassword(SftpPasswordBox.Password);
                SftpPasswordBox.Clear();
            }
            StatusMessage.Show(SettingsStatusText, "Saved.", ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(SettingsStatusText, $"Save failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Fills store fields from the store profile returned by _talrizoProxyClient without saving
    /// anything; the user must still click Save Settings.
    /// </summary>
    private async void PullFromTalrizoButton_Click(object sender, RoutedEventArgs e)
    {
        TalrizoPullSettings talrizoSettings;
        // Pull settings are read before any network call; if the read fails, the handler stops
        // with a message.
        try { talrizoSettings = _talrizoSettingsRepository.GetPullSettings(); }
        catch (Exception ex) { StatusMessage.Show(PullFromTalrizoStatusText, $"Pull failed: {ex.Message}", ok: false); return; }
        // A typed RCN takes precedence over the one saved for Talrizo Sync.
        var rcn = NullIfEmpty(RetailControlNumberBox.Text) ?? talrizoSettings.Rcn;
        if (string.IsNullOrWhiteSpace(rcn))
        {
            StatusMessage.Show(PullFromTalrizoStatusText, "No RCN set - enter one above, or set it on the Talrizo Sync tab first.", ok: false);
            return;
        }
        // Both an RCN and a proxy base URL are needed; a missing one stops the pull with a message
        // that says where to set it.
        if (string.IsNullOrWhiteSpace(talrizoSettings.ProxyBaseUrl))
        {
            StatusMessage.Show(PullFromTalrizoStatusText, "No Talrizo Proxy URL configured - set it on the Talrizo Sync tab first.", ok: false);
            return;
        }

        // The button stays disabled during the call so the pull cannot run twice at once; the
        // finally block enables it again.
        PullFromTalrizoButton.IsEnabled = false;
        PullFromTalrizoStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        PullFromTalrizoStatusText.Text = "Pulling from Talrizo...";
        try
        {
            var response = await _talrizoProxyClient.GetStoreProfileAsync(talrizoSettings.ProxyBaseUrl, rcn, "0001");
            // Only the first profile in the response is used; a null or empty list is treated as
            // no profile.
            var profile = response.StoreProfile?.FirstOrDefault();
            if (profile is null)
            {
                StatusMessage.Show(PullFromTalrizoStatusText, $"Talrizo has no store profile on file for RCN {rcn}.", ok: false);
                return;
            }

            // Only overwrite a field if Talrizo actually returned a value for it - an empty field
            // in the response means "not on file", not "blank out what you already typed".
            RetailControlNumberBox.Text = rcn;
            // Each field is overwritten only when Talrizo returns a value for it. Nothing is saved
            // until Save Settings is clicked.
            if (!string.IsNullOrWhiteSpace(profile.StoreNumber)) { StoreNumberBox.Text = profile.StoreNumber; }
            if (!string.IsNullOrWhiteSpace(profile.StoreName)) { StoreNameBox.Text = profile.StoreName; }
            if (!string.IsNullOrWhiteSpace(profile.Address)) { StoreAddressBox.Text = profile.Address; }
            if (!string.IsNullOrWhiteSpace(profile.City)) { StoreCityBox.Text = profile.City; }
            if (!string.IsNullOrWhiteSpace(profile.State)) { StoreStateBox.Text = profile.State; }
            if (!string.IsNullOrWhiteSpace(profile.Zip)) { StoreZip4Box.Text = profile.Zip; }
            // Telephone isn't part of Talrizo's store profile - left for the user to enter manually.
            StatusMessage.Show(PullFromTalrizoStatusText, "Pulled from Talrizo. Telephone isn't part of Talrizo's data - enter it manually if needed. Click Save Settings below to keep this.", ok: true);
        }
        catch (TalrizoProxyException proxyEx)
        {
            // Proxy errors show their status code; other exceptions show only their message.
            StatusMessage.Show(PullFromTalrizoStatusText, $"Pull failed ({proxyEx.StatusCode}): {proxyEx.Message}", ok: false);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(PullFromTalrizoStatusText, $"Pull failed: {ex.Message}", ok: false);
        }
        finally
        {
            PullFromTalrizoButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the multi-select department picker preset to the ids now in the grid, then rebuilds
    /// the grid to match the choice; nothing is saved until Save Departments.
    /// </summary>
    private void ChooseDepartmentsButton_Click(object sender, RoutedEventArgs e)
    {
        var existingRows = (DepartmentsGrid.ItemsSource as IEnumerable<TobaccoDepartmentRow>)?.ToList() ?? new List<TobaccoDepartmentRow>();
        var preselected = string.Join(",", existingRows.Select(r => r.DepartmentId));
        var picker = new CatalogPickerWindow(CatalogKind.Department, true, preselected)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() != true) { return; }

        // The picker returns a comma-separated id list; blank or non-numeric entries are dropped,
        // so "3, x,7," gives [3, 7].
        var chosenIds = picker.ResultIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) ? (int?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();

        // Rows for ids that are still chosen are kept as they are, with any DefaultManufacturer
        // typed in the grid. New ids get a catalog name and no manufacturer, and rows follow the
        // picker's order.
        var existingByDepartmentId = existingRows.ToDictionary(r => r.DepartmentId);
        var departmentNames = TryGetDepartmentNames();
        DepartmentsGrid.ItemsSource = chosenIds.Select(id =>
            existingByDepartmentId.TryGetValue(id, out var row)
                ? row
                : new TobaccoDepartmentRow { DepartmentId = id, DepartmentName = departmentNames.TryGetValue(id, out var name) ? name : "(unknown)", DefaultManufacturer = null }
        ).ToList();
    }

    /// <summary>
    /// Makes the stored tobacco departments match the grid, then runs a check of the items in them.
    /// </summary>
    private async void SaveDepartmentsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }

        try
        {
            // Commits a cell still being edited, so a manufacturer typed without leaving the cell
            // is included in the rows read below.
            DepartmentsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var rows = (DepartmentsGrid.ItemsSource as IEnumerable<TobaccoDepartmentRow>)?.ToList() ?? new List<TobaccoDepartmentRow>();
            var rowIds = rows.Select(r => r.DepartmentId).ToHashSet();

            // Stored departments missing from the grid are removed first; every grid row is then
            // inserted or updated.
            foreach (var existing in _tobaccoDepartmentRepository.GetAll())
            {
                if (!rowIds.Contains(existing.DepartmentId))
                {
                    _tobaccoDepartmentRepository.Remove(existing.DepartmentId);
                }
            }
            foreach (var row in rows)
            {
                // A blank or whitespace-only manufacturer is stored as null.
                _tobaccoDepartmentRepository.Upsert(row.DepartmentId, NullIfEmpty(row.DefaultManufacturer ?? string.Empty));
            }

            StatusMessage.Show(DepartmentsStatusText, "Saved.", ok: true);

            // The button stays disabled while the sweep runs so a second save cannot start one;
            // the save itself has already finished by this point.
            SaveDepartmentsButton.IsEnabled = false;
            try
            {
                await RunDepartmentSweepAsync(rows.Select(r => r.DepartmentId).ToList());
            }
            finally
            {
                SaveDepartmentsButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            StatusMessage.Show(DepartmentsStatusText, $"Save failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Counts how many items in the given departments resolve to product data, by tier, and how
    /// many do not. It shows the result as text and does not change any stored data.
    /// </summary>
    private async Task RunDepartmentSweepAsync(IReadOnlyList<int> departmentIds)
    {
        DepartmentSweepStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        DepartmentSweepStatusText.Text = "Checking items in the configured department(s)...";
        try
        {
            // The item lookup runs on a worker thread so the UI stays responsive; the await
            // returns to the UI thread before the status text is updated.
            var upcs = await Task.Run(() => _catalogAdapter.GetItemLookupCodesByDepartmentIds(AppConnection.ConnectionString, AppConnection.ItemTable, departmentIds));
            if (upcs.Count == 0)
            {
                DepartmentSweepStatusText.Text = "No items found in the configured department(s) yet.";
                return;
            }

            // No catalog client - this sweep only wants a count and the still-unresolved list.
            var resolver = new TobaccoProductResolver(AppConnection.ConnectionString, null);
            var result = await Task.Run(() => resolver.ResolveAsync(upcs, "https://license.vendor.example", AppConnection.ItemTable, AppConnection.DepartmentTable, AppConnection.CategoryTable));
            // Resolved products are grouped by tier; a tier with no items counts as zero through
            // GetValueOrDefault.
            var byTier = result.Resolved.Values.GroupBy(p => p.Tier).ToDictionary(g => g.Key, g => g.Count());
            var talrizo = byTier.GetValueOrDefault(TobaccoResolutionTier.TalrizoCache);
            // Local cache and vendor catalog hits are shown as one figure: 3 local and 2 vendor
            // show as "5 vendor catalog".
            var vendorCatalog = byTier.GetValueOrDefault(TobaccoResolutionTier.LocalCache) + byTier.GetValueOrDefault(TobaccoResolutionTier.VendorCatalog);
            var departmentDefault = byTier.GetValueOrDefault(TobaccoResolutionTier.PosDepartmentDefault);
            var manual = byTier.GetValueOrDefault(TobaccoResolutionTier.ManualCatalog);
            var summary = $"Checked {upcs.Count} item(s): {result.Resolved.Count} resolved automatically " +
                $"({talrizo} Talrizo, {vendorCatalog} vendor catalog, {departmentDefault} Department default, {manual} manual entry)";
            if (result.Unresolved.Count > 0)
            {
                summary += $", {result.Unresolved.Count} still need a default Manufacturer or a Manual Product entry - see Tobacco Departments / Manual Products above.";
            }
            else
            {
                summary += ".";
            }
            DepartmentSweepStatusText.Text = summary;
        }
        catch (Exception ex)
        {
            StatusMessage.Show(DepartmentSweepStatusText, $"Department check failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Builds the file for the chosen week, shows it, and stores it for Save to File and Upload; it
    /// also lists captured lines that could not be included.
    /// </summary>
    private async void GeneratePreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (WeekEndingDatePicker.SelectedDate is not { } weekEndingDate)
        {
            StatusMessage.Show(FileStatusText, "Pick a week ending date first.", ok: false);
            return;
        }

        // If the week cannot be uploaded, the message picks a reason: a date that is not Saturday
        // gets the week-shape message; any other failure, including a Saturday, is reported as a
        // week that has not finished.
        if (!AgdcWeek.IsUploadable(weekEndingDate, DateTime.Today))
        {
            var why = weekEndingDate.DayOfWeek != DayOfWeek.Saturday
                ? $"{weekEndingDate:ddd yyyy-MM-dd} is not a week ending date - AGDC weeks run Sunday to Saturday; pick the Saturday."
                : $"Week ending {weekEndingDate:yyyy-MM-dd} has not completed yet - AGDC rejects future week ending dates (ID-5-2-4).";
            StatusMessage.Show(FileStatusText, why, ok: false);
            // Both send buttons are disabled here, so a file generated earlier for another week
            // cannot be sent after a rejected date choice.
            SaveToFileButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
            return;
        }

        try
        {
            // Included lines and excluded lines are read in two separate queries for the same
            // week.
            var enriched = await _capturedLineRepository.GetEnrichedForWeekAsync(weekEndingDate, "https://license.vendor.example", AppConnection.ItemTable, AppConnection.DepartmentTable, AppConnection.CategoryTable);
            var unresolved = await _capturedLineRepository.GetUnresolvedLinesForWeekAsync(weekEndingDate, "https://license.vendor.example", AppConnection.ItemTable, AppConnection.DepartmentTable, AppConnection.CategoryTable);
            var settings = _settingsRepository.GetSettings();
            _lastGeneratedFileContent = ScanDataFileWriter.Build(enriched, settings, weekEndingDate);
            _lastGeneratedFileName = BuildFileName(settings, weekEndingDate);
            _lastGeneratedWeekEndingDate = weekEndingDate;
            // The line count is kept with the content because the upload record stores it next to
            // the file name.
            _lastGeneratedLineCount = enriched.Count;
            PreviewTextBox.Text = _lastGeneratedFileContent;
            StatusMessage.Show(FileStatusText, $"Generated {enriched.Count} line(s) for week ending {weekEndingDate:yyyy-MM-dd} as \"{_lastGeneratedFileName}\".", ok: true);
            // Up to 10 excluded lines are listed. With 13, ten "UPC (reason)" entries appear, then
            // "... and 3 more."
            UnresolvedLinesText.Text = unresolved.Count == 0
                ? string.Empty
                : $"{unresolved.Count} captured line(s) excluded - not enough product data to report (add these on the Manual Products tab to include them): " +
                  string.Join("; ", unresolved.Take(10).Select(u => $"{u.Upc} ({u.Reason})")) +
                  (unresolved.Count > 10 ? $" ... and {unresolved.Count - 10} more." : string.Empty);
            // Upload sends whatever the user already clicked Generate for - it never regenerates
            // from a week they've since changed, so what's on screen is the single source of truth.
            var uploadEnabled = AdminSession.HasFull(FeatureKey.ScanData);
            SaveToFileButton.IsEnabled = uploadEnabled;
            UploadButton.IsEnabled = uploadEnabled;
        }
        catch (Exception ex)
        {
            // After a failure the buttons are disabled, but the _lastGenerated* fields keep the
            // previous successful result.
            StatusMessage.Show(FileStatusText, $"Generate failed: {ex.Message}", ok: false);
            SaveToFileButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// A missing date falls back to the last 30 days and today. Each event becomes a row with
    /// amounts in the current culture's currency format.
    /// </summary>
    private void RunReportButton_Click(object sender, RoutedEventArgs e)
    {
        var fromDate = ReportFromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
        var toDate = ReportToDatePicker.SelectedDate ?? DateTime.Today;
        try
        {
            var events = _discountEventRepository.GetByDateRange(fromDate, toDate);
            DiscountReportGrid.ItemsSource = events.Select(ev => new DiscountReportRow
            {
                DateText = ev.TransactionDate.ToString("yyyy-MM-dd"),
                TransactionNumber = ev.TransactionNumber,
                CustomerDisplay = string.IsNullOrWhiteSpace(ev.CustomerName) ? "Guest" : ev.CustomerName,
                Provider = ev.Provider,
                MultipackDiscountText = ev.MultipackDiscountAmount.ToString("C"),
                LoyaltyDiscountText = ev.LoyaltyDiscountAmount.ToString("C"),
                TotalDiscountText = ev.TotalDiscountAmount.ToString("C")
            }).ToList();

            if (events.Count == 0)
            {
                DiscountReportSummaryText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                DiscountReportSummaryText.Text = "No discounts applied in this date range.";
            }
            else
            {
                // The summary has one line per provider, each with the multipack, loyalty and
                // total sums and the number of events.
                var summaryByProvider = events.GroupBy(ev => ev.Provider).Select(g =>
                    $"{g.Key}: {g.Sum(ev => ev.MultipackDiscountAmount):C} multipack + {g.Sum(ev => ev.LoyaltyDiscountAmount):C} loyalty = {g.Sum(ev => ev.TotalDiscountAmount):C} total across {g.Count()} transaction(s)");
                DiscountReportSummaryText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
                DiscountReportSummaryText.Text = string.Join("\n", summaryByProvider);
            }
        }
        catch (Exception ex)
        {
            StatusMessage.Show(DiscountReportSummaryText, $"Report failed: {ex.Message}", ok: false);
        }
    }

    /// <summary>
    /// Writes the stored generated text to a path the user chooses. Nothing happens until Generate
    /// has succeeded once.
    /// </summary>
    private void SaveToFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastGeneratedFileContent is null || _lastGeneratedFileName is null) { return; }

        var dialog = new SaveFileDialog { FileName = _lastGeneratedFileName, Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // The file is written as UTF-8 without a byte order mark, so the first bytes of
                // the file are its own content.
                File.WriteAllText(dialog.FileName, _lastGeneratedFileContent, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                StatusMessage.Show(FileStatusText, $"Saved to {dialog.FileName}.", ok: true);
            }
            catch (Exception ex)
            {
                StatusMessage.Show(FileStatusText, $"Save failed: {ex.Message}", ok: false);
            }
        }
    }

    /// <summary>
    /// Sends the stored generated file, not the week now selected in the date picker, and records
    /// the attempt with trigger "Manual".
    /// </summary>
    private async void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.ScanData)) { return; }

        if (_lastGeneratedFileContent is null || _lastGeneratedFileName is null) { return; }
        // The duplicate check uses the week the file was generated for.
        if (!ConfirmPossibleDuplicate(_lastGeneratedWeekEndingDate)) { return; }

        UploadButton.IsEnabled = false;
        FileStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        FileStatusText.Text = "Uploading...";
        try
        {
            // Settings are read only to name the SFTP host in the success message; the send itself
            // is done by ScanDataAutoUploadService.
            var settings = _settingsRepository.GetSettings();
            await ScanDataAutoUploadService.UploadAndRecordAsync(
                AppConnection.ConnectionString,
                _lastGeneratedWeekEndingDate,
                _lastGeneratedFileName,
                _lastGeneratedFileContent,
                _lastGeneratedLineCount,
                "Manual");
            StatusMessage.Show(FileStatusText, $"Uploaded {_lastGeneratedFileName} to {settings.SftpHost}.", ok: true);
            LoadUploadHistory();
        }
        catch (Exception ex)
        {
            StatusMessage.Show(FileStatusText, $"Upload failed: {ex.Message}", ok: false);
        }
        finally
        {
            UploadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true with no prompt when the week has no recorded attempt. Otherwise it asks the
    /// user to confirm, and it returns false when the history cannot be read.
    /// </summary>
    private static bool ConfirmPossibleDuplicate(DateTime weekEndingDate)
    {
        // A new repository is created here because the method is static and cannot use the view's
        // fields.
        var repository = new ScanDataUploadHistoryRepository(AppConnection.ConnectionString);
        bool hasAnyAttempt;
        try { hasAnyAttempt = repository.HasAnyAttempt(weekEndingDate); }
        catch (Exception ex)
        {
            // Without the history nothing can be sent safely, so the send does not go ahead.
            MessageBox.Show($"Could not read the upload history: {ex.Message}", "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        if (!hasAnyAttempt)
        {
            return true;
        }

        return MessageBox.Show(
            $"Week ending {weekEndingDate:yyyy-MM-dd} already has an upload attempt that did not confirm success. It MAY have reached AGDC.\n\n" +
            "AGDC allows only one upload per week. Check with the AGDC Scan Data Help Desk (844-230-3454) before resending.\n\n" +
            "Send again anyway?",
            "Possible duplicate upload",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Builds the file name from the store name, or else the RCN, or else "Store", keeping only
    /// letters and digits, followed by the date as yyyyMMdd. "A-1 Shop" gives "A1Shop" plus eight
    /// date digits.
    /// </summary>
    internal static string BuildFileName(ScanDataSettings settings, DateTime weekEndingDate)
    {
        // A store name made only of punctuation leaves an empty prefix, and the name is then just
        // the date digits; the RCN is used only when StoreName is null.
        var storeIdentifier = new string((settings.StoreName ?? settings.RetailControlNumber ?? "Store").Where(char.IsLetterOrDigit).ToArray());
        return $"{storeIdentifier}{weekEndingDate:yyyyMMdd}";
    }

    /// <summary>
    /// Trims the value and returns null when nothing is left, so "  " gives null and " ab " gives
    /// "ab".
    /// </summary>
    private static string? NullIfEmpty(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
