/*
 * Describes one screen as a bindable object: two numeric ids, a name, a label, the resolution and
 * two flags. Each setter skips a value equal to the stored one and otherwise raises
 * PropertyChanged with the property's name. Unlike the other models here, it implements
 * INotifyPropertyChanged itself instead of inheriting the shared notifier base. The parameterless
 * constructor leaves every field at its default of 0, null or false.
 */
namespace GarneNor
{
    using System.ComponentModel;

    public class ScreenAddress : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until a listener subscribes, which is why RaisePropertyChanged uses the
        /// null-conditional call.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private int id;
        private int displayID;
        private string name;
        private string label;
        private int xResolution;
        private int yResolution;
        private bool isActive;
        private bool isCurrentScreen;

        /// <summary>
        /// Every setter returns early on an equal value, so re-assigning the current value never
        /// raises an event.
        /// </summary>
        public int ID
        {
            get { return this.id; }
            set
            {
                if (this.id == value) return;
                this.id = value;
                RaisePropertyChanged(nameof(ID));
            }
        }

        public int DisplayID
        {
            get { return this.displayID; }
            set
            {
                if (this.displayID == value) return;
                this.displayID = value;
                RaisePropertyChanged(nameof(DisplayID));
            }
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                // The comparison is ordinal, so "Main" and "main" count as different and notify,
                // while null over null does not.
                if (string.Equals(name, value, System.StringComparison.Ordinal)) return;
                this.name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public string Label
        {
            get { return this.label; }
            set
            {
                if (string.Equals(label, value, System.StringComparison.Ordinal)) return;
                this.label = value;
                RaisePropertyChanged(nameof(Label));
            }
        }

        /// <summary>
        /// Resolutions are stored exactly as given, with no check for zero or negative values.
        /// </summary>
        public int XResolution
        {
            get { return this.xResolution; }
            set
            {
                if (this.xResolution == value) return;
                this.xResolution = value;
                RaisePropertyChanged(nameof(XResolution));
            }
        }

        public int YResolution
        {
            get { return this.yResolution; }
            set
            {
                if (this.yResolution == value) return;
                this.yResolution = value;
                RaisePropertyChanged(nameof(YResolution));
            }
        }

        public bool IsActive
        {
            get { return this.isActive; }
            set
            {
                if (this.isActive == value) return;
                this.isActive = value;
                RaisePropertyChanged(nameof(IsActive));
            }
        }

        /// <summary>
        /// IsActive and IsCurrentScreen are independent flags, and this class does not keep either
        /// one consistent across instances.
        /// </summary>
        public bool IsCurrentScreen
        {
            get { return this.isCurrentScreen; }
            set
            {
                if (this.isCurrentScreen == value) return;
                this.isCurrentScreen = value;
                RaisePropertyChanged(nameof(IsCurrentScreen));
            }
        }

        public ScreenAddress()
        {

        }

        /// <summary>
        /// Protected, so a derived class can raise notifications for its own properties; nameof
        /// keeps the passed names in step with renames.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
