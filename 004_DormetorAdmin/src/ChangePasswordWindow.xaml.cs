/*
 * Changes the signed-in cashier's Admin password in one click handler. It reloads the login
 * record, verifies the current password against the stored hash, checks the new one with the
 * sign-in rules, then saves a fresh hash stamped with UTC now. Each failure writes to StatusText
 * and returns with the window still open; only a saved password closes it as accepted.
 */
using System;
using System.Windows;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin;

/// <summary>
/// Modal change of the signed-in cashier's Admin password: the current password must verify, and
/// the new one follows the sign-in rules (at least 8 characters, confirmed).
/// </summary>
public partial class ChangePasswordWindow : Window
{
    private readonly AdminUserAuthRepository _authRepository = new(AppConnection.ConnectionString);
    private readonly int _cashierId;

    public ChangePasswordWindow(int cashierId)
    {
        InitializeComponent();
        _cashierId = cashierId;
        Loaded += (_, _) => CurrentPasswordBox.Focus();
    }

    private void ChangeButton_Click(object sender, RoutedEventArgs e)
    {
        // Cleared first so a message from an earlier attempt does not linger.
        StatusText.Text = "";

        AdminUserAuthRecord? existingAuth;
        try
        {
            existingAuth = _authRepository.FindByCashierId(_cashierId);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not check your Admin login: {exception.Message}";
            return;
        }

        // A null record means no Admin login exists for this cashier now, so there is no hash to
        // verify against.
        if (existingAuth is null)
        {
            StatusText.Text = "Your Admin login was reset. Sign in again to choose a password.";
            return;
        }

        if (!AdminPasswordHasher.Verify(CurrentPasswordBox.Password, existingAuth.PasswordHash))
        {
            StatusText.Text = "Current password is incorrect.";
            // Only this box is cleared on a mismatch; the new and confirm boxes keep their text.
            CurrentPasswordBox.Password = "";
            return;
        }

        var newPassword = NewPasswordBox.Password;
        // The same rules as choosing a password at sign-in.
        var problem = LoginWindow.NewPasswordProblem(newPassword, ConfirmPasswordBox.Password);
        if (problem is not null)
        {
            StatusText.Text = problem;
            return;
        }

        try
        {
            // Hashing happens here, so the repository receives the hash rather than the plain
            // password.
            _authRepository.UpdatePassword(_cashierId, AdminPasswordHasher.Hash(newPassword), DateTime.UtcNow);
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Could not save your new password: {exception.Message}";
            return;
        }

        MessageBox.Show("Your password was changed.", "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
