using System;
using System.Windows;
using Dormetor.Data;

namespace Dormetor.Admin;

/// <summary>
/// Modal SQL connection setup, for the first run, a saved connection that failed, and Settings >
/// Change Database Connection. DialogResult = true means the connection was tested and saved; it
/// takes effect where the caller sets it on AppConnection (at startup; from Settings, at restart).
/// </summary>
public partial class ConnectionSetupWindow : Window
{
    /// <summary>
    /// The saved settings, if any. Their catalog table choices are kept; the saved SQL password is
    /// never shown, so SQL authentication asks for it again.
    /// </summary>
    private readonly SharedConnectionSettings? _existing;

    /// <summary>The settings tested and saved, once DialogResult is true.</summary>
    public SharedConnectionSettings? Settings { get; private set; }

    public ConnectionSetupWindow(SharedConnectionSettings? existing)
    {
        InitializeComponent();
        _existing = existing;

        ServerBox.Text = existing?.Server ?? "";
        DatabaseBox.Text = existing?.Database ?? "";
        UserIdBox.Text = existing?.SqlUserId ?? "";
        // Set here rather than in the XAML, so Checked runs once the SQL panel exists.
        if (existing?.UseSqlAuthentication == true)
        {
            SqlAuthRadio.IsChecked = true;
        }
        else
        {
            WindowsAuthRadio.IsChecked = true;
        }

        Loaded += (_, _) => ServerBox.Focus();
    }

    private void AuthRadio_Changed(object sender, RoutedEventArgs e)
    {
        SqlAuthPanel.IsEnabled = SqlAuthRadio.IsChecked == true;
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";

        var server = ServerBox.Text.Trim();
        var database = DatabaseBox.Text.Trim();
        if (server.Length == 0 || database.Length == 0)
        {
            StatusText.Text = "Enter a server and a database.";
            return;
        }

        var useSqlAuthentication = SqlAuthRadio.IsChecked == true;
        var userId = UserIdBox.Text.Trim();
        if (useSqlAuthentication && (userId.Length == 0 || SqlPasswordBox.Password.Length == 0))
        {
            StatusText.Text = "Enter the SQL user and password.";
            return;
        }

        SharedConnectionSettings settings;
        try
        {
            // Only the encrypted password is kept in the settings.
            settings = new SharedConnectionSettings(
                server,
                database,
                useSqlAuthentication,
                useSqlAuthentication ? userId : null,
                useSqlAuthentication ? SharedConnectionSettingsStore.EncryptPassword(SqlPasswordBox.Password) : null,
                _existing?.ItemTable,
                _existing?.DepartmentTable,
                _existing?.CategoryTable);
            // Schema install doubles as the connection test, as at startup.
            AppConnection.EnsureSchemaInstalled(settings.ToConnectionString());
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not connect: {exception.Message}";
            return;
        }

        try
        {
            SharedConnectionSettingsStore.Save(settings);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Connected, but could not save the settings: {exception.Message}";
            return;
        }

        Settings = settings;

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
