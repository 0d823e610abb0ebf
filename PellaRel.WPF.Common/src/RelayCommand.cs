using System;
using System.Windows.Input;

namespace PellaRel.WPF.Common
{
    /// <summary>
    /// Command that hands Execute and CanExecute to the view model's delegates. Without a
    /// canExecute delegate the command is always enabled; WPF re-queries it on input.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(execute == null ? null : new Action<object>(_ => execute()),
                   canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }
    }

    /// <summary>
    /// Command whose parameter (the binding's CommandParameter) is passed on as T.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }
}
