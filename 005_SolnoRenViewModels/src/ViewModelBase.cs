/*
 * Base for the view models: setters call NotifyPropertyChanged to raise PropertyChanged when
 * anyone subscribes, and Dispose is an overridable no-op.
 */
using System.ComponentModel;

namespace SolnoRen.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Dispose() { }
    }
}
