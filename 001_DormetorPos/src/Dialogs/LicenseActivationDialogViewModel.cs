/*
 * Collects a license key and runs activation through a delegate supplied from outside. OK checks
 * the key and the delegate, sets IsBusy, awaits the delegate and closes only on an Active status;
 * IsBusy makes both commands report not executable while the call runs. Cancel clears the key
 * before closing, so a cancelled dialog reports a null key.
 */
using System;
using System.Threading.Tasks;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;

namespace Dormetor.Pos.Dialogs
{
    public sealed class LicenseActivationDialogViewModel : RHDialogViewModelBase
    {
        private string _licenseKey;
        private string _statusMessage;

        /// <summary>The device's hardware fingerprint formatted for display, or a fallback
        /// text when it can't be computed.</summary>
        public string DeviceId { get; } = ComputeDisplayDeviceId();

        /// <summary>
        /// Any exception from computing or formatting the fingerprint is caught, so creating the
        /// view model does not fail on it and the fallback text is shown instead.
        /// </summary>
        private static string ComputeDisplayDeviceId()
        {
            try
            {
                return DeviceIdFormatter.Format(HardwareFingerprint.Compute());
            }
            catch
            {
                return "unavailable on this device";
            }
        }

        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (_licenseKey != value)
                {
                    _licenseKey = value;
                    NotifyPropertyChanged(nameof(LicenseKey));
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    NotifyPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        /// <summary>
        /// Set through the dialog's SetActivationHandler; while it is null, OK only shows a
        /// message.
        /// </summary>
        public Func<string, Task<LicenseStatus>> ActivateAsync { get; set; }

        /// <summary>
        /// Reports OK and Cancel as not executable while activation is awaited, so a second call
        /// cannot start and the dialog cannot be cancelled midway.
        /// </summary>
        protected override bool OnCanExecuteOkCommand(object parameter)
        {
            return !IsBusy;
        }

        protected override bool OnCanExecuteCancelCommand(object parameter)
        {
            return !IsBusy;
        }

        /// <summary>
        /// An async void handler, so nothing awaits it; every exception from the delegate is caught
        /// below and shown as status text.
        /// </summary>
        protected override async void OnExecuteOkCommand(object parameter)
        {
            // Repeats the busy check in case the command runs despite CanExecute.
            if (IsBusy)
            {
                return;
            }

            // Keys that are empty or only whitespace are rejected before the delegate is called;
            // any other key is passed exactly as typed, without trimming.
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                StatusMessage = "Enter a license key.";
                return;
            }

            if (ActivateAsync == null)
            {
                StatusMessage = "Activation is not available right now.";
                return;
            }

            IsBusy = true;
            StatusMessage = "Activating...";
            try
            {
                LicenseStatus status = await ActivateAsync(LicenseKey);
                // Only Active closes the dialog. Any other status keeps it open and shows the
                // status name.
                if (status == LicenseStatus.Active)
                {
                    Close(true);
                }
                else
                {
                    StatusMessage = string.Format("Activation failed ({0}). Check the key and try again.", status);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Activation failed: " + ex.Message;
            }
            finally
            {
                // Clears the busy flag on every path, including after an Active close.
                IsBusy = false;
            }
        }

        protected override void OnExecuteCancelCommand(object parameter)
        {
            if (IsBusy)
            {
                return;
            }

            LicenseKey = null;
            Close(false);
        }
    }
}
