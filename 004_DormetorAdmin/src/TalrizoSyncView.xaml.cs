/*
 * Code-behind for the sync settings panel. On load it fills the document-ID column list and shows
 * the saved RCN, proxy URL, reason code, EAIV mode and column choice from the settings repository;
 * Save writes them back. The pull and EAIV buttons hand their work to RunSyncAction, which runs
 * TalrizoPullService or TalrizoEaivSubmissionService, shows the returned message, and keeps both
 * buttons disabled until it finishes. Save, pull and submit each recheck full TalrizoSync rights
 * before doing anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dormetor.Data.Pos;
using Dormetor.Data.Talrizo;
using Dormetor.Domain;

namespace Dormetor.Admin;

public partial class TalrizoSyncView : UserControl
{
    private const string DefaultProxyBaseUrl = "https://talrizo-proxy.example";

    private readonly TalrizoDiscountSettingsRepository _settingsRepository =
        new TalrizoDiscountSettingsRepository(AppConnection.ConnectionString);

    /// <summary>
    /// Buttons are disabled without full TalrizoSync rights; the click handlers check again because
    /// a disabled button is not the only guard.
    /// </summary>
    public TalrizoSyncView()
    {
        InitializeComponent();
        // Column items are added before the saved settings are loaded so SelectDocumentIdColumn
        // below can find and select the stored column.
        foreach (string column in CustomerCustomTextColumns.All)
        {
            DocumentIdColumnBox.Items.Add(new ComboBoxItem { Content = column });
        }

        bool canEdit = AdminSession.HasFull(FeatureKey.TalrizoSync);
        SaveButton.IsEnabled = canEdit;
        PullPricingButton.IsEnabled = canEdit;
        SubmitEaivButton.IsEnabled = canEdit;

        try
        {
            TalrizoPullSettings pullSettings = _settingsRepository.GetPullSettings();
            RcnBox.Text = pullSettings.Rcn ?? string.Empty;
            // A missing saved URL shows the built-in default, which is only stored once the user
            // clicks Save.
            ProxyUrlBox.Text = pullSettings.ProxyBaseUrl ?? DefaultProxyBaseUrl;

            ReasonCodeBox.Text = _settingsRepository.GetReasonCode() ?? string.Empty;
            SelectEaivMode(_settingsRepository.GetEaivMode());
            SelectDocumentIdColumn(_settingsRepository.GetDocumentIdColumn());
        }
        catch (Exception ex)
        {
            // Load errors are reported in the status line instead of stopping the control from
            // being created.
            StatusMessage.Show(StatusText, "Could not load saved settings: " + ex.Message, ok: false);
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.TalrizoSync))
        {
            return;
        }

        string rcn = RcnBox.Text.Trim();
        string proxyUrl = ProxyUrlBox.Text.Trim();
        string reasonCode = ReasonCodeBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(rcn) || string.IsNullOrWhiteSpace(proxyUrl))
        {
            StatusMessage.Show(StatusText, "Both RCN and Proxy URL are required.", ok: false);
            return;
        }

        try
        {
            // The four saves run one after another with no rollback here, so if a later one
            // throws, the earlier values stay saved while the status shows failure.
            _settingsRepository.SavePullSettings(rcn, proxyUrl);
            // A blank reason code is saved as null, matching the load path, which shows null as an
            // empty box.
            _settingsRepository.SaveReasonCode(reasonCode.Length > 0 ? reasonCode : null);
            _settingsRepository.SaveEaivMode(SelectedEaivMode());
            _settingsRepository.SaveDocumentIdColumn(SelectedDocumentIdColumn());
            StatusMessage.Show(StatusText, "Saved.", ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, "Save failed: " + ex.Message, ok: false);
        }
    }

    private void SelectEaivMode(string mode)
    {
        foreach (object item in EaivModeBox.Items)
        {
            if (item is ComboBoxItem comboItem
                && string.Equals((string)comboItem.Content, mode, StringComparison.OrdinalIgnoreCase))
            {
                EaivModeBox.SelectedItem = comboItem;
                return;
            }
        }

        // An unknown or null saved mode falls back to the first item in the list.
        EaivModeBox.SelectedIndex = 0;
    }

    private string SelectedEaivMode()
    {
        // With nothing selected this reports "Off".
        return (EaivModeBox.SelectedItem as ComboBoxItem)?.Content as string ?? "Off";
    }

    private void SelectDocumentIdColumn(string? column)
    {
        // Null means no column is configured and maps to the "Not configured" item;
        // SelectedDocumentIdColumn maps that item back to null, so load and save round-trip.
        string target = column ?? "Not configured";

        foreach (object item in DocumentIdColumnBox.Items)
        {
            if (item is ComboBoxItem comboItem
                && string.Equals((string)comboItem.Content, target, StringComparison.OrdinalIgnoreCase))
            {
                DocumentIdColumnBox.SelectedItem = comboItem;
                return;
            }
        }

        // If the saved column is no longer in the list, the first item is selected instead.
        DocumentIdColumnBox.SelectedIndex = 0;
    }

    private string? SelectedDocumentIdColumn()
    {
        string selected = (DocumentIdColumnBox.SelectedItem as ComboBoxItem)?.Content as string ?? "Not configured";

        return string.Equals(selected, "Not configured", StringComparison.OrdinalIgnoreCase)
            ? null
            : selected;
    }

    private async void PullPricingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.TalrizoSync))
        {
            return;
        }

        // RunSyncAction catches any exception from the pull, so this async void handler does not
        // let it escape to the dispatcher.
        await RunSyncAction(async () =>
        {
            TalrizoPullResult result = await TalrizoPullService.PullAsync(AppConnection.ConnectionString);
            return result.Message + " See the Talrizo Pricing tab.";
        });
    }

    private async void SubmitEaivButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFull(FeatureKey.TalrizoSync))
        {
            return;
        }

        await RunSyncAction(async () =>
        {
            TalrizoEaivSubmissionResult result =
                await TalrizoEaivSubmissionService.SubmitPendingAsync(AppConnection.ConnectionString);

            return result.Message;
        });
    }

    private async Task RunSyncAction(Func<Task<string>> action)
    {
        StatusText.Foreground = (Brush)FindResource("TextPrimaryBrush");
        StatusText.Text = "Working...";
        PullPricingButton.IsEnabled = false;
        SubmitEaivButton.IsEnabled = false;

        try
        {
            // Both buttons stay disabled while this runs, so a second click can't start a second
            // concurrent action.
            string message = await action();
            StatusMessage.Show(StatusText, message, ok: true);
        }
        catch (Exception ex)
        {
            StatusMessage.Show(StatusText, "Failed: " + ex.Message, ok: false);
        }
        finally
        {
            // Both buttons are re-enabled whether the action succeeded or failed; only callers
            // that passed RequireFull reach this method.
            PullPricingButton.IsEnabled = true;
            SubmitEaivButton.IsEnabled = true;
        }
    }
}
