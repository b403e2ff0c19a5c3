/*
 * Runs the Admin app's startup in one of two ways. With --tray or --auto-pull it starts only the
 * tray host, which lives until something calls Shutdown explicitly. Otherwise it shows a splash
 * window, then takes the user through the license check, the database connection (saved, or
 * entered in setup), sign-in and finally the main window. Each step that fails or is cancelled
 * shuts the app down. The static AppConnection values must be set before sign-in, because the
 * windows opened later read the connection and table names from them.
 */
using System.IO;
using System.Windows;

using Dormetor.Data;
using Dormetor.Licensing.Client;
using Dormetor.Licensing.Client.Update;

namespace Dormetor.Admin;

public partial class App : Application
{
    /// <summary>
    /// Set only on the tray path; OnExit disposes it when it is not null.
    /// </summary>
    private TrayHost? _trayHost;
    /// <summary>
    /// The splash window; CloseStarting nulls this field, so calling CloseStarting more than once
    /// does nothing after the first call.
    /// </summary>
    private Window? _starting;

    protected override void OnExit(ExitEventArgs e)
    {
        _trayHost?.Dispose();
        base.OnExit(e);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Declare that this Admin build is now running. Best-effort.
        try
        {
            // A failure to write the marker is swallowed so that it can never stop startup.
            LoadedMarkers.Write(UpdatePaths.Default, component: "Admin", typeof(App).Assembly.GetName().Version);
        }
        catch (Exception)
        {
        }

        // An installer launch skips the autostart setup, the tray start and the update check.
        bool fromInstaller = e.Args.Any(a =>
            a.Equals("--from-installer", StringComparison.OrdinalIgnoreCase));
        if (!fromInstaller)
        {
            // Runs in the background without being awaited, so the splash window is not delayed by
            // it.
            _ = Task.Run(TrayHost.EnsureAutoStart);
        }

        // Explicit tray launch (autostart): quiet, in-tray only — no login screen or window.
        if (e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase) ||
                            a.Equals("--auto-pull", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // In tray mode an unhandled exception is logged and marked handled, so the tray
            // process keeps running instead of crashing.
            DispatcherUnhandledException += (_, ex) =>
            {
                TrayHost.Log($"Unhandled: {ex.Exception}", "Tray.log");
                ex.Handled = true;
            };
            _trayHost = TrayHost.TryStart();
            if (_trayHost == null)
            {
                // No tray host could be started, so nothing would keep this process useful.
                Shutdown();
            }
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            AdminLog($"Unhandled: {ex.Exception}");
            MessageBox.Show("DORMETOR Admin hit an error and has to close:\n" + ex.Exception.Message +
                "\n\nDetails are in " + Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dormetor", "logs", "Admin.log"),
                "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
            // Unlike tray mode, an unhandled exception here ends the app after the user has seen
            // the message.
            Shutdown();
        };

        _starting = new Window
        {
            Title = "DORMETOR Admin",
            Width = 340,
            Height = 120,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new System.Windows.Controls.TextBlock
            {
                Text = "Starting DORMETOR Admin…",
                Margin = new Thickness(24),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        _starting.Show();

        AdminLog($"Starting v{typeof(App).Assembly.GetName().Version}");
        if (!fromInstaller)
        {
            TrayHost.EnsureRunning();
        }

        // Needed because CloseStarting closes the only open window before each dialog is shown;
        // under the default OnLastWindowClose mode that would end the app before the license,
        // setup or login dialog appears.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // License gate first, before the connection check.
        var licenseGate = LicenseConstants.CreateGate("Admin");
        // Awaited before Evaluate so that the status reflects the refreshed license; a refresh
        // error is reported through LastActivationError rather than thrown.
        await licenseGate.RefreshAsync(LicenseConstants.ExtensionVersion);

        var licenseStatus = licenseGate.Evaluate();
        AdminLog($"License: {licenseStatus}{(licenseGate.LastActivationError == null ? "" : $" (refresh: {licenseGate.LastActivationError})")}");
        // Any status other than Active opens the license window, and only a true dialog result
        // lets startup go on.
        if (licenseStatus != LicenseStatus.Active)
        {
            CloseStarting();
            var licenseWindow = new LicenseGateWindow();
            if (licenseWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        // Use the saved connection if one exists (SQL-auth settings without a saved password
        // aren't usable); otherwise, first run, show setup.
        var saved = SharedConnectionSettingsStore.TryLoad();
        // For example, saved settings with SQL authentication but no encrypted password skip this
        // block and open setup prefilled with those settings.
        if (saved is not null && (!saved.UseSqlAuthentication || saved.EncryptedSqlPassword is not null))
        {
            AppConnection.ConnectionString = saved.ToConnectionString();
            AppConnection.ItemTable = saved.EffectiveItemTable;
            AppConnection.DepartmentTable = saved.EffectiveDepartmentTable;
            AppConnection.CategoryTable = saved.EffectiveCategoryTable;
            try
            {
                // If this throws, the warning below is shown and control falls through to
                // connection setup.
                AppConnection.EnsureSchemaInstalled(AppConnection.ConnectionString);
                CloseStarting();
                if (!SignIn())
                {
                    Shutdown();
                    return;
                }
                ShowMainWindow(fromInstaller);
                return;
            }
            catch (Exception ex)
            {
                AdminLog($"Saved connection failed: {ex.Message}");
                CloseStarting();
                MessageBox.Show($"Could not connect using the saved database settings (Server={saved.Server}, Database={saved.Database}):\n{ex.Message}\n\nPlease re-enter the correct connection details.",
                    "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Warning);
                // fall through to reconnect
            }
        }

        CloseStarting();
        var connection = new ConnectionSetupWindow(saved);
        if (connection.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        // Startup goes straight on to sign-in, so the new connection is set for this session here.
        var settings = connection.Settings!;
        // The tables chosen in setup replace the defaults for this session only.
        AppConnection.ConnectionString = settings.ToConnectionString();
        AppConnection.ItemTable = settings.EffectiveItemTable;
        AppConnection.DepartmentTable = settings.EffectiveDepartmentTable;
        AppConnection.CategoryTable = settings.EffectiveCategoryTable;

        if (!SignIn())
        {
            Shutdown();
            return;
        }

        ShowMainWindow(fromInstaller);
    }

    private void CloseStarting()
    {
        _starting?.Close();
        _starting = null;
    }

    private static void AdminLog(string message) => TrayHost.Log(message, "Admin.log");

    private void ShowMainWindow(bool fromInstaller)
    {
        new MainWindow().Show();
        AdminLog("Main window shown");
        // Closing the main window now ends the app, since it is the window that stays open.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        if (!fromInstaller)
        {
            // Not awaited; the update check runs while the main window is already usable.
            _ = AdminUpdates.CheckAndPromptAsync(interactive: true);
        }
    }

    private static bool SignIn()
    {
        var login = new LoginWindow();
        // ShowDialog returns a bool?, so a null result counts as a failed sign-in, the same as
        // false.
        return login.ShowDialog() == true;
    }
}
