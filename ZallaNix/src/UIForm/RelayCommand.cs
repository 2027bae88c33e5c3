/*
 * An ICommand that runs a delegate, built either from an Action<object> with an optional predicate
 * or from a parameterless Action.
 */
using System;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class RelayCommand : ICommand
     {
         private  Action executeBrowse;
        /// <summary>
        /// With no predicate given, CanExecute always returns true.
        /// </summary>
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        private readonly Action<object> _execute = null;
        private readonly Predicate<object> _canExecute = null;
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// This overload neither checks its argument for null nor sets a predicate, so the command
        /// is always executable.
        /// </summary>
        public RelayCommand(Action  executeBrowse)
        {
            this.executeBrowse = executeBrowse;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true :   _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Requery is driven by WPF's CommandManager, which re-evaluates CanExecute on input
            // and focus changes, rather than by the command itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        public void Execute(object parameter)
        {
            // The parameterised delegate takes precedence; the parameterless one runs only when
            // the first constructor form was not used.
            if (_execute != null)
                _execute(parameter);
            else if (executeBrowse != null)
                executeBrowse();
        }
    }
}
