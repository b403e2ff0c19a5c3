// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.BaseClasses.RHDialogViewModelBase):
// the base of the plug-ins' dialog view models. Holds no WPF type, so view models run without WPF.
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace RetailHero.POS.Core.Shared.BaseClasses;

public abstract class RHDialogViewModelBase : INotifyPropertyChanged
{
    private readonly Command _okCommand;
    private readonly Command _cancelCommand;
    private bool _isBusy;

    protected RHDialogViewModelBase()
    {
        _okCommand = new Command(p => OnExecuteOkCommand(p!), p => OnCanExecuteOkCommand(p!));
        _cancelCommand = new Command(p => OnExecuteCancelCommand(p!), p => OnCanExecuteCancelCommand(p!));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised by Close with the dialog's result; the dialog showing this view model
    /// (RHDialog) closes on it.</summary>
    public event Action<bool>? CloseRequested;

    public ICommand OkCommand => _okCommand;

    public ICommand CancelCommand => _cancelCommand;

    /// <summary>Changing it asks the commands' buttons to re-check whether they can run.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        protected set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                NotifyPropertyChanged(nameof(IsBusy));
                _okCommand.RaiseCanExecuteChanged();
                _cancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    protected void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Closes the dialog that shows this view model, with the given result.</summary>
    protected void Close(bool dialogResult)
    {
        CloseRequested?.Invoke(dialogResult);
    }

    protected virtual void OnExecuteOkCommand(object parameter)
    {
    }

    protected virtual void OnExecuteCancelCommand(object parameter)
    {
    }

    protected virtual bool OnCanExecuteOkCommand(object parameter)
    {
        return true;
    }

    protected virtual bool OnCanExecuteCancelCommand(object parameter)
    {
        return true;
    }

    private sealed class Command : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool> _canExecute;

        public Command(Action<object?> execute, Func<object?, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute(parameter);

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
