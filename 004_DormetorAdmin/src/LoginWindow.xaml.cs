/*
 * Signs a POS cashier into Admin in stages. ContinueButton_Click resolves an active cashier by
 * number and shows either a set-password panel (when there is no AdminUserAuth record yet) or a
 * password panel. SetPasswordButton_Click or LoginButton_Click then authenticates, and
 * CompleteLogin resolves permissions and starts AdminSession. _resolvedCashier carries the cashier
 * between these stages, and both later handlers do nothing until it is set; DialogResult becomes
 * true only after a session has begun.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    /// <summary>
    /// Modal sign-in. First asks for a POS Cashier Number, verifies that it belongs to
    /// an active cashier, and then looks up that cashier's independent Admin password
    /// login (AdminUserAuth).
    /// </summary>
    public partial class LoginWindow : Window
    {
        // Verifies the entered Cashier Number against the active POS cashiers.
        private readonly PosReferenceDataAdapter _cashierAdapter = new(AppConnection.ConnectionString);

        // Looks up and updates this cashier's separate AdminUserAuth password login.
        private readonly AdminUserAuthRepository _authRepository = new(AppConnection.ConnectionString);
        /// <summary>
        /// Supplies the role-access and feature-permission tables that CompleteLogin combines with
        /// the cashier's POS role names.
        /// </summary>
        private readonly AdminAccessControlRepository _accessControlRepository = new(AppConnection.ConnectionString);

        /// <summary>
        /// Set only by ContinueButton_Click once an active cashier is found. The set-password and
        /// login handlers return early while it is null.
        /// </summary>
        private PosCashierAuthRecord? _resolvedCashier;

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => CashierNumberBox.Focus();
        }

        /// <summary>
        /// Enter acts as the matching button. KeyEventArgs is a RoutedEventArgs, so it can be
        /// passed straight to the click handler; the other two KeyDown handlers work the same way.
        /// </summary>
        private void CashierNumberBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ContinueButton_Click(sender, e);
            }
        }

        private void ConfirmPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SetPasswordButton_Click(sender, e);
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LoginButton_Click(sender, e);
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";

            var cashierNumber = CashierNumberBox.Text.Trim();
            if (string.IsNullOrEmpty(cashierNumber))
            {
                StatusText.Text = "Enter a Cashier Number.";
                return;
            }

            PosCashierAuthRecord? cashier;
            try
            {
                cashier = _cashierAdapter.FindActiveCashierByNumber(cashierNumber);
            }
            catch (Exception exception)
            {
                StatusText.Text = $"Could not look up that cashier: {exception.Message}";
                return;
            }

            if (cashier is null)
            {
                StatusText.Text = "No active cashier found with that number.";
                return;
            }

            _resolvedCashier = cashier;
            CashierNameText.Text = cashier.Name;
            CashierNameText.Visibility = Visibility.Visible;
            // Locks the cashier number once it is resolved, so the password step applies to the
            // cashier named above.
            CashierNumberPanel.IsEnabled = false;
            ContinueButton.Visibility = Visibility.Collapsed;

            AdminUserAuthRecord? existingAuth;
            try
            {
                existingAuth = _authRepository.FindByCashierId(cashier.CashierId);
            }
            catch (Exception exception)
            {
                StatusText.Text = $"Could not check this cashier's Admin login: {exception.Message}";
                // Restores the number entry so the user can retry. _resolvedCashier stays set, but
                // no password panel is shown.
                CashierNumberPanel.IsEnabled = true;
                ContinueButton.Visibility = Visibility.Visible;
                return;
            }

            // No record means this cashier has never set an Admin password, so the first-time
            // set-password panel is shown instead of the login one.
            if (existingAuth is null)
            {
                SetPasswordPanel.Visibility = Visibility.Visible;
                SetPasswordButton.Visibility = Visibility.Visible;
                NewPasswordBox.Focus();
                return;
            }

            // A locked-out cashier sees the unlock time and gets no password panel. The number
            // entry also stays disabled.
            if (AdminLockoutPolicy.IsLockedOut(existingAuth.LockedUntil, DateTime.UtcNow))
            {
                StatusText.Text = $"This account is locked until {existingAuth.LockedUntil!.Value.ToLocalTime():t} due to too many failed attempts.";
                return;
            }

            EnterPasswordPanel.Visibility = Visibility.Visible;
            LoginButton.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        private void SetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";
            if (_resolvedCashier is null) return;

            var newPassword = NewPasswordBox.Password;
            var problem = NewPasswordProblem(newPassword, ConfirmPasswordBox.Password);
            if (problem is not null)
            {
                StatusText.Text = problem;
                return;
            }

            try
            {
                var hash = AdminPasswordHasher.Hash(newPassword);
                // Only the hash is stored. Creating the record signs the cashier in straight away,
                // with no separate login step.
                _authRepository.Create(_resolvedCashier.CashierId, hash, DateTime.UtcNow);
            }
            catch (Exception exception)
            {
                StatusText.Text = $"Could not save your new password: {exception.Message}";
                return;
            }

            CompleteLogin(_resolvedCashier);
        }

        /// <summary>
        /// Requires at least 8 characters, and the confirm box must match. Null when the new
        /// password passes; ChangePasswordWindow applies the same rules.
        /// </summary>
        internal static string? NewPasswordProblem(string newPassword, string confirmation)
        {
            // Example: "secret12" (8 characters) passes if the confirmation matches exactly, while
            // "secret1" fails on length before the match is checked.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            {
                return "Password must be at least 8 characters.";
            }
            if (newPassword != confirmation)
            {
                return "Passwords do not match.";
            }
            return null;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";
            if (_resolvedCashier is null) return;

            var cashierId = _resolvedCashier.CashierId;

            AdminUserAuthRecord? existingAuth;
            try
            {
                // The record is read again on each attempt, so the lockout and failed-attempt
                // values are current rather than those seen when Continue was clicked.
                existingAuth = _authRepository.FindByCashierId(cashierId);
            }
            catch (Exception exception)
            {
                StatusText.Text = $"Could not verify your password: {exception.Message}";
                return;
            }

            // The record existed at Continue but is gone now, so the user must restart from the
            // cashier number.
            if (existingAuth is null)
            {
                StatusText.Text = "Your Admin login was reset. Please start over.";
                return;
            }

            var nowUtc = DateTime.UtcNow;
            if (AdminLockoutPolicy.IsLockedOut(existingAuth.LockedUntil, nowUtc))
            {
                StatusText.Text = $"This account is locked until {existingAuth.LockedUntil!.Value.ToLocalTime():t} due to too many failed attempts.";
                return;
            }

            if (!AdminPasswordHasher.Verify(PasswordBox.Password, existingAuth.PasswordHash))
            {
                AdminLockoutState lockoutState;
                try
                {
                    // The repository records the failure and returns the resulting lockout state,
                    // which decides the message below.
                    lockoutState = _authRepository.RecordFailedAttempt(cashierId, nowUtc);
                }
                catch
                {
                    // If storing the failure throws, the state is computed locally from the count
                    // read above so a message can still be shown. That incremented count is not
                    // saved.
                    lockoutState = AdminLockoutPolicy.RecordFailure(existingAuth.FailedAttempts, nowUtc);
                }
                // The text assumes a 15-minute lock. Keep it in step with
                // AdminLockoutPolicy. Example: after 3 failures it shows "2 attempt(s) remaining".
                StatusText.Text = lockoutState.LockedUntil is null
                    ? $"Incorrect password. {AdminLockoutPolicy.MaxFailedAttempts - lockoutState.FailedAttempts} attempt(s) remaining before lockout."
                    : "Incorrect password. This account is now locked for 15 minutes.";
                PasswordBox.Password = "";
                return;
            }

            try
            {
                // Stores the state returned by AdminLockoutPolicy.RecordSuccess() with a success
                // outcome, using the same nowUtc as the lockout check.
                _authRepository.RecordLoginOutcome(cashierId, AdminLockoutPolicy.RecordSuccess(), success: true, nowUtc);
            }
            catch
            {
                // Best-effort bookkeeping; a failure here must not block an otherwise successful login.
            }

            CompleteLogin(_resolvedCashier);
        }

        /// <summary>
        /// Shared by the first-time and returning paths. Permissions come from the cashier's POS
        /// role names matched against the Admin role-access and feature-permission records, and the
        /// resulting set is handed to AdminSession.Begin.
        /// </summary>
        private void CompleteLogin(PosCashierAuthRecord cashier)
        {
            try
            {
                var roleNames = _cashierAdapter.GetPosUserRoleNamesByCashierId(cashier.CashierId);
                var roleAccessRecords = _accessControlRepository.GetAllRoleAccess();
                var featurePermissionRecords = _accessControlRepository.GetAllFeaturePermissions();
                var permissionSet = AdminPermissionResolver.Resolve(roleNames, roleAccessRecords, featurePermissionRecords);
                AdminSession.Begin(cashier.CashierId, cashier.Name, permissionSet);
            }
            catch (Exception exception)
            {
                // The password step has already succeeded at this point, but DialogResult is not
                // set, so the window stays open showing this message.
                StatusText.Text = $"Signed in, but could not resolve your permissions: {exception.Message}";
                return;
            }

            // Setting DialogResult to true ends the modal ShowDialog call with success, and Close
            // follows as well.
            DialogResult = true;
            Close();
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that no one signed in.
            DialogResult = false;
            Close();
        }
    }
}
