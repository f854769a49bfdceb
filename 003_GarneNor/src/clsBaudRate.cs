/*
 * Pairs a numeric baud rate with the label shown for it; both properties notify through the
 * inherited notifier when their value changes.
 */
using GarneNor.Classes.Helpers;

namespace GarneNor
{
    public class clsBaudRate : clsPropertyChangedNotifier
    {
        private string _baudrateLabel;
        private int _baudrate;

        public string BaudrateLabel
        {
            get { return _baudrateLabel; }
            set
            {
                if (string.Equals(_baudrateLabel, value, System.StringComparison.Ordinal))
                    return;
                _baudrateLabel = value;
                RaisePropertyChanged(nameof(BaudrateLabel));
            }
        }

        public int Baudrate
        {
            get { return _baudrate; }
            set
            {
                if (_baudrate == value)
                    return;
                _baudrate = value;
                RaisePropertyChanged(nameof(Baudrate));
            }
        }

        public clsBaudRate(int _baudrate, string _baudratelabel = "")
        {
            this.Baudrate = _baudrate;
            // Only an empty label is replaced, so clsBaudRate(9600) is labelled "9600 Bd". Any
            // other argument is kept as passed, including whitespace or null.
            this.BaudrateLabel = (_baudratelabel == "") ? $"{_baudrate} Bd" : _baudratelabel;
        }
    }
}
