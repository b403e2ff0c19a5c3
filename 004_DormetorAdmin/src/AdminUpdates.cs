/*
 * Checks the update server for newer component packages, stages them locally, and hands off to an
 * elevated launcher that applies them once this app shuts down. StageAsync builds the component
 * list and runs the staging client. CheckAndPromptAsync and UpdateEverythingAsync both call
 * StageAsync and then go through LaunchAndExit. LaunchAndExit first confirms that every update
 * target is writable and otherwise falls back to RunOneTimeSetup, which grants folder permissions
 * through one elevated icacls run. While the POS process is running, the prompted check hands off
 * only the admin component, and exceptions from both paths go to the tray log.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Dormetor.Licensing.Client.Update;


namespace Dormetor.Admin
{
    /// <summary>Checks for Dormetor updates and applies them.</summary>
    internal static class AdminUpdates
    {
        private const string Title = "DORMETOR Admin";
        /// <summary>
        /// One client is reused by every staging call, and the five-minute timeout replaces
        /// HttpClient's 100-second default for package downloads.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// True when at least one process with that name is running, which decides whether the POS
        /// extension files may be replaced now.
        /// </summary>
        private static bool PosRunning() => Process.GetProcessesByName("RetailHero.POS.App").Length > 0;

        private static void Log(string message) => TrayHost.Log("Update: " + message, "Tray.log");

        private static async Task<(string? Latest, string Status)> StageAsync(bool force)
        {
            var client = new UpdateClient(Http, "https://license.vendor.example", UpdatePaths.Default, UpdateComponents.InstalledVersion);
            var installed = UpdateComponents.All
                // Normally only update what's installed. -force also stages the POS extension packages so a clean
                // target gets installed from scratch - never ScanData (separate app) or Admin itself.
                .Where(c => UpdateComponents.IsInstalled(c) || (force && c.Name != "ScanData" && c.Name != "Admin" && Directory.Exists("C:\\Program Files (x86)\\Retail Hero\\RMH POS\\Extensions")))
                .ToList();
            // Callers treat a null result as nothing staged to apply.
            var latest = await client.CheckAndStageAsync(installed, force, Log);
            // The status text reads the client's LatestVersion property rather than the value
            // returned by staging, so the two come from separate sources.
            return (latest, StatusText(client.LatestVersion));
        }

        private static string StatusText(string? latest)
        {
            // Only installed components are described, even when a forced run staged extra ones.
            var detail = UpdateComponents.Describe(UpdateComponents.All.Where(UpdateComponents.IsInstalled), UpdateComponents.InstalledVersion);
            return (latest is null
                ? "Couldn't reach the license server, so the latest version is unknown."
                : $"Latest published version: {latest}") + "\n\nInstalled on this computer:\n" + detail;
        }

        /// <summary>Side window open: check, and only prompt when something's staged, with one click to update-and-restart.</summary>
        public static async Task<bool> CheckAndPromptAsync(bool interactive)
        {
            try
            {
                var (latest, status) = await StageAsync(false);
                if (latest is null)
                {
                    if (interactive) MessageBox.Show(status, $"{Title} - Versions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                var posRunning = PosRunning();
                if (posRunning)
                {
                    // With the POS open, only the admin component's pending package matters,
                    // because the register offers extension updates itself.
                    var installed = UpdateComponents.All.Where(c => c.Name == "Admin").ToList();
                    // Null means no Admin package is pending, so there is nothing this app can
                    // apply while the POS is open.
                    var pending = UpdateClient.PendingVersion(UpdatePaths.Default, installed, UpdateComponents.InstalledVersion);
                    if (pending is null)
                    {
                        if (interactive) MessageBox.Show($"Admin is up to date. The register will offer v{latest} for the POS extensions itself when no sale is open.\n\n{status}", $"{Title} - Versions", MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                }

                var result = MessageBox.Show($"Update v{latest} is ready. Update now? Admin will close and reopen (about 1 minute).",
                    $"{Title} - Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information);
                // Answering No returns false. Answering Yes returns LaunchAndExit's result, which
                // is false if the permission setup was declined. onlyAdmin limits the launcher to
                // Admin while the POS is running.
                return result == MessageBoxResult.Yes && LaunchAndExit(onlyAdmin: posRunning);
            }
            catch (Exception ex)
            {
                Log("Check failed: " + ex);
                if (interactive) MessageBox.Show("Could not check for updates: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// "Update Everything": refetch + install everything. On access denied it offers the one-time setup and retries once.
        /// </summary>
        public static async Task UpdateEverythingAsync(bool force, bool retryAfterSetup = true)
        {
            try
            {
                var (latest, status) = await StageAsync(force);
                if (latest is null)
                {
                    MessageBox.Show($"Nothing to update.\n\n{status}", $"{Title} - Versions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The return value is ignored, so a declined setup leaves the app open with no
                // further message from here.
                LaunchAndExit(onlyAdmin: false);
            }
            catch (UnauthorizedAccessException ex) when (retryAfterSetup)
            {
                // Only the first attempt reaches this branch. The retry passes retryAfterSetup
                // false, so a second access-denied falls to the general handler and is reported
                // instead of looping.
                Log("Update hit access denied, offering one-time setup: " + ex.Message);
                if (RunOneTimeSetup())
                    await UpdateEverythingAsync(force, retryAfterSetup: false);
            }
            catch (Exception ex)
            {
                Log("Update failed: " + ex);
                MessageBox.Show("Could not update: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>False if the user backed out of the admin prompt (applying would fail and immediately tell them again).</summary>
        private static bool LaunchAndExit(bool onlyAdmin)
        {
            // Setup is offered only when some target is not writable. If setup is declined or
            // still leaves a target unwritable, nothing is launched and the app stays open.
            if (!UpdatePermissions.CanWriteAllTargets() && !RunOneTimeSetup())
                return false;
            // Shutdown follows immediately after the elevated launch, which matches the prompt
            // telling the user that Admin closes and reopens.
            UpdateLauncher.Launch(elevated: true, onlyAdmin);
            Application.Current.Shutdown();
            return true;
        }

        /// <summary>One-time setup: grant builtin Users modify on the POS folders and config and on the update package folders.</summary>
        public static bool RunOneTimeSetup()
        {
            var go = MessageBox.Show(
                "One-time setup needed for automatic updates.\n\nWindows will ask for admin permission once - allow it.",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (go != MessageBoxResult.OK) return false;

            // Each entry pairs a path with an icacls grant. (OI)(CI)M is modify inherited by
            // everything below a folder, while plain M covers only the config file or the POS
            // folder itself.
            var targets = new[]
            {
                (Dir: "C:\\Program Files (x86)\\Retail Hero\\RMH POS\\Extensions", Rights: "(OI)(CI)M"),
                (Dir: "C:\\Program Files (x86)\\Retail Hero\\RMH POS\\RetailHero.POS.App.exe.config", Rights: "M"),
                (Dir: "C:\\Program Files (x86)\\Retail Hero\\RMH POS", Rights: "M"),
                (Dir: Path.GetDirectoryName(UpdatePaths.Default.Root)!, Rights: "(OI)(CI)M"),
                (Dir: UpdateComponents.AdminDir, Rights: "(OI)(CI)M")
            };
            // Paths that don't exist are skipped, and the rest are chained with & so that one
            // elevated cmd runs every grant even if an earlier one fails. If no path exists, cmd
            // gets an empty command and the check below decides the result.
            var commands = string.Join(" & ", targets.Where(t => Directory.Exists(t.Dir) || File.Exists(t.Dir))
                .Select(t => $"icacls \"{t.Dir}\" /grant *S-1-5-32-545:{t.Rights}"));
            try
            {
                // The runas verb with shell execute raises the UAC prompt. Declining it throws the
                // Win32Exception caught below.
                var startInfo = new ProcessStartInfo("cmd.exe", "/c " + commands) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                // Waiting for cmd to exit ensures the grants finish before writability is probed.
                // Process.Start can return null here, hence the null-conditional call.
                using (var process = Process.Start(startInfo)) process?.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User backed out of the admin prompt.
            }

            // Success is judged by probing write access, not by cmd's exit code, so a partly
            // applied grant still counts as failure.
            if (UpdatePermissions.CanWriteAllTargets()) return true;
            MessageBox.Show("Setup didn't complete, so updates can't be applied yet. Try again and allow the admin prompt.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
