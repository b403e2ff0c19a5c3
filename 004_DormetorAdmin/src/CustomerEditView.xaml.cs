/*
 * Edits one existing POS customer, looked up by account number. BeginEdit must run first: it loads
 * the record into _existing and fills the text boxes, or disables saving if the lookup fails. On
 * save, the form is validated, a replacement record is built, and the adapter writes it. Then
 * Saved is raised. Any error message is shown in the shared footer instead of being thrown. Cancel
 * only raises Cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data.Pos;
using Dormetor.Domain;

namespace Dormetor.Admin;

public partial class CustomerEditView : UserControl
{
    private readonly PosReferenceDataAdapter _adapter =
        new(AppConnection.ConnectionString);
    /// <summary>
    /// This stays null until BeginEdit finds a customer, and it is reset to null when a lookup
    /// fails. Footer_Save does nothing while it is null.
    /// </summary>
    private PosCustomerRecord? _existing;

    public event System.EventHandler? Saved;
    public event System.EventHandler? Cancelled;

    public CustomerEditView()
    {
        InitializeComponent();
    }

    public void BeginEdit(string accountNumber)
    {
        Footer.ErrorMessage = "";
        Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.Members);

        string? loadError = null;
        try
        {
            _existing = _adapter.FindByAccountNumber(accountNumber);
        }
        catch (Exception ex)
        {
            _existing = null;
            loadError = ex.Message;
        }

        // Both a thrown lookup and a lookup that returns null end here. A thrown error shows its
        // own message, and a null result shows the not-found text.
        if (_existing is null)
        {
            Footer.SaveEnabled = false;
            Footer.ErrorMessage = loadError ?? $"That customer could not be found.";
            return;
        }

        SummaryText.Text = $"Account {_existing.AccountNumber}";
        FirstNameBox.Text = _existing.FirstName ?? "";
        LastNameBox.Text = _existing.LastName ?? "";
        PhoneBox.Text = _existing.PhoneNumber ?? "";
        EmailBox.Text = _existing.EmailAddress ?? "";
        AddressBox.Text = _existing.Address ?? "";
        CityBox.Text = _existing.City ?? "";
        StateBox.Text = _existing.State ?? "";
        ZipBox.Text = _existing.Zip ?? "";
        // The invariant MM/dd/yyyy format keeps the displayed date parseable by the en-US parse in
        // Footer_Save.
        DobBox.Text = _existing.DateOfBirth?.ToString("MM/dd/yyyy",
                          System.Globalization.CultureInfo.InvariantCulture)
                      ?? "";
    }

    private void Footer_Save(object sender, RoutedEventArgs e)
    {
        // This guards against a save from a view whose BeginEdit failed or never ran.
        if (_existing is null) return;
        if (!AdminSession.RequireFull(FeatureKey.Members)) return;

        try
        {
            // Validation errors are thrown on purpose. The catch below turns them into the footer
            // message, and the form stays open.
            if (string.IsNullOrWhiteSpace(FirstNameBox.Text) ||
                string.IsNullOrWhiteSpace(LastNameBox.Text))
                throw new ArgumentException("First and last name are required.");

            var phone = PhoneNumber.Create(PhoneBox.Text);

            DateTimeOffset? dob = null;
            if (!string.IsNullOrWhiteSpace(DobBox.Text))
            {
                // The en-US culture reads the text month-first, so "03/04/1990" becomes 4 March
                // 1990. An empty box skips parsing and leaves dob null.
                if (!DateTime.TryParse(DobBox.Text,
                        System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                        System.Globalization.DateTimeStyles.None,
                        out var parsed))
                    throw new FormatException(
                        "Date of birth is not a valid date. Use MM/DD/YYYY.");
                // The time part is dropped and a zero UTC offset is used, so the stored date does
                // not depend on the local time zone.
                dob = new DateTimeOffset(parsed.Date, TimeSpan.Zero);
            }

            var record = new PosCustomerRecord(
                AccountNumber: _existing.AccountNumber,
                FirstName: FirstNameBox.Text.Trim(),
                LastName: LastNameBox.Text.Trim(),
                EmailAddress: EmailBox.Text.Trim(),
                PhoneNumber: phone.Value,
                Address: AddressBox.Text.Trim(),
                Address2: _existing.Address2,
                City: CityBox.Text.Trim(),
                State: StateBox.Text.Trim(),
                Zip: ZipBox.Text.Trim(),
                DateOfBirth: dob,
                DocumentNumber: null);

            // updateDateOfBirth is true, so the parsed date, or null when the box was empty, is
            // passed for update.
            _adapter.UpdateCustomer(record, updateDateOfBirth: true);
            // This is reached only if UpdateCustomer returned without throwing.
            Saved?.Invoke(this, System.EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Footer.ErrorMessage = ex.Message;
        }
    }

    private void Footer_Cancel(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, System.EventArgs.Empty);
    }
}
