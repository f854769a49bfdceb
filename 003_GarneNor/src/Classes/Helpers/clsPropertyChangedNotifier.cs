using System.ComponentModel;

namespace GarneNor.Classes.Helpers
{
    /// <summary>
    /// Inherit from this class if you want to use its PropertyChanged function.
    /// Your sub-class can use the RaisePropertyChanged function to easily notify listeners when a property has changed.
    /// </summary>
    public class clsPropertyChangedNotifier : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler mPropertyChanged;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { mPropertyChanged += value; }
            remove { mPropertyChanged -= value; }
        }

        /// <summary>
        /// Raises an event to notify interested parties that a registered property of this object has changed.
        /// </summary>
        /// <param name="aPropertyName">Name of the property that has changed.</param>
        protected virtual void RaisePropertyChanged(string aPropertyName)
        {
            // Copying to a local first means a handler removed on another thread between the check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler vPropertyChanged = mPropertyChanged;
            // Does nothing when no listener is attached.
            if (vPropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(aPropertyName);
                vPropertyChanged(this, e);
            }
        }
    }
}
