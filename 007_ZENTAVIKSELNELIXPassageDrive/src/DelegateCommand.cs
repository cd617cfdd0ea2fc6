/*
 * Adapts a WPF ICommand to a typed action and a parameterless predicate; Execute casts the
 * incoming parameter to T before calling the action, and CanExecute ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    public class DelegateCommand<T> : ICommand {
        public const int DelayTime = 250;  // Doubleクリック判定用の遅延実行時間.

        readonly Action<T> _execute;
        readonly Func<bool> _canExecute;

        public DelegateCommand(Action<T> execute) : this(execute, () => true) {
        }

        public DelegateCommand(Action<T> execute, Func<bool> canExecute) {
            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter) {
            _execute((T)parameter);
        }

        public bool CanExecute(object parameter) {
            return _canExecute();
        }

        public event EventHandler CanExecuteChanged {
            // Re-checking of CanExecute follows the global CommandManager.RequerySuggested signal
            // rather than an event raised by this class.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
