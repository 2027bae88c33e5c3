/*
 * A base class for view models that raises PropertyChanged, with a setter helper that skips the
 * notification when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZallaNix.UIForm
{
    public   abstract  class ViewModelBase :INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter can call this with no
        /// argument.
        /// </summary>
        public void RaisePropertyChanged([CallerMemberName] string property = null)
        {
            // Copying the event to a local means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }

        protected bool SetProperty<T>(
            ref T storage,
            T value,
            [CallerMemberName]
string propertyName = null)
        {
            // object.Equals handles null on either side. An equal value returns false, and no
            // event is raised.
            if (object.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }

    }
}
