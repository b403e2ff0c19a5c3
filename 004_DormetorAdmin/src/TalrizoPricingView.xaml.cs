using System;
using System.Collections.Generic;
using System.ComponentModel;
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
using Dormetor.Domain;

namespace Dormetor.Admin;

/// <summary>
/// The reviewed Talrizo pricing cache laid out one row per SKU/UPC, with the Talrizo MSRP, an
/// effective Price (the manual override if one is entered, otherwise the raw MSRP) and the
/// Multipack/Loyalty terms alongside it. Each row is flagged if it changed since it was last
/// marked reviewed, and reports whether a matching UPC is already in this site's Item table.
/// The Manual Price column is operator-editable and survives the next pull;
/// "Post to Item" writes every row's effective price onto the real Item table, creating
/// UPCs that are not there yet, and links child rows to their parent UPC.
/// </summary>
public partial class TalrizoPricingView : UserControl
{
    // Shown on a row's ItemStatus when no Item row matches its UPC - Post to Item keys
    // off this prefix to find the rows it has to create.
    private const string NotInRmhStatus = "Not in RMH yet";

    // A "Brand|UOM" compound key - any SKU with the same combination gets the same
    // Department/Category/Tax when Post to Item creates it.
    private static string MapKey(string brand, string uom)
        => $"{brand}|{uom}".ToUpperInvariant();

    private readonly TalrizoPricingRepository _pricingRepository = new(AppConnection.ConnectionString);
    private readonly PosReferenceDataAdapter _itemReadAdapter = new(AppConnection.ConnectionString);
    private readonly PosItemWriteAdapter _itemWriteAdapter = new();
    private readonly PosCatalogAdapter _catalogAdapter = new();

    public TalrizoPricingView()
    {
        InitializeComponent();

        var canEdit = AdminSession.HasFull(FeatureKey.TalrizoPricing);
        MarkAllReviewedButton.IsEnabled = canEdit;
        PostToItemButton.IsEnabled = canEdit;
        PricingGrid.IsReadOnly = !canEdit;

        // The load is fire-and-forget. Its own catch reports errors in the status text, so nothing
        // is observed here.
        _ = LoadGridAsync();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
        => _ = LoadGridAsync();

    private async void MarkAllReviewedButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.TalrizoPricing))
        {
            return;
        }

        try
        {
            // Marks every cached row reviewed, not just the ones shown or selected.
            _pricingRepository.MarkAllReviewed();
            await LoadGridAsync();
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, $"Could not mark reviewed: {ex.Message}", ok: false);
        }
    }

    private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        // Export and post both depend on ItemsSource being exactly a List of row view models, as
        // LoadGridAsync assigns.
        if (PricingGrid.ItemsSource is not List<TalrizoPricingRowViewModel> rows || rows.Count == 0)
        {
            MessageBox.Show("Nothing to export - pull pricing first.", "DORMETOR Admin");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export Talrizo Pricing",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"talrizo-pricing-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Written with a byte-order mark so spreadsheet programs detect UTF-8.
            File.WriteAllText(dialog.FileName, BuildCsv(rows), new UTF8Encoding(true));
            StatusMessage.Show(StatusText, $"Exported {rows.Count} row(s) to {dialog.FileName}.", ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, $"Export failed: {ex.Message}", ok: false);
        }
    }

    private static string BuildCsv(IReadOnlyList<TalrizoPricingRowViewModel> rows)
    {
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(',', new[]
        {
            "Brand", "SKU Name", "UPC", "UOM", "Parent UPC", "Child Qty", "Talrizo MSRP", "Manual price",
            "Effective Price", "Multipack Amount (per unit)", "Multipack Min Qty",
            "Multipack Group Size", "Multipack Max Qty", "Multipack Max Amount ($)",
            "Loyalty Amount (flat once)", "Loyalty Min Qty",
            "Changed Since Last Review", "What Changed", "Item Table Status"
        }.Select(CsvField)));

        foreach (var row in rows)
        {
            var p = row.Source;
            builder.AppendLine(string.Join(',', new[]
            {
                row.Brand,
                row.SkuName,
                row.Upc,
                row.Uom,
                p.ParentUpc ?? string.Empty,
                p.ChildQuantity?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.Msrp?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.ManualPrice?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                EffectivePrice(row)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.MultipackAmount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.MultipackMinQty?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.MultipackQuantityIncrement?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.MultipackMaxQty?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.MultipackMaxAmount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.LoyaltyAmount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.LoyaltyMinQty?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                p.HasUnreviewedChange ? "Yes" : "No",
                p.ChangeSummary ?? string.Empty,
                row.ItemStatus                          // e.g. "In RMH (current price $5.49)" or "Not in RMH yet"
            }.Select(CsvField)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Quotes only fields containing a comma, quote or line break, doubling inner quotes. For
    /// example, 'A "B"' becomes '"A ""B"""'.
    /// </summary>
    private static string CsvField(string value)
        => value.IndexOfAny([',', '"', '\n', '\r']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    private async Task LoadGridAsync()
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        StatusText.Text = "Loading...";
        PostToItemButton.IsEnabled = false;

        try
        {
            // Each row looks up its own UPC in the Item table.
            var rows = await Task.Run(() => _pricingRepository.GetAll()
                .Select(ToRowViewModel).ToList());

            PricingGrid.ItemsSource = rows;

            var changedCount = rows.Count(r => r.Source.HasUnreviewedChange);
            var changedNote = changedCount > 0 ? $" {changedCount} changed since last review." : "";
            StatusText.Foreground = changedCount > 0
                ? (System.Windows.Media.Brush)FindResource("DangerBrush")
                : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            StatusText.Text = rows.Count == 0
                ? "Nothing cached yet - pull pricing in the Talrizo Sync tab first."
                : $"{rows.Count} SKU/UPC rows.{changedNote}";
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, ex.Message, ok: false);
        }
        finally
        {
            // Restores the button from the session's rights even after a load failure, since it
            // was disabled at the start of the load.
            PostToItemButton.IsEnabled = AdminSession.HasFull(FeatureKey.TalrizoPricing);
        }
    }

    private TalrizoPricingRowViewModel ToRowViewModel(TalrizoPricingCacheRow row)
    {
        string itemStatus;
        try
        {
            var item = _itemReadAdapter.FindByLookupCode(row.Upc);
            // Item.Price is formatted in the current culture's currency, while the CSV writes
            // numbers in the invariant culture.
            itemStatus = item is null
                ? NotInRmhStatus
                : $"In RMH (current price {item.Price:C})";
        }
        catch (AmbiguousPosLookupException)
        {
            itemStatus = "Ambiguous - multiple Item rows share this UPC";
        }

        // The posted note is appended after the status prefix, so the StartsWith checks still
        // match a not-yet-in-Item row that was posted before.
        if (row.PostedToItemAt is { } postedAt)
        {
            itemStatus += $" - posted {postedAt.ToLocalTime():g}";
        }

        return new TalrizoPricingRowViewModel
        {
            Upc = row.Upc,
            Brand = row.Brand ?? string.Empty,
            SkuName = row.SkuName ?? string.Empty,
            Uom = row.Uom ?? string.Empty,
            ParentChildDisplay = FormatParentChild(row.ParentUpc, row.ChildQuantity),
            CurrentPriceDisplay = row.EffectivePrice?.ToString("C") ?? "-",
            MsrpDisplay = row.Msrp?.ToString("C") ?? "-",
            ManualPriceInput = row.ManualPrice?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            MultipackDisplay = FormatMultipack(row.MultipackAmount, row.MultipackMinQty, row.MultipackMaxQty,
                row.MultipackMaxAmount),
            LoyaltyDisplay = FormatLoyalty(row.LoyaltyAmount, row.LoyaltyMinQty),
            ChangeDisplay = row.HasUnreviewedChange ? "●" : "",
            ChangeSummaryDisplay = row.ChangeSummary ?? "",
            ItemStatus = itemStatus,
            Source = row,
        };
    }

    private static decimal? EffectivePrice(TalrizoPricingRowViewModel row)
    {
        // Parses the grid's text rather than Source.ManualPrice, so an edit shows at once without
        // a reload. Text that won't parse falls back to the MSRP.
        var input = row.ManualPriceInput.Trim();
        if (input.Length > 0 && decimal.TryParse(input, NumberStyles.Number, CultureInfo.InvariantCulture, out var manual))
        {
            // A manual entry is a genuine flat price.
            return manual;
        }

        // No manual override: the raw MSRP. The multipack/loyalty columns are informational
        // only - nothing here computes a "discounted" price from them.
        return row.Source.Msrp;
    }

    private static string FormatMultipack(decimal? amount, decimal? minQty, decimal? maxQty, decimal? maxAmount)
    {
        // The group size (the minimum quantity) and the optional quantity/amount caps are
        // parenthetical conditions on the same per-unit charge.
        if (amount is not 0 and { } a && minQty is not 0 and { } min)
        {
            var maxClause = maxQty is { } max ? $", capped at {max:0.##} units" : "";
            var maxAmountClause = maxAmount is { } ma ? $", max {ma:C}/txn" : "";
            return $"{a:C}/unit per {min:0.##} (min {min:0.##}{maxClause}{maxAmountClause})";
        }

        return "-";
    }

    private static string FormatParentChild(string? parentUpc, decimal? childQuantity)
        => string.IsNullOrWhiteSpace(parentUpc)
            ? "-"
            : childQuantity is { } qty
                ? $"{qty:0.####} per {parentUpc}"
                : parentUpc;

    private static string FormatLoyalty(decimal? amount, decimal? minQty)
    {
        // A zero loyalty amount is treated as no offer, the same as null.
        if (amount is not 0 and { } a)
        {
            return minQty is { } min
                ? $"{a:C} once (qty {min:0.##}+)"
                : $"{a:C} once";
        }

        return "-";
    }

    private void PricingGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not TalrizoPricingRowViewModel row)
        {
            return;
        }

        if (!AdminSession.HasFull(FeatureKey.TalrizoPricing))
        {
            // Defensive - PricingGrid.IsReadOnly already blocks this for a non-Full role.
            e.Cancel = true;
            return;
        }

        // IsReadOnly handles every cell except the one editable column.
        if (e.Column.Header as string != "Manual price")
        {
            return;
        }

        // e.EditingElement is the cell's TextBox while it's editing (DataGridTextColumn
        // wraps a bound TextBox).
        var value = ((TextBox)e.EditingElement).Text.Trim();
        try
        {
            // An empty cell clears the override, and the effective price falls back to MSRP.
            if (value.Length == 0)
            {
                _pricingRepository.SaveManualPrice(row.Upc, null);
                return;
            }

            // Zero is accepted as a manual price; negatives and non-invariant formats such as
            // "5,49" are rejected, and the edit is cancelled.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price < 0)
            {
                MessageBox.Show($"'{value}' is not a valid price.", "DORMETOR Admin");
                e.Cancel = true;
                return;
            }

            // Persist and leave the cell showing the typed text itself - EffectivePrice reads
            // that same ManualPriceInput, so there is no need to reload the whole grid.
            _pricingRepository.SaveManualPrice(row.Upc, price);
        }
        catch (Exception ex)
        {
            // A failed save cancels the edit too, so the cell never shows a price that wasn't
            // saved.
            StatusMessage.Show(StatusText, $"Could not save manual price: {ex.Message}", ok: false);
            e.Cancel = true;
        }
    }

    private async void PostToItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.TalrizoPricing))
        {
            return;
        }

        if (PricingGrid.ItemsSource is not List<TalrizoPricingRowViewModel> rows || rows.Count == 0)
        {
            return;
        }

        // "Effective price" = manual override, else Talrizo MSRP - see EffectivePrice above.
        // "Not in RMH yet" rows still qualify even with no price (cashier types it at the
        // register).
        var postable = rows.Where(r => EffectivePrice(r) is not null
                                       || r.ItemStatus.StartsWith(NotInRmhStatus)).ToList();
        // A priceless row can only be here because its status starts with the not-in-Item prefix.
        // So this counts new items to be created as price-required.
        var missingPrice = postable.Count(r => EffectivePrice(r) is null);

        if (postable.Count == 0)
        {
            MessageBox.Show("No rows have a price yet - either wait for Talrizo's MSRP or type in a Manual Price first.",
                "DORMETOR Admin");
            return;
        }

        // Brand|UOM -> {Department, Category, Tax}: prefer what already-matching Item rows
        // for the same combination carry, else - for a combination with no match yet - the
        // operator picks one for the whole group in the review window before anything is created.
        Dictionary<string, ItemClassification> mappings;
        try
        {
            var existingClassifications = _catalogAdapter.GetItemClassifications(
                AppConnection.ConnectionString, AppConnection.ItemTable,
                rows.Select(r => r.Upc).ToList());
            // For each Brand|UOM that already has matching Item rows, the most common
            // classification wins. For example, three rows carrying one Department and one
            // carrying another give the first. Ties go to whichever group GroupBy met first.
            mappings = rows
                .Where(r => existingClassifications.ContainsKey(r.Upc))
                .GroupBy(r => MapKey(r.Brand, r.Uom))
                .ToDictionary(g => g.Key,
                    g => g.Select(r => existingClassifications[r.Upc])
                        .GroupBy(c => c).OrderByDescending(c => c.Count()).First().Key);

            // Only rows about to be created need a mapping. Existing UPCs are price-updated and
            // keep their own Department, so they never reach the map window.
            var unresolved = postable
                .Where(r => r.ItemStatus.StartsWith(NotInRmhStatus)
                            && !mappings.ContainsKey(MapKey(r.Brand, r.Uom)))
                .GroupBy(r => MapKey(r.Brand, r.Uom))
                .Select(g => new ItemCategoryMapRow
                {
                    Brand = g.First().Brand,
                    Uom = g.First().Uom,
                    ItemCount = g.Count()
                })
                .ToList();

            if (unresolved.Count > 0)
            {
                var mapWindow = new ItemCategoryMapWindow(unresolved,
                    _catalogAdapter.GetDepartments(AppConnection.ConnectionString, AppConnection.DepartmentTable),
                    _catalogAdapter.GetCategories(AppConnection.ConnectionString, AppConnection.CategoryTable),
                    _catalogAdapter.GetTaxes(AppConnection.ConnectionString))
                {
                    Owner = Window.GetWindow(this)
                };
                if (mapWindow.ShowDialog() != true)
                {
                    return;
                }

                // The map window is expected to fill DepartmentId on every entry before it returns
                // true. The null-forgiving Value throws otherwise, and the catch below reports it
                // as a load failure.
                foreach (var entry in unresolved)
                {
                    mappings[MapKey(entry.Brand, entry.Uom)] =
                        new ItemClassification(entry.DepartmentId!.Value, entry.CategoryId, entry.TaxId);
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, $"Could not load Department/Category/Tax: {ex.Message}", ok: false);
            return;
        }

        // The skipped count is every row that failed both tests above: no effective price and
        // already in Item or ambiguous.
        var warning = $"Post prices for {postable.Count} SKU/UPC row(s) to the real Item table?\n\n"
                      + "Existing UPCs get their Price updated. UPCs not found in Item are newly "
                      + "created there. "
                      + (missingPrice > 0
                          ? $"{missingPrice} new UPC(s) with no price yet are created as \"price "
                            + "required at POS\" (cashier types the price). "
                          : string.Empty)
                      + $"{rows.Count - postable.Count} row(s) with no price yet will be skipped.";

        var result = MessageBox.Show(warning, "DORMETOR Admin",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK)
        {
            return;
        }

        PostToItemButton.IsEnabled = false;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        StatusText.Text = "Posting...";

        try
        {
            // The grid's row list is shared with this background call. Edits made while posting
            // can change what EffectivePrice reads mid-run.
            var (createdUpcs, updatedUpcs, failures) = await Task.Run(() => PostAll(postable, mappings));

            var message = new StringBuilder();
            message.AppendLine($"Created: {createdUpcs.Count}");
            message.AppendLine($"Updated: {updatedUpcs.Count}");
            message.AppendLine($"Skipped (no price): {rows.Count - postable.Count}");
            message.AppendLine($"Failed: {failures.Count}");
            if (createdUpcs.Count > 0)
            {
                message.AppendLine().AppendLine("Newly created UPCs:").AppendLine(string.Join('\n', createdUpcs));
            }

            if (failures.Count > 0)
            {
                message.AppendLine().AppendLine("Failed:").AppendLine(string.Join('\n', failures));
            }

            MessageBox.Show(message.ToString(), "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText.Text = $"Posted {createdUpcs.Count + updatedUpcs.Count} of {postable.Count}.";
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, ex.Message, ok: false);
        }
        finally
        {
            // Re-enabled unconditionally. The reload below then sets it from the session's rights
            // once loading finishes.
            PostToItemButton.IsEnabled = true;
            await LoadGridAsync();
        }
    }

    /// <summary>
    /// Runs off the UI thread: posts each row, then links parents in a second pass. A row lands in
    /// exactly one of created, updated or failures, or in none when an existing UPC has no price.
    /// Only successfully written priced rows are marked posted.
    /// </summary>
    private (List<string> Created, List<string> Updated, List<string> Failures) PostAll(
        List<TalrizoPricingRowViewModel> postable, IReadOnlyDictionary<string, ItemClassification> mappings)
    {
        var createdUpcs = new List<string>();
        var updatedUpcs = new List<string>();
        var failures = new List<string>();
        var postedAt = DateTime.UtcNow;

        foreach (var row in postable)
        {
            var price = EffectivePrice(row);

            try
            {
                // Re-queried rather than trusting ItemStatus, because the grid's status can be
                // stale by the time the post runs. An ambiguous UPC throws here and is reported as
                // a failure.
                var exists = _itemReadAdapter.FindByLookupCode(row.Upc) is not null;

                if (exists)
                {
                    // A UPC with no price anywhere (neither Talrizo MSRP nor a manual override)
                    // has nothing to write yet.
                    if (price is null)
                    {
                        continue;
                    }

                    _itemWriteAdapter.UpdatePrice(AppConnection.ConnectionString, AppConnection.ItemTable, row.Upc, price.Value);
                    updatedUpcs.Add(row.Upc);
                }
                else
                {
                    if (!mappings.TryGetValue(MapKey(row.Brand, row.Uom), out var classification))
                    {
                        failures.Add($"{row.Upc}: no Department mapping for {row.Brand} / {row.Uom} "
                                     + "- Refresh and post again");
                        continue;   // don't mark posted - a later post (once it has a mapping) must still pick this row up
                    }

                    // A null price creates the item with a zero price that the cashier is
                    // asked to type at the register.
                    _itemWriteAdapter.InsertItem(AppConnection.ConnectionString,
                        AppConnection.ItemTable,
                        row.Upc, row.SkuName, price ?? 0m, decimal.Zero,
                        classification.DepartmentId,
                        classification.CategoryId, classification.TaxId, price is null);
                    // Price-required items are intentionally not marked posted, so a later post
                    // with a real price still treats them as pending.
                    if (price is null)
                    {
                        createdUpcs.Add($"{row.Upc} (price required at POS)");
                        continue;
                    }

                    // The note is only informational; truncation itself is left to InsertItem. For
                    // example, a 34-character name is listed as "UPC (name truncated to 30
                    // chars)".
                    createdUpcs.Add(row.SkuName.Length > PosItemWriteAdapter.MaxDescriptionLength
                        ? $"{row.Upc} (name truncated to {PosItemWriteAdapter.MaxDescriptionLength} chars)"
                        : row.Upc);
                }

                // One timestamp for the whole run, so every row posted together shows the same
                // posted time.
                _pricingRepository.MarkPosted(row.Upc, postedAt);
            }
            catch (Exception ex)
            {
                failures.Add($"{row.Upc}: {ex.Message}");
            }
        }

        // Parent links are set after every row above exists, so a child can reference a parent
        // created in this same post. Separate from the per-row try/catch above, so a failed
        // link never turns a row whose price already posted into a "failed" one.
        foreach (var row in postable)
        {
            // A child needs both a parent UPC and a quantity. A row with either missing is left
            // unlinked without being reported.
            var parentUpc = row.Source.ParentUpc;
            if (string.IsNullOrWhiteSpace(parentUpc))
            {
                continue;
            }

            if (row.Source.ChildQuantity is not { } childQuantity)
            {
                continue;
            }

            try
            {
                // Links are attempted even for rows that failed or were skipped above. A missing
                // child or parent surfaces here as an extra failure line.
                _itemWriteAdapter.SetParent(AppConnection.ConnectionString,
                    AppConnection.ItemTable,
                    row.Upc, parentUpc, childQuantity);
            }
            catch (Exception ex)
            {
                failures.Add($"{row.Upc} (parent link to {parentUpc}): {ex.Message}");
            }
        }

        return (createdUpcs, updatedUpcs, failures);
    }
}
