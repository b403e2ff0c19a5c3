/*
 * Runs a single per-session background instance, guarded by a named mutex, with a tray icon whose
 * menu, double-click and balloon click open the main app. A check runs at start and then hourly.
 * Each check refreshes the license, loads the saved connection into AppConnection, runs the Scan
 * Data upload check, and then may pull Talrizo pricing and submit pending EAIV entries. The pull
 * runs once per day and only from the earliest hour onward, with the day tracked in a date file.
 * Static helpers let the main app launch the tray process and register it to start at sign-in.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;
using Dormetor.Data;
using Dormetor.Licensing.Client;

namespace Dormetor.Admin;

/// <summary>
/// Background host started with "--tray": a system-tray icon plus an hourly tick that runs the Scan Data
/// auto-upload check and, once a day from 6 AM, the Talrizo pricing pull followed by pending EAIV submissions.
/// </summary>
internal sealed class TrayHost : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so each signed-in session can run
    /// its own tray.
    /// </summary>
    private const string MutexName = @"Local\Dormetor.Admin.Tray";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Dormetor";
    /// <summary>
    /// Must match the old task's name exactly for the schtasks delete to find it.
    /// </summary>
    private const string OldTalrizoTaskName = "Dormetor-TalrizoAutoPull"; // the retired scheduled task
    /// <summary>
    /// Local-clock hour (0-23) before which no scheduled pull is attempted.
    /// </summary>
    private const int TalrizoPullEarliestHour = 6;

    private static readonly string StateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dormetor"
    );
    /// <summary>
    /// Holds the yyyy-MM-dd date of the last pull that completed without an exception.
    /// </summary>
    private static readonly string LastTalrizoPullFile = Path.Combine(StateDirectory, "talrizo-last-pull.txt");

    private readonly Mutex _mutex;
    private readonly NotifyIcon _icon;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The flag is set before the first await, so a timer tick or menu click that arrives while a
    /// check is pending returns at once instead of starting a second one.
    /// </summary>
    private bool _tickRunning;

    private TrayHost(Mutex mutex)
    {
        _mutex = mutex;
        ContextMenuStrip menu = new();
        menu.Items.Add(
            "Open DORMETOR",
            null,
            (_, _) =>
            {
                OpenMainApp();
            }
        );
        menu.Items.Add(
            "Check Talrizo pricing now",
            null,
            (_, _) =>
            {
                // Bypasses the hour and date checks and reports "no changes" too, but it is
                // dropped if a check is already running.
                TickAsync(true);
            }
        );

        _icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Text = "DORMETOR - running in background",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) =>
        {
            OpenMainApp();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            OpenMainApp();
        };

        // Combined with the immediate check in TryStart, the daily pull happens on the first check
        // at or after 6 AM.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _timer.Tick += (_, _) =>
        {
            TickAsync(false);
        };
        _timer.Start();
    }

    /// <summary>Starts the tray, or returns null if another instance already owns it.</summary>
    public static TrayHost? TryStart()
    {
        // owned is false when the mutex already existed, meaning another tray instance holds it.
        Mutex created = new(true, MutexName, out bool owned);
        if (!owned)
        {
            created.Dispose();
            return null;
        }

        TrayHost host = new(created);
        host.TickAsync(false);
        return host;
    }

    /// <summary>Launches the tray process detached, if it isn't already running.</summary>
    public static void EnsureRunning()
    {
        try
        {
            // Only tests whether the mutex exists and does not acquire it, so the handle is
            // disposed straight away.
            if (Mutex.TryOpenExisting(MutexName, out Mutex? existing))
            {
                existing.Dispose();
                return;
            }

            // Starts the same executable with --tray and does not wait for it. The new process
            // claims the mutex itself in TryStart.
            Process.Start(
                new ProcessStartInfo(Environment.ProcessPath!, "--tray")
                {
                    UseShellExecute = false,
                }
            );
        }
        catch (Exception ex)
        {
            Log("Could not start tray process: " + ex.Message);
        }
    }

    /// <summary>
    /// Registers the tray host to start at sign-in (HKCU Run key) and removes the retired scheduled
    /// Talrizo task if it's still around.
    /// </summary>
    public static void EnsureAutoStart()
    {
        try
        {
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // The path is quoted so a path containing spaces survives. An existing value with this
            // name is overwritten.
            run.SetValue(RunValueName, "\"" + Environment.ProcessPath! + "\" --tray");
        }
        catch (Exception ex)
        {
            Log("Could not register tray auto-start: " + ex.Message);
        }

        try
        {
            // schtasks returns nonzero if the task doesn't exist - that's fine here.
            ProcessStartInfo psi = new(
                "schtasks.exe",
                $"/delete /tn \"{OldTalrizoTaskName}\" /f"
            )
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process? p = Process.Start(psi);
            // Waits at most 10 seconds. The exit code and the redirected output are not examined,
            // since a missing task is expected.
            p?.WaitForExit(10_000);
        }
        catch { }
    }

    private async Task TickAsync(bool forceTalrizoPull)
    {
        if (_tickRunning)
        {
            return;
        }
        _tickRunning = true;
        try
        {
            LicenseGate gate = LicenseConstants.CreateGate("Admin");
            await gate.RefreshAsync(LicenseConstants.ExtensionVersion);
            // Any status other than Active skips the whole check, including the upload.
            if (gate.Evaluate() != LicenseStatus.Active)
            {
                Log("Skipped: this install is not licensed.");
                return;
            }

            if (!LoadConnection())
            {
                Log("Skipped: no usable saved database connection - open DORMETOR once to configure one.");
                return;
            }

            // Runs on the thread pool. A null result, or one that neither failed nor uploaded,
            // shows no balloon.
            ScanDataAutoUploadResult? upload = await Task.Run(ScanDataAutoUploadService.CheckAndRunIfDue);
            if (upload?.Failed == true)
            {
                Notify(
                    "Scan Data upload FAILED",
                    upload.Message
                    + " Open DORMETOR > Scan Data to check the Upload History, and press Retry if needed.",
                    ToolTipIcon.Error
                );
            }
            else if (upload?.Uploaded == true)
            {
                Notify("Scan Data uploaded", upload.Message, ToolTipIcon.Info);
            }

            if (forceTalrizoPull || IsTalrizoPullDue())
            {
                await RunTalrizoPullAsync(forceTalrizoPull);
            }
        }
        catch (Exception ex)
        {
            Log("Tick FAILED: " + ex);
        }
        finally
        {
            _tickRunning = false;
        }
    }

    private async Task RunTalrizoPullAsync(bool notifyWhenUnchanged)
    {
        // Captured once so the schema check, the pull and the submission all use the same
        // connection string.
        string connectionString = AppConnection.ConnectionString;
        try
        {
            AppConnection.EnsureSchemaInstalled(connectionString);
            TalrizoPullResult pull = await Task.Run(() => TalrizoPullService.PullAsync(connectionString));
            Log("Talrizo pull: " + pull.Message);
            // Written after the pull but before the EAIV submission, so a later submission failure
            // does not cause a second pull that day. A pull exception leaves the file untouched,
            // and the next hourly check retries.
            File.WriteAllText(LastTalrizoPullFile, DateTime.Today.ToString("yyyy-MM-dd"));
            if (pull.ChangedRows > 0)
            {
                Notify(
                    "Talrizo pricing updated",
                    $"{pull.ChangedRows} Talrizo price/promotion change(s) need review. Click to open DORMETOR.",
                    ToolTipIcon.Info
                );
            }
            else if (notifyWhenUnchanged)
            {
                Notify("Talrizo pricing", $"No changes - {pull.TotalRows} SKU/UPC rows checked.", ToolTipIcon.None);
            }

            TalrizoEaivSubmissionResult submission = await Task.Run(
                () => TalrizoEaivSubmissionService.SubmitPendingAsync(connectionString)
            );
            Log("EAIV: " + submission.Message);
        }
        catch (Exception ex)
        {
            Log("Talrizo pull FAILED: " + ex);
            // This flag is true only for a menu-requested check, so scheduled failures are only
            // logged.
            if (notifyWhenUnchanged)
            {
                Notify("Talrizo pricing check failed", ex.Message, ToolTipIcon.Warning);
            }
        }
    }

    private static bool IsTalrizoPullDue()
    {
        // At 05:30 this returns false whatever the file says. At 06:00 or later, a file holding an
        // earlier day's date, or no file at all, makes it due.
        if (DateTime.Now.Hour < TalrizoPullEarliestHour)
        {
            return false;
        }

        try
        {
            return !File.Exists(LastTalrizoPullFile)
                   || File.ReadAllText(LastTalrizoPullFile).Trim() != DateTime.Today.ToString("yyyy-MM-dd");
        }
        catch
        {
            // An unreadable file counts as due rather than blocking pulls indefinitely.
            return true;
        }
    }

    private static bool LoadConnection()
    {
        SharedConnectionSettings? settings = SharedConnectionSettingsStore.TryLoad();
        // SQL authentication without a stored encrypted password is treated as unusable, while
        // Windows authentication needs no password.
        if (settings is null || (settings.UseSqlAuthentication && settings.EncryptedSqlPassword == null))
        {
            return false;
        }

        // Reloaded on every check, so settings saved later in the main app take effect on the next
        // tick.
        AppConnection.ConnectionString = settings.ToConnectionString();
        AppConnection.ItemTable = settings.EffectiveItemTable;
        AppConnection.DepartmentTable = settings.EffectiveDepartmentTable;
        AppConnection.CategoryTable = settings.EffectiveCategoryTable;
        return true;
    }

    private void Notify(string title, string text, ToolTipIcon icon)
    {
        _icon.ShowBalloonTip(10_000, title, text, icon);
    }

    private static void OpenMainApp()
    {
        try
        {
            // Starting without --tray opens the main UI in a separate process.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log("Could not open main app: " + ex.Message);
        }
    }

    /// <summary>
    /// Each line starts with a round-trip (O format) local timestamp. Failures are swallowed so
    /// logging can never break a check or a startup step.
    /// </summary>
    internal static void Log(string message, string fileName = "Tray.log")
    {
        try
        {
            string logDirectory = Path.Combine(StateDirectory, "logs");
            Directory.CreateDirectory(logDirectory);
            File.AppendAllText(
                Path.Combine(logDirectory, fileName),
                $"{DateTime.Now:O} {message}{Environment.NewLine}"
            );
        }
        catch { }
    }

    public void Dispose()
    {
        // The timer is stopped first so no new check starts while the icon and mutex are torn
        // down.
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        // Releasing the mutex lets a later TryStart in this session claim the tray.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
