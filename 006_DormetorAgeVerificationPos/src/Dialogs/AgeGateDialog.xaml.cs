using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.AgeVerification.Pos.Dialogs;

public partial class AgeGateDialog : BaseRHControl
{
    private AgeGateDialogViewModel _viewModel = null!;
    private int _requiredAge;
    private ScannedIdData? _decidedScan;
    private bool _decided;

    public AgeGateDialog()
    {
        InitializeComponent();
        _scanIdleTimer.Tick += ScanIdleTimer_Tick;
    }

    /// <summary>Optional sink for diagnostic lines. No-op when unset.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Empty rather than null before the view model exists, so callers can read it at any time.
    /// </summary>
    public string DateOfBirthRaw => _viewModel?.DateOfBirthRaw ?? string.Empty;

    /// <summary>
    /// How the customer's age was verified: <see cref="AgeGateVerificationMethod.DateOfBirth"/>
    /// once a complete, age-passing date of birth has been captured (keypad or ID scan),
    /// otherwise <see cref="AgeGateVerificationMethod.ManualAttestation"/>.
    /// </summary>
    public AgeGateVerificationMethod SelectedMethod => _viewModel?.SelectedMethod ?? AgeGateVerificationMethod.ManualAttestation;

    /// <summary>
    /// "first last" of the scanned ID that passed (passes only), else null.
    /// </summary>
    public string? ScannedCustomerName { get; private set; }

    /// <summary>Every ID successfully scanned during this dialog (passes AND underage refusals),
    /// except one that closes it mid-scan: that one is handed over by LateScanCompleted.</summary>
    public IReadOnlyList<ScannedIdData> ScannedIds => _scannedIds;

    /// <summary>Every computed age that fell short of the gate (a refused attempt).</summary>
    public IReadOnlyList<int> FailedAttemptAges => _failedAttemptAges;

    /// <summary>Sets the minimum age the customer must have.</summary>
    public void SetRequiredAge(int requiredAge)
    {
        // Must be called before SetItem, because SetItem writes the current required age into its
        // text.
        _requiredAge = requiredAge;
        // AddYears clamps Feb 29 to Feb 28 in non-leap years, so a shown cutoff of 02/28 stands
        // for a Feb 29 anniversary.
        var minDob = DateTime.Today.AddYears(-requiredAge);
        LegalAgeText.Text = $"Must be born on or before {minDob.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)} (age {requiredAge}+)";
    }

    /// <summary>Sets the description of the item being verified.</summary>
    public void SetItem(string itemDescription)
    {
        _itemDescription = itemDescription;
        RequirementText.Inlines.Clear();
        RequirementText.Inlines.Add(new System.Windows.Documents.Run(itemDescription + " · customer must be "));
        RequirementText.Inlines.Add(new System.Windows.Documents.Run($"{_requiredAge} or older")
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("PuText")
        });
    }

    public void ShowValidationMessage(string message)
    {
        if (_viewModel != null)
        {
            _viewModel.ValidationMessage = message;
        }
    }

    public void ShowUnderAgeResult(string? name, DateTime dob, int computedAge)
    {
        // Every underage result, from the keypad or a scan, is recorded here before the screen
        // changes.
        _failedAttemptAges.Add(computedAge);
        UnderAgeNameText.Text = name ?? string.Empty;
        UnderAgeNameText.Visibility = string.IsNullOrWhiteSpace(name) ? Visibility.Collapsed : Visibility.Visible;
        UnderAgeDetailText.Text = $"Born {dob.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)} · age {computedAge}";
        UnderAgeResultText.Text = "UNDERAGE. DO NOT SELL THIS ITEM. Please remove " + _itemDescription + " from the basket.";
        SetUnderAgeState(true);
        ShowValidationMessage(string.Empty);
        // Audible alert for the refused sale.
        AgeGateSounds.PlayFailed();
    }

    /// <summary>
    /// Switches the dialog between date entry and the underage result. While the result is shown,
    /// OK and the keypad (except Clear) are disabled, leaving Clear/Rescan and Cancel as the
    /// available actions.
    /// </summary>
    private void SetUnderAgeState(bool underAge)
    {
        UnderAgePanel.Visibility = underAge ? Visibility.Visible : Visibility.Collapsed;
        EntryPanel.Visibility = underAge ? Visibility.Collapsed : Visibility.Visible;
        ClearRescanButton.Visibility = underAge ? Visibility.Visible : Visibility.Collapsed;
        OkButton.Visibility = underAge ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Style = (Style)FindResource(underAge ? "AgePrimaryButtonStyle" : "AgeButtonStyle");
        CancelButton.Width = underAge ? 170 : 140;
        CancelButton.Margin = underAge ? new Thickness(0) : new Thickness(0, 0, 10, 0);
        OkButton.IsEnabled = !underAge;

        // Clear stays enabled because it is the control that leaves the underage state.
        foreach (var button in KeypadGrid.Children.OfType<Button>().Where(b => b != ClearButton))
        {
            button.IsEnabled = !underAge;
        }
    }

    // ------------------------------------------------------------------
    // Scanner wedge capture.
    //
    // Scanner keystrokes arrive as text input on the dialog; they are buffered and parsed once
    // the reader goes quiet (or as soon as a complete ID record is in the buffer).
    // ------------------------------------------------------------------

    private readonly StringBuilder _dobDigits = new();
    private string _itemDescription = "this item";
    private readonly StringBuilder _scanBuffer = new();
    /// <summary>
    /// 150 ms without input ends a scan; a scanner types much faster than that, so a gap this long
    /// means the reader has finished.
    /// </summary>
    private readonly DispatcherTimer _scanIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly List<ScannedIdData> _scannedIds = new();
    private readonly List<int> _failedAttemptAges = new();

    private void AgeGateDialog_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The dialog must hold keyboard focus, or scanner keystrokes go to another control and
        // never reach the capture handlers.
        Focus();
        Log?.Invoke("AgeGateDialog loaded. Keyboard.FocusedElement: "
            + (Keyboard.FocusedElement?.GetType().FullName ?? "null"));
    }

    private void AgeGateDialog_OnUnloaded(object sender, RoutedEventArgs e)
    {
        // After an early close the idle timer must keep running so the scan tail can still be
        // collected and the swallowing hook removed.
        if (!_closedEarly)
        {
            _scanIdleTimer.Stop();
        }
    }

    private void AgeGateDialog_OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        var text = (string.IsNullOrEmpty(e.Text) ? e.ControlText : e.Text) ?? string.Empty;
        // All text is consumed here, so keyboard typing goes into the scan buffer too; digits for
        // the date come only from the keypad buttons.
        e.Handled = true;
        // CR and LF are treated alike, so the parser sees one line separator whatever the scanner
        // sends.
        CaptureScanText(text.Replace('\r', '\n'));
    }

    private void AgeGateDialog_OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Return does not always arrive as text input, so it is caught here as a key and turned
        // into a newline.
        if (e.Key != Key.Return)
        {
            return;
        }

        e.Handled = true;
        CaptureScanText("\n");
    }

    /// <summary>
    /// Buffers scanner text, restarts the idle timer, and acts on the first complete ID record
    /// found in the buffer.
    /// </summary>
    private void CaptureScanText(string text)
    {
        _scanIdleTimer.Stop();
        _scanIdleTimer.Start();
        _scanBuffer.Append(text);

        // Only the first complete record is acted on; later input until the idle tick just keeps
        // filling the buffer.
        if (!_decided && text.Length > 0 && AamvaIdScanParser.TryParseComplete(_scanBuffer.ToString(), out var scanned))
        {
            _decided = true;
            _decidedScan = scanned;
            TryCloseEarly(scanned);
        }
    }

    /// <summary>
    /// True once THIS dialog has closed itself on a mid-scan decision; see
    /// <see cref="TryCloseEarly"/> and <see cref="SwallowScanTail"/>.
    /// </summary>
    private bool _closedEarly;

    /// <summary>
    /// Raised after an early close once the rest of the scan has gone quiet, with the record parsed
    /// from the full scan (or the mid-scan decision when the full parse disagrees on the date of birth).
    /// </summary>
    public event Action<ScannedIdData>? LateScanCompleted;

    /// <summary>Closes the dialog as soon as the scan buffer holds a complete, passing ID, without
    /// waiting for the reader to go idle. The rest of the scan is swallowed at the InputManager level
    /// (<see cref="SwallowScanTail"/>) until the idle timer fires (<see cref="ScanIdleTimer_Tick"/>).
    /// An underage or future-dated DOB never closes early - it is handled by the normal idle timer.</summary>
    private void TryCloseEarly(ScannedIdData scanned)
    {
        // Only a valid passing date closes early; the rest waits for the idle timer, which shows
        // the underage screen or ignores the scan.
        if (scanned.DateOfBirth is not { } dob
            || dob > DateTime.Today
            || Dormetor.Domain.AgeVerification.ComputeAge(dob, DateTimeOffset.Now) < _requiredAge)
        {
            return;
        }

        // Set before CompleteWithDob closes the dialog, so the Unloaded handler leaves the idle
        // timer running.
        _closedEarly = true;

        // Swallow the rest of the barcode application-wide so it cannot land anywhere else
        // once this dialog has closed.
        InputManager.Current.PreProcessInput += SwallowScanTail;
        ScannedCustomerName = PassName(scanned);
        Log?.Invoke("Age gate: ID passed mid-scan - closing now, swallowing the rest of the barcode.");
        CompleteWithDob(dob);
    }

    /// <summary>Swallows all keyboard and text input after an early close. Text and Return keys
    /// are still captured into the scan buffer so the full record can be parsed when the scan
    /// goes quiet.</summary>
    private void SwallowScanTail(object? sender, PreProcessInputEventArgs e)
    {
        switch (e.StagingItem.Input)
        {
            // Text is still buffered so the full record can be parsed later, then cancelled so it
            // reaches no other window.
            case TextCompositionEventArgs text when text.RoutedEvent == TextCompositionManager.PreviewTextInputEvent:
            {
                var raw = (string.IsNullOrEmpty(text.Text) ? text.ControlText : text.Text) ?? string.Empty;
                CaptureScanText(raw.Replace('\r', '\n'));
                e.Cancel();
                return;
            }
            case KeyEventArgs key when key.RoutedEvent == Keyboard.PreviewKeyDownEvent && key.Key == Key.Return:
                CaptureScanText("\n");
                e.Cancel();
                return;
            // Every other keyboard or text event is dropped while the hook is installed.
            case TextCompositionEventArgs:
            case KeyboardEventArgs:
                e.Cancel();
                return;
        }
    }

    private static string? PassName(ScannedIdData scanned)
    {
        // Blank parts are skipped, so a scan with only a last name gives that name alone, and no
        // name at all gives null.
        var name = string.Join(" ", new[] { scanned.FirstName, scanned.LastName }.Where(n => !string.IsNullOrWhiteSpace(n)));
        return name.Length > 0 ? name : null;
    }

    private void ScanIdleTimer_Tick(object? sender, EventArgs e)
    {
        _scanIdleTimer.Stop();

        // After an early close the tail has now gone quiet: stop swallowing input and hand over the
        // full record, falling back to the mid-scan decision if the full parse disagrees.
        if (_closedEarly)
        {
            // The flag is cleared and the hook removed first, so input reaches the application
            // again even if a LateScanCompleted handler throws.
            _closedEarly = false;
            InputManager.Current.PreProcessInput -= SwallowScanTail;
            // The full record is handed over only when its date of birth matches the one that
            // closed the dialog; otherwise the earlier decision stands.
            var full = AamvaIdScanParser.TryParse(_scanBuffer.ToString(), out var fullScan, out _)
                && fullScan?.DateOfBirth == _decidedScan?.DateOfBirth ? fullScan : _decidedScan;
            _scanBuffer.Clear();
            _decided = false;
            _decidedScan = null;
            // _decidedScan is always set before _closedEarly, so this fallback is not null.
            LateScanCompleted?.Invoke(full!);
            return;
        }

        // Prefer a parse of the whole buffer that carries a date of birth; otherwise fall back to
        // the record decided mid-scan.
        var parsed = AamvaIdScanParser.TryParse(_scanBuffer.ToString(), out var chunk, out _);
        // Parses without a date fall back to the mid-scan record, so a partial buffer still leads
        // to a decision.
        var scanned = parsed && chunk?.DateOfBirth is not null ? chunk : _decidedScan;
        _scanBuffer.Clear();
        _decided = false;
        _decidedScan = null;

        // A scan with no usable date of birth is dropped without any message.
        if (scanned?.DateOfBirth is not DateTime dob)
        {
            return;
        }

        // A future DOB would compute a nonsense age - treat it as a misread.
        if (dob > DateTime.Today)
        {
            Log?.Invoke($"Scanned DOB {dob:yyyy-MM-dd} is in the future - scan ignored.");
            return;
        }

        // Record every decided scan - pass or refusal.
        _scannedIds.Add(scanned);

        var age = Dormetor.Domain.AgeVerification.ComputeAge(dob, DateTimeOffset.Now);
        if (age < _requiredAge)
        {
            // The underage screen shows the name upper-cased, with only the middle initial, e.g.
            // "JANE Q DOE".
            var fullName = string.Join(" ", new[] { scanned.FirstName, scanned.MiddleName is { Length: > 0 } m ? m.Substring(0, 1) : null, scanned.LastName }
                .Where(n => !string.IsNullOrWhiteSpace(n))).ToUpperInvariant();
            ShowUnderAgeResult(fullName, dob, age);
            return;
        }

        // Only a passing scan records the customer's name.
        ScannedCustomerName = PassName(scanned);
        CompleteWithDob(dob);
    }

    /// <summary>
    /// The raw date is stored first, because CompleteWithDateOfBirth closes the dialog.
    /// </summary>
    private void CompleteWithDob(DateTime dob)
    {
        if (_viewModel != null)
        {
            _viewModel.DateOfBirthRaw = dob.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        AgeGateSounds.PlayPassed();
        _viewModel?.CompleteWithDateOfBirth();
    }

    private void DigitButton_Click(object sender, RoutedEventArgs e)
    {
        // Input stops at eight digits, MMDDYYYY; any further taps do nothing.
        if (_dobDigits.Length < 8 && sender is Button button && button.Tag is string digit)
        {
            _dobDigits.Append(digit);
            UpdateDateOfBirthDisplay();
            ShowValidationMessage(string.Empty);
        }

        // Return keyboard focus to the dialog so scanner and keyboard input keep arriving
        // after a keypad tap.
        Focus();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        _dobDigits.Clear();
        UpdateDateOfBirthDisplay();
        ShowValidationMessage(string.Empty);
        SetUnderAgeState(false);
        // Stopping the timer and emptying the buffer throws away any scan in progress along with
        // the typed digits.
        _scanIdleTimer.Stop();
        _scanBuffer.Clear();
        _decided = false;
        _decidedScan = null;
        Focus();
    }

    private void BackspaceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_dobDigits.Length > 0)
        {
            _dobDigits.Remove(_dobDigits.Length - 1, 1);
            UpdateDateOfBirthDisplay();
        }

        ShowValidationMessage(string.Empty);
        Focus();
    }

    private void UpdateDateOfBirthDisplay()
    {
        DateOfBirthDisplayBox.Text = FormatDigitsAsDate(_dobDigits.ToString());
    }

    private static string FormatDigitsAsDate(string digits)
    {
        if (digits.Length == 0)
        {
            return "MM/DD/YYYY";
        }

        var builder = new StringBuilder();
        for (var i = 0; i < digits.Length; i++)
        {
            // Slashes go before the third and fifth digits, so "0415" shows as "04/15" and
            // "04152001" as "04/15/2001".
            if (i == 2 || i == 4)
            {
                builder.Append('/');
            }

            builder.Append(digits[i]);
        }

        return builder.ToString();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var text = FormatDigitsAsDate(_dobDigits.ToString());
        // Parsing with the exact pattern rejects dates that do not exist, such as 02/30/2000.
        if (_dobDigits.Length != 8 || !DateTime.TryParseExact(text, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob))
        {
            ShowValidationMessage("Enter a complete date of birth (MM/DD/YYYY) or scan the customer's ID.");
            return;
        }

        if (dob > DateTime.Today)
        {
            ShowValidationMessage("Enter a valid date of birth");
            return;
        }

        var age = Dormetor.Domain.AgeVerification.ComputeAge(dob, DateTimeOffset.Now);
        if (age < _requiredAge)
        {
            ShowUnderAgeResult(null, dob, age);
            return;
        }

        CompleteWithDob(dob);
    }

    private void ConfirmedManuallyButton_Click(object sender, RoutedEventArgs e)
    {
        // This ends the check without a date of birth; SelectedMethod reports ManualAttestation.
        AgeGateSounds.PlayPassed();
        _viewModel?.CompleteWithManualAttestation();
    }

    protected override RHDialogViewModelBase? OnCreateViewModel()
    {
        _viewModel = new AgeGateDialogViewModel();
        return _viewModel;
    }
}
