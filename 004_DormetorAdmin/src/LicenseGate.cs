using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;

namespace Dormetor.Admin;

/// <summary>Build-time constants describing how this extension validates its license keys.</summary>
internal static class LicenseConstants
{
    /// <summary>Base64-encoded RSA-2048 modulus of the vendor public key used to verify
    /// license signatures.</summary>
    public const string PublicKeyModulusBase64 =
        "qB4ND7dRCy8NDd0JtcEScvPC+Zbv/TE58Puumbudscbcu9q2ZZXKgU3snWNaI3MvkrqNsMvog3Otdxt5ac7Jas+nVhli0PIrSryWiiOIW/xydYBH6S14BXhVXdkp5cYPuAqKX46ObpfmK0gKigNUH4hHPP0uHt0CKAFjYU8DbUHl3h410rcuHWSnpW5cyig/OtYbNxHdGc9WTIo7F7Lxijv4j+bLLApKKodczxeln8e5hR8cC27lHGtDeJdrkkgR7NhuYaaON1ct2M3sFy17YzBA/5WChvWCP0kJesbc+7/D+arRzYAgwKe+m0Wj8p1jwjzBIycA3J+VnDBAB+MHPQ==";

    public const string PublicKeyExponentBase64 = "AQAB";

    /// <summary>Base URL of the Dormetor license server. Production value.</summary>
    public const string LicenseServerBaseUrl = "https://license.vendor.example";

    public const string ComponentName = "Admin";

    /// <summary>This extension's own semver, sent to the server on every verify call.</summary>
    public static string ExtensionVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Only the public modulus and exponent are imported, so this key can verify signatures but not
    /// sign. The component argument selects only the cache. ActivateExtensionAsync below passes "Admin"
    /// separately.
    /// </summary>
    public static LicenseGate CreateGate(string component = "Admin")
    {
        var key = RSA.Create();
        key.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
            Exponent = Convert.FromBase64String(PublicKeyExponentBase64),
        });
        return new LicenseGate(
            key,
            new LicenseVerificationClient(LicenseServerBaseUrl),
            LicenseCache.ForComponent(component));
    }
}

/// <summary>Modal activation window. DialogResult = true means a valid (or grace-period)
/// license is cached and the app may start; false means the user closed it without one.</summary>
public partial class LicenseGateWindow : System.Windows.Window
{
    private readonly LicenseGate _gate;

    public LicenseGateWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.9;

        // Acceptance is remembered through a flag file in the machine-wide app-data folder. It
        // therefore carries over between launches and Windows users.
        TermsAcceptedBox.IsChecked = File.Exists(TermsAcceptedFlagPath);
        // Activate stays disabled until the terms box is ticked.
        ActivateButton.IsEnabled = TermsAcceptedBox.IsChecked == true;

        _gate = LicenseConstants.CreateGate();

        // If the fingerprint cannot be computed, only the displayed device ID is affected and the
        // window still opens.
        try
        {
            DeviceIdText.Text = DeviceIdFormatter.Format(HardwareFingerprint.Compute());
        }
        catch
        {
            DeviceIdText.Text = "unavailable on this machine";
        }

        if (_gate.Evaluate() == LicenseStatus.Active)
        {
            // DialogResult can only be set once the window is shown as a dialog.
            Loaded += (_, _) => DialogResult = true;
        }
    }

    private async void ActivateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText.Text = "Enter a license key.";
            return;
        }

        // Disabled while the await runs to block a second concurrent activation. It is re-enabled
        // for any result other than Active.
        ActivateButton.IsEnabled = false;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        StatusText.Text = "Activating...";

        var status = await _gate.ActivateExtensionAsync(key, "Admin", LicenseConstants.ExtensionVersion);
        if (status == LicenseStatus.Active)
        {
            DialogResult = true;
            Close();
            return;
        }

        ActivateButton.IsEnabled = true;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        StatusText.Text = Describe(status, _gate.LastActivationError);
    }

    /// <summary>
    /// NetworkError shows the gate's own error text when there is one. Statuses not listed fall
    /// back to a generic message.
    /// </summary>
    internal static string Describe(LicenseStatus status, string? lastActivationError) => status switch
    {
        LicenseStatus.NetworkError =>
            lastActivationError ?? "Could not reach the license server. Check your internet connection.",
        LicenseStatus.Expired => "License expired.",
        LicenseStatus.Suspended => "License suspended.",
        LicenseStatus.DeviceMismatch => "License is bound to different hardware.",
        LicenseStatus.GraceExpired => "License could not be re-verified in time and its grace period has expired.",
        LicenseStatus.InvalidKey => "License key was not accepted.",
        _ => "License activation failed.",
    };

    private void QuitButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // Records when the Terms & Conditions were accepted. Cleared again if this is
    // unticked before activating.
    private static readonly string TermsAcceptedFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dormetor", "license", "terms-accepted.flag");

    /// <summary>
    /// Handles both Checked and Unchecked. Ticking writes a round-trip ("O") timestamp and creates
    /// the folder if needed. Unticking deletes the flag.
    /// </summary>
    private void TermsAcceptedBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        var accepted = TermsAcceptedBox.IsChecked == true;
        ActivateButton.IsEnabled = accepted;

        if (accepted)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TermsAcceptedFlagPath)!);
            File.WriteAllText(TermsAcceptedFlagPath, DateTimeOffset.Now.ToString("O"));
        }
        else
        {
            File.Delete(TermsAcceptedFlagPath);
        }
    }

    /// <summary>
    /// Opens terms.txt from the app folder with its default handler. If that fails, the status line
    /// says where to find the terms.
    /// </summary>
    private void TermsLink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "terms.txt");
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
            StatusText.Text = "Terms & Conditions: see docs/legal/terms-and-conditions.md in the DORMETOR repository.";
        }
    }
}
