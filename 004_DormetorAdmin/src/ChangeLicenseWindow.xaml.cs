using System;
using System.Windows;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;

namespace Dormetor.Admin;

/// <summary>
/// Modal activation of a new license key through the same gate as startup. The outcome is shown in
/// the window, which stays open until closed.
/// </summary>
public partial class ChangeLicenseWindow : Window
{
    private readonly LicenseGate _gate;

    public ChangeLicenseWindow()
    {
        InitializeComponent();
        _gate = LicenseConstants.CreateGate();

        // As in the activation window, a fingerprint failure only affects the displayed device ID.
        try
        {
            DeviceIdText.Text = DeviceIdFormatter.Format(HardwareFingerprint.Compute());
        }
        catch
        {
            DeviceIdText.Text = "unavailable on this machine";
        }

        Loaded += (_, _) => LicenseKeyBox.Focus();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusMessage.Show(StatusText, "Enter a license key.", ok: false);
            return;
        }

        // Disabled while the await runs to block a second concurrent activation.
        ActivateButton.IsEnabled = false;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
        StatusText.Text = "Activating...";

        var status = await _gate.ActivateExtensionAsync(key, LicenseConstants.ComponentName, LicenseConstants.ExtensionVersion);
        ActivateButton.IsEnabled = true;
        if (status == LicenseStatus.Active)
        {
            StatusMessage.Show(StatusText, "License activated.", ok: true);
            return;
        }

        StatusMessage.Show(StatusText, LicenseGateWindow.Describe(status, _gate.LastActivationError), ok: false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
