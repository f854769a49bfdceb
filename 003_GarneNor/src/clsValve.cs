/*
 * Models one valve channel for binding: its logical and hardware channel numbers, label, type,
 * state, a numeric value, a delay, and whether the delay is shown. Each setter notifies through
 * the inherited notifier when it receives a different value. The constructor derives the label and
 * the starting state from its arguments. It stores an optional callback in CommitValve, which this
 * class never invokes itself.
 */
using GarneNor.Classes.Helpers;
using GarneNor.Enums;

namespace GarneNor
{
    public class clsValve : clsPropertyChangedNotifier
    {
        //Callback
        public System.Action CommitValve;

        private int _channelHardwareID;
        private int _channelID;
        private string _valveLabel;
        private enValveType _valveType;
        private enValveState _valveState;
        private double _value;
        private double _delay;
        private bool _showDelay;

        /// <summary>
        /// Example: clsValve(enValveType.Stimulant, 3, 7) gets the label "Channel 3" and the state
        /// closed. A null label is kept as null, since only the empty string is replaced.
        /// </summary>
        public clsValve(enValveType myValveType, int myChannelID, int myHardwareChannelID, string myValveLabel = "", System.Action commitValve = null)
        {
            this.ValveType = myValveType;
            this.ChannelID = myChannelID;
            this.HardwareChannelID = myHardwareChannelID;

            // ChannelID is assigned before this line, so the default label uses the number just
            // set.
            this.ValveLabel = (myValveLabel == "") ? $"Channel {this.ChannelID}" : myValveLabel;

            // Flush starts open, Stimulant starts closed and Custom starts at custom_value; any
            // other type leaves ValveState at the enum's default value.
            switch (myValveType)
            {
                case enValveType.Flush: this.ValveState = enValveState.open; break;
                case enValveType.Stimulant: this.ValveState = enValveState.closed; break;
                case enValveType.Custom: this.ValveState = enValveState.custom_value; break;
            }

            this.CommitValve = commitValve;
        }

        /// <summary>
        /// Kept separate from ChannelID, so the number used in the label and the hardware number
        /// can differ; neither is range-checked.
        /// </summary>
        public int HardwareChannelID
        {
            get { return _channelHardwareID; }
            set
            {
                if (_channelHardwareID == value)
                    return;
                _channelHardwareID = value;
                RaisePropertyChanged(nameof(HardwareChannelID));
            }
        }

        public int ChannelID
        {
            get { return _channelID; }
            set
            {
                if (_channelID == value)
                    return;
                _channelID = value;
                RaisePropertyChanged(nameof(ChannelID));
            }
        }

        public string ValveLabel
        {
            get { return _valveLabel; }
            set
            {
                if (string.Equals(_valveLabel, value, System.StringComparison.Ordinal))
                    return;
                _valveLabel = value;
                RaisePropertyChanged(nameof(ValveLabel));
            }
        }

        public enValveType ValveType
        {
            get { return _valveType; }
            set
            {
                if (_valveType == value)
                    return;
                _valveType = value;
                RaisePropertyChanged(nameof(ValveType));
            }
        }

        public enValveState ValveState
        {
            get { return _valveState; }
            set
            {
                if (_valveState == value)
                    return;
                _valveState = value;
                RaisePropertyChanged(nameof(ValveState));
            }
        }

        /// <summary>
        /// Value and Delay use exact floating-point equality, so any different double notifies,
        /// however small the difference. Assigning NaN notifies every time, because NaN never
        /// equals itself.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                    return;
                _value = value;
                RaisePropertyChanged(nameof(Value));
            }
        }

        public double Delay
        {
            get { return _delay; }
            set
            {
                if (_delay == value)
                    return;
                _delay = value;
                RaisePropertyChanged(nameof(Delay));
            }
        }

        /// <summary>
        /// A stored flag only; this class does not tie it to Delay.
        /// </summary>
        public bool ShowDelay
        {
            get { return _showDelay; }
            set
            {
                if (_showDelay == value)
                    return;
                _showDelay = value;
                RaisePropertyChanged(nameof(ShowDelay));
            }
        }
    }
}
