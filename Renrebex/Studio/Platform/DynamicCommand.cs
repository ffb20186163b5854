using System;
using System.Windows.Input;

namespace Renrebex.Studio.Platform
{
    /// <summary>
    /// A command built from an execute action and a can-execute predicate.
    /// </summary>
    public class DynamicCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Either argument may be null. A null canExecute leaves the command always enabled.
        /// </summary>
        public DynamicCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A null predicate counts as always true, whatever the parameter.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
