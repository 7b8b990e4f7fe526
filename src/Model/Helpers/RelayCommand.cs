/*
 * Wraps a parameterless Action as a WPF ICommand whose CanExecute is always true, whose Execute
 * ignores its parameter and whose CanExecuteChanged discards subscribers.
 */
using System;
using System.Windows.Input;

namespace Onvif_IP_Camera_Manager.Model.Helpers
{
    /// <summary>
    /// A command that runs an action; it can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
