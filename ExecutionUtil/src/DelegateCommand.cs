/*
 * Adapts a delegate to WPF's ICommand: Execute passes its parameter straight to the stored action,
 * and CanExecute always returns true.
 */
using System;
using System.Windows.Input;

namespace ExecutionUtil
{
    public class DelegateCommand : ICommand
    {
        private Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // A command built with a null action throws here when executed.
            _execute(parameter);
        }
    }
}
