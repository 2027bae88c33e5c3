/*
 * Provides property-change notification for view models and an ICommand that forwards to
 * delegates. SetProperty stores a value and raises PropertyChanged only when the value changed.
 * RelayCommand runs either a parameterised action or a parameterless one, depending on which
 * constructor built it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals copes with nulls, so setting null over null returns false and raises
            // nothing; propertyName is filled from the calling property by CallerMemberName.
            if (object.Equals(storage, value)) return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute = null;
        private readonly Predicate<object> _canExecute = null;

        public RelayCommand(Action<object> execute) : this(execute, null) { }
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }
        public event EventHandler CanExecuteChanged
        {
            // Handlers are held by CommandManager, which WPF fires on input and focus changes, so
            // CanExecute is requeried without the command raising anything itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // The Action constructor leaves _execute null, so that case reaches the parameterless
            // action and ignores parameter.
            if (_execute != null) _execute(parameter);
            else if (executeBrowse != null) executeBrowse();
        }

        private Action executeBrowse;
        public RelayCommand(Action executeBrowse)
        {
            this.executeBrowse = executeBrowse;
        }
    }
}
