/*
 * Keeps the latest received message and its arrival time on one shared static instance, so every
 * writer and every bound listener uses the same object. Each setter raises PropertyChanged only
 * when the stored value really changes, which lets data-bound views refresh without redundant
 * notifications.
 */
using System;
using System.ComponentModel;

namespace BelleLor.Classes.OsmicWCF
{
    public class OsmicNotify : INotifyPropertyChanged
    {
        public static OsmicNotify Instance = new OsmicNotify();
        private DateTime lastReadDate;
        private string message;

        public DateTime LastReadDate
        {
            get { return lastReadDate; }
            set
            {
                // DateTime.Equals compares ticks only, so a value that differs just in Kind counts
                // as unchanged and raises no event.
                if (DateTime.Equals(lastReadDate, value)) return;
                lastReadDate = value;
                OnPropertyChanged("LastReadDate");
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                // Ordinal comparison means a change in case alone still notifies, while null
                // replaced by null does not.
                if (string.Equals(message, value, StringComparison.Ordinal)) return;
                message = value;
                OnPropertyChanged("Message");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Events & Delegate

        public delegate void WCFPipeMessageHandler(object sender, WCFPiperMessageEventArgs e);

        public event WCFPipeMessageHandler MessageReceived;
        #endregion Events & Delegate
    }
}
