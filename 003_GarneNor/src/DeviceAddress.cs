/*
 * Holds one identified device's display text, serial identifier, baud rate text and device type.
 * Each setter raises a change notification through the inherited RaisePropertyChanged, but only
 * when it receives a different value. The scanner creates one instance per identified adapter and
 * stores it in ConnectedDevices.
 */
using GarneNor.Classes.Helpers;
using System;

namespace GarneNor
{
    public class DeviceAddress : clsPropertyChangedNotifier
    {

        #region Properties
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                // The comparison is ordinal, so a change of letter case alone counts as a new
                // value and notifies. Assigning the same string, or null over null, raises
                // nothing.
                if (string.Equals(_text, value, StringComparison.Ordinal))
                    return;
                _text = value;
                this.RaisePropertyChanged("Text");
            }
        }
         
        public string deviceID
        {
            get
            {
                return _deviceID;
            }
            set
            {
                if (string.Equals(_deviceID, value, StringComparison.Ordinal))
                    return;
                _deviceID = value;
                this.RaisePropertyChanged("deviceID");
            }
        }
         
        public string baudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                if (string.Equals(_baudRate, value, StringComparison.Ordinal))
                    return;
                _baudRate = value;
                this.RaisePropertyChanged("baudRate");
            }
        }
         
        public enDeviceType deviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                if (_deviceType == value)
                    return;
                _deviceType = value;
                this.RaisePropertyChanged("deviceType");
            }
        }
        #endregion

        #region Attributes
        /// <summary>
        /// _text starts as null while _deviceID and _baudRate start empty, so passing "" for either
        /// of those to the constructor raises no notification.
        /// </summary>
        string _text;
        string _deviceID = "";
        string _baudRate = "";
        enDeviceType _deviceType;
        #endregion

        #region Constructor
        /// <summary>
        /// The constructor assigns through the properties rather than the fields, so each value
        /// passes the same equality check and notification as a later assignment.
        /// </summary>
        public DeviceAddress(string _text, string _deviceID, enDeviceType _deviceType, string _baudrate)
        {
            this.Text = _text;
            this.deviceID = _deviceID;
            this.deviceType = _deviceType;
            this.baudRate = _baudrate;
        }
        #endregion
    }
}
