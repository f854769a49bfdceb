/*
 * Drives one FTDI-attached device through text frames that run from '@' to '!' with
 * comma-separated fields. Open configures the port and starts a background loop that appends
 * received text to receivedBuffer, from which prepareBuffer cuts whole frames for processCommands
 * to dispatch by their first field. Replies set the valve layout, naming, trigger flags, time
 * reference, pump and flow readings and the sensor histories, and raise events. Requests are
 * formatted strings sent through SendCommand; valve changes go through channels and UpdateValves.
 * Timers poll the port, time out unanswered pings and replay respiration samples from a file.
 */
using GarneNor.Classes;
using GarneNor.Classes.EventHelpers;
using GarneNor.Classes.Helpers;
using GarneNor.Enums;
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;

namespace GarneNor.DeviceDefinitions
{
    /// <summary>
    /// Frame handling runs on the receive worker, or on a timer thread during file playback, while
    /// holding receivedBufferLock. The events below are therefore raised on that thread, and only
    /// SolenoidList changes are posted to uiCtx. The public lists, the valve states in channels and
    /// the flags are changed on those threads without a lock of their own.
    /// </summary>
    public class clsDeviceOlfactometer : HardwareDevice
    {
        /// <summary>
        /// Handler types for the events declared below; every raise of these events in this class
        /// passes null as sender, except the inhalation onset of onAnnounceRespiratoryTrigger,
        /// which passes this device.
        /// </summary>
        public delegate void onAnnounceChannelsEventHandler(object sender, clsAnnounceChannelsEventArgs e);

        public delegate void onAnnounceDeviceTypeEventHandler(object sender, clsAnnounceDeviceTypeEventArgs e);

        public delegate void onAnnounceRespiratoryTriggerEventHandler(object sender, clsRespiratoryTriggerEventArgs e);

        public delegate void onAnnounceResponseTriggerEventHandler(object sender, clsResponseTriggerEventArgs e);

        public delegate void onAnnounceTriggerEventHandler(object sender, clsTriggerEventArgs e);

        public delegate void onRawDataReceivedEventHandler(object sender, clsRawDataReceivedEventArgs e);

        public delegate void onRespiratoryFeedbackEventHandler(object sender, clsRespiratoryFeedbackEventArgs e);

        public delegate void onResponseFeedbackEventHandler(object sender, clsResponseFeedbackEventArgs e);

        public delegate void onStateChangeEventHandler(object sender, clsStateChangeEventArgs e);

        #region Variables

        /// <summary>
        /// Name reported by the device in a 901 or 903 frame; Open and the 338 handler build
        /// DeviceName from it, and it stays empty until such a frame arrives.
        /// </summary>
        private string _deviceName = "";

        /// <summary>
        /// Stimulus channel count that keepInitializing turns into valve pins; a 334 frame
        /// overwrites the default of 6.
        /// </summary>
        private int _stimChannels = 6;

        /// <summary>
        /// Flush channel count, overwritten by a 334 frame; when it is 0, UpdateDigitalValves sends
        /// valve frames even with every valve closed.
        /// </summary>
        private int _flushChannels = 1;

        /// <summary>
        /// Up to three characters taken from a 338 frame; it is distinct from the inherited
        /// DeviceType enum, which the 338 handler sets from this string. keepInitializing requests
        /// the type while it is still empty.
        /// </summary>
        private string deviceType = "";

        private int _sleepTimer = 1;

        private DeviceConnectionState _deviceState = DeviceConnectionState.Disconnected;

        /// <summary>
        /// Running id stamped into each valve frame and its ChannelAuditLog entry;
        /// UpdateDigitalValves cycles it through 0 to 9.
        /// </summary>
        private int currentCommandBufferID = 0;

        private bool _respiratoryFeedback = false;

        private bool _responseFeedback = false;

        /// <summary>
        /// Backing store of _baudRate, the rate the FTDI port is set to; changeBaudrate changes the
        /// device and the port together.
        /// </summary>
        private uint _baudRateValue;

        private bool _isTriggered;

        private bool _isRespiratoryTriggered;

        private bool _isResponseTriggered;

        private bool _isPassive;

        private bool _isRespiratoryEnabled;

        private enDeviceTTLTriggerState _triggerInState;

        private enDeviceRespiratoryState _respiratoryState;

        /// <summary>
        /// FTDI driver handle; initializeConnectionVersion2 replaces it with a new instance on each
        /// call, and SendCommand does nothing while it is null or closed.
        /// </summary>
        private FTDI myFtdiDevice;

        /// <summary>
        /// Signalled by the FTDI driver on received characters or line status changes, and by Close
        /// to wake the receive loop so it can end.
        /// </summary>
        private AutoResetEvent receivedDataEvent;

        /// <summary>
        /// Runs ReadData; every connection attempt creates a new worker.
        /// </summary>
        private BackgroundWorker receivedDataHandler;

        /// <summary>
        /// Latch for respiration edge detection: set at an inhalation onset and cleared at the
        /// following exhalation onset or by the silent release, so one onset must be followed by
        /// the opposite one before it can repeat.
        /// </summary>
        private bool _respirationFallingEdge;

        /// <summary>
        /// Same latch for the response signal, set and cleared by the 140 handler against the fixed
        /// level 512.
        /// </summary>
        private bool _responseFallingEdge;

        private bool _scaleRespiration;

        private bool _PDOAuditRequired;

        /// <summary>
        /// Context that receives the SolenoidList changes; SetPinOutList calls Post on it, so it
        /// must be set, as the constructor does, before channels are built.
        /// </summary>
        private SynchronizationContext _uiCtx;

        /// <summary>
        /// Window, in the units of the sample timestamps, used to trim the recent histories and
        /// onset lists; Open sets it.
        /// </summary>
        private int _respiratoryHistoryLength;

        private string _PinAuditList;

        /// <summary>
        /// -1 means pin audit is off; 120 frames are processed only while it is above 0, while
        /// ToggleAuroraAquisition treats any value above -1 as running.
        /// </summary>
        private int _PinAuditInterval = -1;

        private bool _IsRawDataPinAllowed;

        private enSniffSensorState _sniffSensorState;

        /// <summary>
        /// Capturing buffer to compose commands
        /// </summary>
        private string receivedBuffer = "";

        /// <summary>
        /// Held while receivedBuffer is filled and parsed, by the receive worker and file playback
        /// </summary>
        private readonly object receivedBufferLock = new object();

        #region ethtimer

        /// <summary>
        /// Connection watchdog; ReadData starts it at one-second intervals, and OnCheckAlive polls
        /// the port on each tick.
        /// </summary>
        private System.Timers.Timer aliveTimer = new System.Timers.Timer();

        /// <summary>
        /// Ping timeout: SendPing arms it, a 123 frame stops it, and if it elapses first
        /// OnExpectingPing closes the connection.
        /// </summary>
        private System.Timers.Timer pingKiller = new System.Timers.Timer();

        /// <summary>
        /// Key contains system time, value device time stamp to synchronize clocks between OS and device
        /// </summary>
        public KeyValuePair<long, long> ReferenceDeviceTime = new KeyValuePair<long, long>(0, 0);

        /// <summary>
        /// Valves in protocol order: stimulus valves first, then flush valves, as SetPinOutList
        /// appends them. UpdateDigitalValves sends one state per entry in this order, and
        /// IsValveOpened takes the last entry as the flush.
        /// </summary>
        public List<clsValve> channels = new List<clsValve>();

        /// <summary>
        /// UI-bound copy of channels, changed only through uiCtx.Post.
        /// </summary>
        private ObservableCollection<clsValve> solenoidList = new ObservableCollection<clsValve>();

        /// <summary>
        /// Triggers from TTL, manual, respiration and response sources; ClearProtocols empties it
        /// together with ChannelAuditLog.
        /// </summary>
        public List<clsReceiveTrigger> receivedTriggers = new List<clsReceiveTrigger>();

        /// <summary>
        /// One entry per valve frame built by UpdateDigitalValves, plus entries that
        /// findLastCommandBufferItemByID creates for 2 frames whose id is not among the recent
        /// ones.
        /// </summary>
        public List<ChannelAuditTupel> ChannelAuditLog = new List<ChannelAuditTupel>();

        /// <summary>
        /// This class only reads it, in ConvertToDeviceTime, which stamps the receivedTriggers
        /// entries made by the sensor handlers.
        /// </summary>
        public clsDeviceTimeSync deviceTimeSync = new clsDeviceTimeSync();

        /// <summary>
        /// Raw results of respiratory measurements
        /// </summary>
        public List<clsAnalogSignalTupel> myRespiratoryHistory = new List<clsAnalogSignalTupel>();

        /// <summary>
        /// Recent history of respiratory measurements
        /// </summary>
        public List<clsAnalogSignalTupel> myRecentRespiratoryHistory = new List<clsAnalogSignalTupel>();

        private List<int> recentRespBuffer = new List<int>();

        /// <summary>
        /// Respiration onsets as device timestamp and scaled value; inhalation onsets carry the
        /// value as is and exhalation onsets its negation, so the sign tells the two apart.
        /// </summary>
        public List<KeyValuePair<long, int>> myRespiratoryTriggerOnsets = new List<KeyValuePair<long, int>>();

        /// <summary>
        /// Rebuilt after every respiration sample from myRespiratoryTriggerOnsets, keeping onsets
        /// within respiratoryHistoryLength of the newest sample.
        /// </summary>
        public List<KeyValuePair<long, int>> myRecentRespiratoryTriggerOnsets = new List<KeyValuePair<long, int>>();

        /// <summary>
        /// Response onsets as device timestamp and raw value, added by the 140 handler.
        /// </summary>
        public List<KeyValuePair<long, int>> myResponseTriggerOnsets = new List<KeyValuePair<long, int>>();

        /// <summary>
        /// Rebuilt from myResponseTriggerOnsets after each 140 frame, with the same window as the
        /// recent response history.
        /// </summary>
        public List<KeyValuePair<long, int>> myRecentResponseTriggerOnsets = new List<KeyValuePair<long, int>>();

        /// <summary>
        /// Raw results of response measurements
        /// </summary>
        public List<clsAnalogSignalTupel> myResponseHistory = new List<clsAnalogSignalTupel>();

        /// <summary>
        /// Recent history of response measurements
        /// </summary>
        public List<clsAnalogSignalTupel> myRecentResponseHistory = new List<clsAnalogSignalTupel>();

        /// <summary>
        /// Reported until a 901 or 903 frame supplies the device's version text.
        /// </summary>
        private string _version = "unknown";

        /// <summary>
        /// System ticks at which the last respiration sample was handled; -1 until the first one.
        /// </summary>
        private long lastRespiratoryFeedback = -1;

        /// <summary>
        /// System ticks at which the last 140 frame was handled; -1 until the first one.
        /// </summary>
        private long lastResponseFeedback = -1;

        /// <summary>
        /// Pins already configured as outputs by setPWMPin, so the configuration command goes out
        /// only on the first use of a pin.
        /// </summary>
        public List<int> PWMPins = new List<int>();

        #endregion ethtimer

        /// <summary>
        /// Pin readings from 120 and 125 frames; it only grows, and onRawDataReceived passes its
        /// newest entry.
        /// </summary>
        public List<clsAnalogSignalTupel> PinAuditDataList = new List<clsAnalogSignalTupel>();

        /// <summary>
        /// Annotated entries added by LogWCFPipe, each stamped with the device time of the call.
        /// </summary>
        public List<clsAnalogSignalTupel> WCFPipedEvents = new List<clsAnalogSignalTupel>();

        private int _respiratoryPin = 16;

        private int _respiratoryBuffer = 1;

        private int _respiratoryInterval = 100;

        private bool _isSimulated = false;

        private bool _usesRespiratoryDataFromFile = false;

        /// <summary>
        /// Read by SetPinOutList when it builds the valve delays.
        /// </summary>
        private double _subjectTubingLength = 2;

        private bool _subjectTubingLengthCorrection = false;

        /// <summary>
        /// Device class flags switched by the 338 handler according to the reported type;
        /// IsGustometer also makes UpdateValves send the water pump speed before each valve frame.
        /// </summary>
        private bool _isGustometer = false;

        private bool _isOlfactometer = true;

        private bool _isEEGInterface = false;

        /// <summary>
        /// Cleared by the 338 handler for the AE1, RS2 and SS2 types.
        /// </summary>
        private bool _isTriggeredExternal = true;

        /// <summary>
        /// Playback samples from LoadRespiratoryDataFromFile: the key is the device time assigned
        /// to the sample, the value the recorded signal.
        /// </summary>
        private List<KeyValuePair<double, long>> RespiratoryDataFromFile = new List<KeyValuePair<double, long>>();

        /// <summary>
        /// Next playback sample; -1 until a file is loaded, then it runs from 0 to the last sample
        /// and starts over.
        /// </summary>
        private int RespiratoryDataFromFileIndex = -1;

        /// <summary>
        /// Drives playback; the tick handler resets its interval to the gap before the next sample.
        /// </summary>
        private System.Timers.Timer RespiratoryDataFromFileTimer = new System.Timers.Timer();

        /// <summary>
        /// Requested water pump speed, sent by SetWaterPumpSpeed; realWaterPumpSpeed holds the
        /// value reported in 411 frames.
        /// </summary>
        private int waterPumpSpeed = 0;

        private int realWaterPumpSpeed = 0;

        /// <summary>
        /// Requested air pump speed, sent by SetAirPumpSpeed; realAirPumpSpeed holds the value
        /// reported in 412 frames.
        /// </summary>
        private int airPumpSpeed = 0;

        private int realAirPumpSpeed = 0;

        /// <summary>
        /// Air pump on/off flag, set from the requested speed in SetAirPumpSpeed and from 413
        /// frames.
        /// </summary>
        private bool airPump = false;

        private bool eegInverted = false;

        /// <summary>
        /// Rolling windows of scaled flow readings taken from pin audit fields 2 to 5, one list per
        /// field.
        /// </summary>
        private List<double> flowDataStim1 = new List<double>();

        private List<double> flowDataFlush1 = new List<double>();

        private List<double> flowDataStim2 = new List<double>();

        private List<double> flowDataFlush2 = new List<double>();

        /// <summary>
        /// Count mapped to a flow of 0: Math.Round(102.3, 0) + 1 gives 103.
        /// </summary>
        private double fMin = Math.Round(102.3, 0) + 1; // ~10% of linear range of sensor

        /// <summary>
        /// Count mapped to a flow of 10: Math.Round(1125.3, 0) - 1 gives 1124.
        /// </summary>
        private double fMax = Math.Round(1125.3, 0) - 1; // ~10% of linear range of sensor

        /// <summary>
        /// Span between fMax and fMin, filled in by the constructor and used to scale flow readings
        /// in the 120 handler.
        /// </summary>
        private double fMaxR = 0;

        /// <summary>
        /// Averages of the flow windows, set by the 120 handler once a window holds six values.
        /// </summary>
        private double _stimulusFlowRate1;

        private double _flushFlowRate1;

        private double _stimulusFlowRate2;

        private double _flushFlowRate2;

        /// <summary>
        /// Set when a full window averages at or above 0 on either of its two lists; the 120
        /// handler never sets them back to false.
        /// </summary>
        private bool hasB1 = false;

        private bool hasB2 = false;

        /// <summary>
        /// Carrier that computes the valve delays; SetPinOutList replaces it with a fresh one on
        /// each call.
        /// </summary>
        private OdorantCarrier carrier1 = new OdorantCarrier(OdorantCarrierTypes.ALBEZOOdorantCarrier_V2);

        #endregion Variables

        #region Properties

        /// <summary>
        /// Each property setter in this region follows one pattern: an equal value returns early,
        /// otherwise the field changes and RaisePropertyChanged fires with the property name, so
        /// setting the current value raises nothing.
        /// </summary>
        public int sleepTimer
        {
            get
            {
                return this._sleepTimer;
            }
            set
            {
                if (this._sleepTimer == value)
                {
                    return;
                }

                this._sleepTimer = value;
                this.RaisePropertyChanged("sleepTimer");
            }
        }

        /// <summary>
        /// Indicates if device feeds respiratory data back to COM
        /// </summary>
        public bool respiratoryFeedback
        {
            get
            {
                return _respiratoryFeedback;
            }
            set
            {
                if (_respiratoryFeedback == value)
                {
                    return;
                }

                _respiratoryFeedback = value;
                RaisePropertyChanged("respiratoryFeedback");
            }
        }

        /// <summary>
        /// Indicates if device feeds response data back to COM
        /// </summary>
        public bool responseFeedback
        {
            get
            {
                return _responseFeedback;
            }
            set
            {
                if (_responseFeedback == value)
                {
                    return;
                }

                _responseFeedback = value;
                RaisePropertyChanged("responseFeedback");
            }
        }

        public event onStateChangeEventHandler OnStateChange;

        /// <summary>
        /// onAnnounceChannels, onAnnounceDeviceType and onAnnounceTrigger are raised with a plain
        /// Invoke, so each needs a subscriber before the frames that raise it arrive.
        /// </summary>
        public event onAnnounceChannelsEventHandler onAnnounceChannels;

        public event onAnnounceDeviceTypeEventHandler onAnnounceDeviceType;

        public event onAnnounceTriggerEventHandler onAnnounceTrigger;

        public event onAnnounceRespiratoryTriggerEventHandler onAnnounceRespiratoryTrigger;

        public event onAnnounceResponseTriggerEventHandler onAnnounceResponseTrigger;

        public event onRespiratoryFeedbackEventHandler onRespiratoryFeedback;

        public event onResponseFeedbackEventHandler onResponseFeedback;

        /// <summary>
        /// Raised from 120 and 125 frames with the newest pin reading, after a check for
        /// subscribers.
        /// </summary>
        public event onRawDataReceivedEventHandler onRawDataReceived;

        /// <summary>
        /// Besides the change notification, each real change raises OnStateChange with the device
        /// id, name, type and version; handler exceptions are caught and written to the console.
        /// Failure paths assign error and then Disconnected, so observers see both states unless
        /// the status already was error.
        /// </summary>
        public DeviceConnectionState deviceStatus
        {
            get
            {
                return _deviceState;
            }
            set
            {
                if (this._deviceState == value)
                {
                    return;
                }

                this._deviceState = value;
                this.RaisePropertyChanged("deviceStatus");
                try
                {
                    clsStateChangeEventArgs _myargs = new clsStateChangeEventArgs(this.DeviceID, _deviceState, "");
                    _myargs.AmmendDeviceInfo(this.DeviceName, this.DeviceType.ToString(), this.Version);
                    OnStateChange?.Invoke(null, _myargs);
                }
                catch (Exception _ex)
                {
                    Console.WriteLine(_ex.Message);
                }
            }
        }

        /// <summary>
        /// Named like a field but a property; the constructor and changeBaudrate set it, and
        /// initializeConnectionVersion2 applies it to the port.
        /// </summary>
        public uint _baudRate
        {
            get
            {
                return this._baudRateValue;
            }
            set
            {
                if (this._baudRateValue == value)
                {
                    return;
                }

                this._baudRateValue = value;
                this.RaisePropertyChanged("_baudRate");
            }
        }

        /// <summary>
        /// This flag is set upon incoming TTL or manual trigger; can be set to false by user to readdress for next trigger
        /// </summary>
        public bool isTriggered
        {
            get
            {
                return this._isTriggered;
            }
            set
            {
                if (this._isTriggered == value)
                {
                    return;
                }

                this._isTriggered = value;
                this.RaisePropertyChanged("isTriggered");
            }
        }

        /// <summary>
        /// This flag is set by the respiration task upon measuring a rising or falling edge in respiration.
        /// </summary>
        public bool isRespiratoryTriggered
        {
            get
            {
                return this._isRespiratoryTriggered;
            }
            set
            {
                if (this._isRespiratoryTriggered == value)
                {
                    return;
                }

                this._isRespiratoryTriggered = value;
                this.RaisePropertyChanged("isRespiratoryTriggered");
            }
        }

        /// <summary>
        /// Set to true upon detecting a response onset; must be set to false by the user
        /// </summary>
        public bool isResponseTriggered
        {
            get
            {
                return this._isResponseTriggered;
            }
            set
            {
                if (this._isResponseTriggered == value)
                {
                    return;
                }

                this._isResponseTriggered = value;
                this.RaisePropertyChanged("isResponseTriggered");
            }
        }

        public bool IsPassive
        {
            get
            {
                return this._isPassive;
            }
            set
            {
                if (this._isPassive == value)
                {
                    return;
                }

                this._isPassive = value;
                this.RaisePropertyChanged("IsPassive");
            }
        }

        /// <summary>
        /// Returns state of respiratory feedback
        /// </summary>
        public bool IsRespiratoryEnabled
        {
            get
            {
                return this._isRespiratoryEnabled;
            }
            set
            {
                if (this._isRespiratoryEnabled == value)
                {
                    return;
                }

                this._isRespiratoryEnabled = value;
                this.RaisePropertyChanged("IsRespiratoryEnabled");
            }
        }

        /// <summary>
        /// Upon incoming messages, this paramters is set to disabled, enabling, enabled, disabled, ...
        /// </summary>
        public enDeviceTTLTriggerState TTLTriggerState
        {
            get
            {
                return this._triggerInState;
            }
            // activateParadigmTrigger sets Enabling and deactivateParadigmTrigger Disabling; 111
            // frames with status 1 or 3 then set Enabled or Disabled.
            set
            {
                if (this._triggerInState == value)
                {
                    return;
                }

                this._triggerInState = value;
                this.RaisePropertyChanged("TTLTriggerState");
            }
        }

        /// <summary>
        /// Upon incoming messages, this paramters is set to disabled, enabling, enabled, disabled, ...
        /// </summary>
        public enDeviceRespiratoryState RespiratoryState
        {
            get
            {
                return this._respiratoryState;
            }
            // SetRespiration sets Enabled, Simulated or Disabled, and LoadRespiratoryDataFromFile
            // sets Enabled.
            set
            {
                if (this._respiratoryState == value)
                {
                    return;
                }

                this._respiratoryState = value;
                this.RaisePropertyChanged("RespiratoryState");
            }
        }

        /// <summary>
        /// The setter replaces the collection reference; SetPinOutList does not use the setter and
        /// only edits the current collection through uiCtx.
        /// </summary>
        public ObservableCollection<clsValve> SolenoidList
        {
            get
            {
                return this.solenoidList;
            }
            set
            {
                if (object.Equals(this.SolenoidList, value))
                {
                    return;
                }

                this.solenoidList = value;
                this.RaisePropertyChanged("SolenoidList");
            }
        }

        public bool respirationFallingEdge
        {
            get
            {
                return this._respirationFallingEdge;
            }
            set
            {
                if (this._respirationFallingEdge == value)
                {
                    return;
                }

                this._respirationFallingEdge = value;
                this.RaisePropertyChanged("respirationFallingEdge");
            }
        }

        private bool responseFallingEdge
        {
            get
            {
                return this._responseFallingEdge;
            }
            set
            {
                if (this._responseFallingEdge == value)
                {
                    return;
                }

                this._responseFallingEdge = value;
                this.RaisePropertyChanged("responseFallingEdge");
            }
        }

        /// <summary>
        /// When set, ProcessRespiratorySignal rescales each sample against the range of the last 50
        /// recent samples.
        /// </summary>
        public bool ScaleRespiration
        {
            get
            {
                return this._scaleRespiration;
            }
            set
            {
                if (this._scaleRespiration == value)
                {
                    return;
                }

                this._scaleRespiration = value;
                this.RaisePropertyChanged("ScaleRespiration");
            }
        }

        public bool IsSwitchAuditRequired
        {
            get
            {
                return this._PDOAuditRequired;
            }
            set
            {
                if (this._PDOAuditRequired == value)
                {
                    return;
                }

                this._PDOAuditRequired = value;
                this.RaisePropertyChanged("IsSwitchAuditRequired");
            }
        }

        public System.Threading.SynchronizationContext uiCtx
        {
            get
            {
                return this._uiCtx;
            }
            set
            {
                if (object.Equals(this._uiCtx, value))
                {
                    return;
                }

                this._uiCtx = value;
                this.RaisePropertyChanged("uiCtx");
            }
        }

        /// <summary>
        /// Only 901 and 903 frames set it, through the private setter.
        /// </summary>
        public string Version
        {
            get
            { return _version; }
            private set
            {
                if (string.Equals(_version, value, StringComparison.Ordinal))
                {
                    return;
                }

                _version = value;
                RaisePropertyChanged("Version");
            }
        }

        /// <summary>
        /// Asks the driver for the port name on every read; any exception, including the one from a
        /// device object that does not exist yet, is swallowed and gives an empty string.
        /// </summary>
        public string COMPort
        {
            get
            {
                string port = "";
                try
                {
                    this.myFtdiDevice.GetCOMPort(out port);
                }
                catch (Exception)
                {
                }

                return port;
            }
        }

        #region Public variables

        /// <summary>
        /// Time span of the recent history in milliseconds
        /// </summary>
        public int respiratoryHistoryLength
        {
            get
            {
                return this._respiratoryHistoryLength;
            }
            // Compared against sample timestamps when trimming, so it is in the units of the
            // timestamps in 130 and 140 frames.
            set
            {
                if (this._respiratoryHistoryLength == value)
                {
                    return;
                }

                this._respiratoryHistoryLength = value;
                this.RaisePropertyChanged("respiratoryHistoryLength");
            }
        }

        /// <summary>
        /// Delimited list of valve pins to audit; e.g. 2,13-18
        /// </summary>
        public string PinAuditList
        {
            get
            {
                return this._PinAuditList;
            }
            // Only stored: EnablePinAudit sends the list it is given, and ToggleAuroraAquisition
            // sets it without sending it.
            set
            {
                if (string.Equals(this._PinAuditList, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._PinAuditList = value;
                this.RaisePropertyChanged("PinAuditList");
            }
        }

        public int PinAuditInterval
        {
            get
            {
                return this._PinAuditInterval;
            }
            set
            {
                if (this._PinAuditInterval == value)
                {
                    return;
                }

                this._PinAuditInterval = value;
                this.RaisePropertyChanged("PinAuditInterval");
            }
        }

        /// <summary>
        /// Indicates if device is able to provide pin values
        /// </summary>
        public bool IsRawDataPinAllowed
        {
            get
            {
                return this._IsRawDataPinAllowed;
            }
            set
            {
                if (this._IsRawDataPinAllowed == value)
                {
                    return;
                }

                this._IsRawDataPinAllowed = value;
                this.RaisePropertyChanged("IsRawDataPinAllowed");
            }
        }

        /// <summary>
        /// Set to Enabled or Disabled together with pin audit by EnablePinAudit, DisablePinAudit
        /// and ToggleAuroraAquisition.
        /// </summary>
        public enSniffSensorState SniffSensorState
        {
            get
            {
                return this._sniffSensorState;
            }
            set
            {
                if (this._sniffSensorState == value)
                {
                    return;
                }

                this._sniffSensorState = value;
                this.RaisePropertyChanged("SniffSensorState");
            }
        }

        public int RespiratoryPin
        {
            get
            {
                return this._respiratoryPin;
            }
            set
            {
                if (this._respiratoryPin == value)
                {
                    return;
                }

                this._respiratoryPin = value;
                this.RaisePropertyChanged("RespiratoryPin");
            }
        }

        public int RespiratoryBuffer
        {
            get
            {
                return this._respiratoryBuffer;
            }
            set
            {
                if (this._respiratoryBuffer == value)
                {
                    return;
                }

                this._respiratoryBuffer = value;
                this.RaisePropertyChanged("RespiratoryBuffer");
            }
        }

        public int RespiratoryInterval
        {
            get
            {
                return this._respiratoryInterval;
            }
            set
            {
                if (this._respiratoryInterval == value)
                {
                    return;
                }

                this._respiratoryInterval = value;
                this.RaisePropertyChanged("RespiratoryInterval");
            }
        }

        public bool RespiratoryIsSimulated
        {
            get
            {
                return this._isSimulated;
            }
            set
            {
                if (this._isSimulated == value)
                {
                    return;
                }

                this._isSimulated = value;
                this.RaisePropertyChanged("RespiratoryIsSimulated");
            }
        }

        public bool UseRespiratoryDataFromFile
        {
            get
            {
                return this._usesRespiratoryDataFromFile;
            }
            set
            {
                if (this._usesRespiratoryDataFromFile == value)
                {
                    return;
                }

                this._usesRespiratoryDataFromFile = value;
                this.RaisePropertyChanged("UseRespiratoryDataFromFile");
            }
        }

        public double SubjectTubingLength
        {
            get
            {
                return this._subjectTubingLength;
            }
            set
            {
                if (this._subjectTubingLength == value)
                {
                    return;
                }

                this._subjectTubingLength = value;
                this.RaisePropertyChanged("SubjectTubingLength");
            }
        }

        public bool SubjectTubingLengthCorrection
        {
            get
            {
                return this._subjectTubingLengthCorrection;
            }
            set
            {
                if (this._subjectTubingLengthCorrection == value)
                {
                    return;
                }

                this._subjectTubingLengthCorrection = value;
                this.RaisePropertyChanged("SubjectTubingLengthCorrection");
            }
        }

        public bool IsGustometer
        {
            get
            {
                return this._isGustometer;
            }
            set
            {
                if (this._isGustometer == value)
                {
                    return;
                }

                this._isGustometer = value;
                this.RaisePropertyChanged("IsGustometer");
            }
        }

        public bool IsOlfactometer
        {
            get
            {
                return this._isOlfactometer;
            }
            set
            {
                if (this._isOlfactometer == value)
                {
                    return;
                }

                this._isOlfactometer = value;
                this.RaisePropertyChanged("IsOlfactometer");
            }
        }

        public bool IsEEGInterface
        {
            get
            {
                return this._isEEGInterface;
            }
            set
            {
                if (this._isEEGInterface == value)
                {
                    return;
                }

                this._isEEGInterface = value;
                this.RaisePropertyChanged("IsEEGInterface");
            }
        }

        public bool IsExterternallyTriggered
        {
            get
            {
                return this._isTriggeredExternal;
            }
            set
            {
                if (this._isTriggeredExternal == value)
                {
                    return;
                }

                this._isTriggeredExternal = value;
                this.RaisePropertyChanged("IsExterternallyTriggered");
            }
        }

        /// <summary>
        /// Setting it sends nothing; SetWaterPumpSpeed, or UpdateValves on a gustometer, transmits
        /// it.
        /// </summary>
        public int WaterPumpSpeed
        {
            get
            {
                return this.waterPumpSpeed;
            }
            set
            {
                if (this.waterPumpSpeed == value)
                {
                    return;
                }

                this.waterPumpSpeed = value;
                this.RaisePropertyChanged("WaterPumpSpeed");
            }
        }

        /// <summary>
        /// Set from the third field of 411 frames.
        /// </summary>
        public int RealWaterPumpSpeed
        {
            get
            {
                return this.realWaterPumpSpeed;
            }
            set
            {
                if (this.realWaterPumpSpeed == value)
                {
                    return;
                }

                this.realWaterPumpSpeed = value;
                this.RaisePropertyChanged("RealWaterPumpSpeed");
            }
        }

        /// <summary>
        /// Setting it sends nothing; SetAirPumpSpeed transmits it and derives AirPump from it.
        /// </summary>
        public int AirPumpSpeed
        {
            get
            {
                return this.airPumpSpeed;
            }
            set
            {
                if (this.airPumpSpeed == value)
                {
                    return;
                }

                this.airPumpSpeed = value;
                this.RaisePropertyChanged("AirPumpSpeed");
            }
        }

        /// <summary>
        /// Set from the third field of 412 frames.
        /// </summary>
        public int RealAirPumpSpeed
        {
            get
            {
                return this.realAirPumpSpeed;
            }
            set
            {
                if (this.realAirPumpSpeed == value)
                {
                    return;
                }

                this.realAirPumpSpeed = value;
                this.RaisePropertyChanged("RealAirPumpSpeed");
            }
        }

        public bool AirPump
        {
            get
            {
                return this.airPump;
            }
            set
            {
                if (this.airPump == value)
                {
                    return;
                }

                this.airPump = value;
                this.RaisePropertyChanged("AirPump");
            }
        }

        public bool EEGInverted
        {
            get
            {
                return this.eegInverted;
            }
            set
            {
                if (this.eegInverted == value)
                {
                    return;
                }

                this.eegInverted = value;
                this.RaisePropertyChanged("EEGInverted");
            }
        }

        public double StimulusFlowRate1
        {
            get
            {
                return _stimulusFlowRate1;
            }
            set
            {
                if (this._stimulusFlowRate1 == value)
                {
                    return;
                }

                this._stimulusFlowRate1 = value;
                this.RaisePropertyChanged("StimulusFlowRate1");
            }
        }

        public double FlushFlowRate1
        {
            get
            {
                return _flushFlowRate1;
            }
            set
            {
                if (this._flushFlowRate1 == value)
                {
                    return;
                }

                this._flushFlowRate1 = value;
                this.RaisePropertyChanged("FlushFlowRate1");
            }
        }

        public double StimulusFlowRate2
        {
            get
            {
                return _stimulusFlowRate2;
            }
            set
            {
                if (this._stimulusFlowRate2 == value)
                {
                    return;
                }

                this._stimulusFlowRate2 = value;
                this.RaisePropertyChanged("StimulusFlowRate2");
            }
        }

        public double FlushFlowRate2
        {
            get
            {
                return _flushFlowRate2;
            }
            set
            {
                if (this._flushFlowRate2 == value)
                {
                    return;
                }

                this._flushFlowRate2 = value;
                this.RaisePropertyChanged("FlushFlowRate2");
            }
        }

        public bool HasFlowSensorB1
        {
            get
            {
                return hasB1;
            }
            set
            {
                if (this.hasB1 == value)
                {
                    return;
                }

                this.hasB1 = value;
                this.RaisePropertyChanged("HasFlowSensorB1");
            }
        }

        public bool HasFlowSensorB2
        {
            get
            {
                return hasB2;
            }
            set
            {
                if (this.hasB2 == value)
                {
                    return;
                }

                this.hasB2 = value;
                this.RaisePropertyChanged("HasFlowSensorB2");
            }
        }

        private OdorantCarrier Carrier1
        {
            get
            {
                return this.carrier1;
            }
            set
            {
                if (object.Equals(this.carrier1, value))
                {
                    return;
                }

                this.carrier1 = value;
                this.RaisePropertyChanged("Carrier1");
            }
        }

        #endregion Public variables

        #endregion Properties

        #region Ctor

        /// <summary>
        /// Takes deviceID, baud rate and optionally a label to instantiate new device
        /// </summary>
        /// <param name="_deviceID"></param>
        /// <param name="baudRate"></param>
        /// <param name="label"></param>
        public clsDeviceOlfactometer(string _deviceID, enDeviceType _DeviceType, uint baudRate, SynchronizationContext ctx, string label = "")
        {
            // Each assignment goes through its property, so change notifications fire for values
            // that differ from the defaults, and Discovered also raises OnStateChange.
            this._baudRate = baudRate;
            this.DeviceID = _deviceID;
            this.DeviceType = _DeviceType;
            this.DeviceName = label;
            this.deviceStatus = DeviceConnectionState.Discovered;
            // IsPassiveDevice reads DeviceType, so it must run after DeviceType is assigned above.
            this.IsPassive = IsPassiveDevice();
            this.uiCtx = ctx;
            // With the rounded limits this is 1124 - 103 = 1021.
            fMaxR = this.fMax - this.fMin;

            clsDeviceErrorLogger.SelfTest();
        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Loads respiratory data from file and aplies to respiratory measurement
        /// </summary>
        /// <param name="filePath"></param>
        public void LoadRespiratoryDataFromFile(string filePath)
        {
            // Rows are read as "timestamp,value"; the first data row becomes the time reference
            // and every sample is shifted so playback starts 500 units before the current device
            // time. Example: device time 10000 and rows stamped 2000, 2050 and 2150 give keys
            // 9500, 9550 and 9650, so ticks follow 50 and then 100 apart.
            using (StreamReader _reader = new StreamReader(filePath))
            {
                this.RespiratoryDataFromFile.Clear();

                _reader.ReadLine(); // skip header

                // Playback stops while the list is rebuilt, as the tick handler reads it by index.
                RespiratoryDataFromFileTimer.Enabled = false;

                // GetCurrentDeviceTime sends a sync request if no reference time exists yet, but
                // returns at once with the current reference.
                long _startSub = this.GetCurrentDeviceTime() - 500;
                long _refTime = -1;
                string[] _parts;
                while (!_reader.EndOfStream)
                {
                    _parts = _reader.ReadLine().Split(',');

                    try
                    {
                        // A row whose timestamp fails to convert leaves _refTime at -1 and is
                        // logged, so the next good row becomes the reference; if only its value
                        // fails, its timestamp stays the reference while that sample is dropped.
                        if (_refTime == -1)
                        {
                            _refTime = Convert.ToInt64(_parts[0]);
                            this.RespiratoryDataFromFile.Add(new KeyValuePair<double, long>(_startSub, Convert.ToInt64(_parts[1])));
                        }
                        else
                        {
                            this.RespiratoryDataFromFile.Add(new KeyValuePair<double, long>(_startSub + (Convert.ToDouble(_parts[0]) - _refTime), Convert.ToInt64(_parts[1])));
                        }
                    }
                    catch (Exception _ex)
                    {
                        clsDeviceErrorLogger.logError(_ex, "LoadRespiratoryDataFromFile", "");
                    }
                }

                // Playback restarts from the first sample, 100 ms after loading.
                this.RespiratoryDataFromFileIndex = 0;
                this.RespiratoryDataFromFileTimer.Interval = 100;
                // The handler is removed first so that loading a file again keeps one subscription.
                this.RespiratoryDataFromFileTimer.Elapsed -= this.FakeRespiratoryTimer_Elapsed;
                this.RespiratoryDataFromFileTimer.Elapsed += this.FakeRespiratoryTimer_Elapsed;
                this.RespiratoryDataFromFileTimer.Enabled = true;

                // Marks respiration as enabled without sending @131 to the device, so the samples
                // come only from the file.
                this.RespiratoryInterval = 100;
                this.RespiratoryState = enDeviceRespiratoryState.Enabled;
                this.respiratoryFeedback = true;
            }
        }

        private void FakeRespiratoryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick injects one sample as if it had been received, e.g. key 9550 and value 300
            // give "@130,9550.300,!"; the trailing empty field has no dot and is skipped by the
            // 130 handler. Holding receivedBufferLock keeps this text from interleaving with bytes
            // appended by the receive loop, and prepareBuffer then parses whatever frames the
            // buffer holds.
            lock (this.receivedBufferLock)
            {
                this.receivedBuffer +=
                    string.Format("@130,{0}.{1},!",
                    this.RespiratoryDataFromFile[this.RespiratoryDataFromFileIndex].Key,
                    this.RespiratoryDataFromFile[this.RespiratoryDataFromFileIndex].Value);

                this.prepareBuffer();
            }

            // jump up one data point each x microseconds,...
            // ...and restart with the first one after end is reached
            this.RespiratoryDataFromFileIndex

                = this.RespiratoryDataFromFile.Count > this.RespiratoryDataFromFileIndex + 1
                ? this.RespiratoryDataFromFileIndex + 1
                : 0;

            // After a wrap, the first sample follows after the 100 ms set at loading.
            if (this.RespiratoryDataFromFileIndex == 0)
            {
                RespiratoryDataFromFileTimer.Interval = 100;
            }
            else
            {
                // The next tick fires after the recorded gap between this sample and the previous
                // one. The timer therefore replays the original sampling rhythm. Equal timestamps
                // give 1 ms, as System.Timers.Timer rejects a zero interval.
                this.RespiratoryDataFromFileTimer.Interval = Math.Max(1,
                    this.RespiratoryDataFromFile[this.RespiratoryDataFromFileIndex].Key
                    - this.RespiratoryDataFromFile[this.RespiratoryDataFromFileIndex - 1].Key);
            }
        }

        /// <summary>
        /// Checksthe current ALBEZO Device type for devices that transmit pin data
        /// </summary>
        /// <returns>True if device is not capable of providing switch audit data</returns>
        public bool IsPassiveDevice()
        {
            // Only the three adapter types listed return true; 338 frames can still set IsPassive
            // later for the mPD, RS2 and SS2 types whatever this returned.
            switch (this.DeviceType)
            {
                case enDeviceType.srRespiratoryAdapter:

                    return true;

                case enDeviceType.srEEGTrigger:

                    return true;

                case enDeviceType.srSniffSensor:

                    return true;

                default:

                    return false;
            }
        }

        /// <summary>
        /// Opens the connection to the device and resets the trigger state
        /// </summary>
        /// <param name="_respiratoryHistoryLength">Capacity of history to track</param>
        public void Open(
            int _respiratoryHistoryLength
            )
        {
            // Initializing is reported first; initializeConnectionVersion2 moves the status to
            // Disconnected on any failure, which the check below detects.
            this.deviceStatus = DeviceConnectionState.Initializing;

            this.initializeConnectionVersion2();

            // A device that failed to open stays Disconnected.
            if (this.deviceStatus == DeviceConnectionState.Disconnected)
            {
                return;
            }

            if (DeviceType != enDeviceType.srEEGTrigger && this._deviceName != "")
            {
                // Applies the name received in an earlier ping reply. The EEG interface, and a
                // device with no reply yet, keep the name given to the constructor.
                this.DeviceName = this._deviceName;
            }

            // A trigger flag left over from an earlier session is cleared.
            this.isTriggered = false;
            this.respiratoryHistoryLength = _respiratoryHistoryLength;
            // Connected is set once the port is configured and the receive loop started, without
            // waiting for any reply from the device.
            this.deviceStatus = DeviceConnectionState.Connected;
        }

        /// <summary>
        /// Transmits delimited list of output pins that correspond to vlaves and flushes
        /// </summary>
        /// <param name="listOfValvePins">List of pin numbers corresponding to valves, ',' delimited</param>
        /// <param name="listOfFlushPins">List of pin numbers corresponding to flushes, ',' delimited</param>
        public void SetPinOutList(string listOfValvePins, string listOfFlushPins)
        {
            // channels is rebuilt here at once, while SolenoidList is cleared and refilled later
            // on the UI context, so the two can differ for a while.
            this.channels.Clear();
            // remove items from solenoidList

            this.uiCtx.Post(o =>
            {
                this.SolenoidList.Clear();
            }, null);

            // A fresh carrier per call, with the tubing length multiplied by 1000, e.g. the
            // default 2 becomes 2000, and a fixed flow of 4.0 used only to compute delays.
            this.Carrier1 = new OdorantCarrier(OdorantCarrierTypes.ALBEZOOdorantCarrier_V2);
            this.Carrier1.SubjectTubingLength = this.SubjectTubingLength * 1000;
            this.Carrier1.FlowRate = 4.0; // flow rate is set by device, here it is just a parameter for calc of delay

            List<int> analogValveChannelTemp;
            if (listOfValvePins != "")
            {
                // Each pin from Range.Interpret becomes one stimulus valve; the valve at index i
                // gets ChannelID i + 1 and its Delay from DelayChannel(i), so the third pin
                // becomes channel 3.
                analogValveChannelTemp = Range.Interpret(listOfValvePins).ToList();

                for (int i = 0; i < analogValveChannelTemp.Count; i++)
                {
                    // Stimulus valves get a callback that pushes the whole valve set through
                    // UpdateValves; flush valves get ResetToFlush instead.
                    Action tmpAction = () =>
                    {
                        this.UpdateValves();
                    };

                    clsValve tmpValve = new clsValve(enValveType.Stimulant, i + 1, analogValveChannelTemp[i], "", tmpAction);

                    tmpValve.Delay = this.Carrier1.DelayChannel(i);
                    this.channels.Add(tmpValve);

                    // tmpValve is declared inside the loop body, so each posted lambda adds its
                    // own valve.
                    this.uiCtx.Post(o =>
                    {
                        this.SolenoidList.Add(tmpValve);
                    }, null);
                }
            }

            List<int> tmpChannelDigitalFlush;
            // Flush valves continue the ChannelID numbering after the stimulus valves, e.g. after
            // three stimulus valves the first flush is channel 4, while their Delay starts again
            // at DelayChannel(0).
            if (listOfFlushPins != "")
            {
                tmpChannelDigitalFlush = Range.Interpret(listOfFlushPins).ToList();

                for (int i = 0; i < tmpChannelDigitalFlush.Count; i++)
                {
                    Action tmpAction = () =>
                    {
                        this.ResetToFlush();
                    };

                    clsValve tmpValve = new clsValve(enValveType.Flush, this.channels.Count + 1, tmpChannelDigitalFlush[i], "Flush/Off", tmpAction);

                    this.channels.Add(tmpValve);
                    tmpValve.Delay = this.Carrier1.DelayChannel(i);

                    this.uiCtx.Post(o =>
                    {
                        this.SolenoidList.Add(tmpValve);
                    }, null);
                }
            }

            // make sure that no valve is stuck open !!
            this.TrainChannels();
            // TrainChannels has marked the flush valves open, so UpdateValves sends a full valve
            // frame with the stimulus valves closed.
            this.UpdateValves();
        }

        private void keepInitializing()
        {
            // Called only from the 334 handler, so it runs on the receive thread with
            // receivedBufferLock held and uses the channel counts that frame just set.
            StringBuilder _tempSB = new StringBuilder();
            int _valveOutPin;

            // Starting pin per model, e.g. the default start 3 with six channels gives
            // "3,4,5,6,7,8", and ALBEZOOlfactometer2 counts down from 8, giving "8,7,6,5,4,3".
            switch (this.DeviceType)
            {
                case enDeviceType.ALBEZOOlfactometer2:
                    _valveOutPin = 8;
                    break;
                case enDeviceType.ALBEZOOlfactometer2plus:
                    _valveOutPin = 3;
                    break;
                case enDeviceType.ALBEZOGustometer:
                    _valveOutPin = 6;
                    break;
                case enDeviceType.ALBEZOGustometer2P:
                    _valveOutPin = 6;
                    break;
                case enDeviceType.ALBEZOAirExtract1:
                    _valveOutPin = 9;
                    break;
                default:
                    _valveOutPin = 3;
                    break;
            }

            for (int i = 1; i <= this._stimChannels; i++)
            {
                // Pin 13 is skipped when counting up, e.g. ALBEZOAirExtract1 from 9 with six
                // channels gives "9,10,11,12,14,15".
                if (_valveOutPin == 13)
                {
                    _valveOutPin++;
                }

                if (_tempSB.Length > 0)
                {
                    _tempSB.Append(string.Format(",{0}", _valveOutPin));
                }
                else
                {
                    _tempSB.Append(string.Format("{0}", _valveOutPin));
                }
                if (this.DeviceType == enDeviceType.ALBEZOOlfactometer2)
                {
                    _valveOutPin--;
                }
                else
                {
                    _valveOutPin++;
                }
            }

            StringBuilder _tempSB2 = new StringBuilder();
            // Every flush channel gets the same pin, 9 for ALBEZOOlfactometerR and 13 otherwise,
            // so two flush channels give "13,13".
            if (this.DeviceType == enDeviceType.ALBEZOOlfactometerR)
            {
                _valveOutPin = 9;
            }
            else
            {
                _valveOutPin = 13;
            }
            for (int i = 1; i <= _flushChannels; i++)
            {
                if (_tempSB2.Length > 0)
                {
                    _tempSB2.Append(string.Format(",{0}", _valveOutPin));
                }
                else
                {
                    _tempSB2.Append(string.Format("{0}", _valveOutPin));
                }
            }

            this.SetPinOutList(_tempSB.ToString(), _tempSB2.ToString());

            this.Sync();

            uint dllVersion = 0;
            this.myFtdiDevice.GetDriverVersion(ref dllVersion);
            this.myFtdiDevice.GetLibraryVersion(ref dllVersion);

            // The type is requested only while no 338 frame has filled deviceType yet.
            if (this.deviceType == "")
            {
                this.SendCommand("@337!");
            }
        }

        public void SetEEGDIN(string value)
        {
            // Only an srEEGTrigger device gets the command; value is inserted as given, e.g. "5"
            // sends "@10,5!" or, with EEGInverted, "@10,5,1!".
            if (this.DeviceType == enDeviceType.srEEGTrigger)
            {
                if (this.EEGInverted)
                {
                    this.SendCommand(string.Format("@10,{0},1!", value));
                }
                else
                {
                    this.SendCommand(string.Format("@10,{0}!", value));
                }
            }
        }

        public void SetEEGDINzero()
        {
            // Sends @11! and, like SetEEGDIN, does nothing for other device types.
            if (this.DeviceType == enDeviceType.srEEGTrigger)
            {
                this.SendCommand("@11!");
            }
        }

        /// <summary>
        /// Handler to check for connection vitaality.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnCheckAlive(Object source, ElapsedEventArgs e)
        {
            // The timer is stopped during the check so ticks cannot overlap, and restarted only
            // after a successful poll; after a failure it stays off and the status ends at
            // Disconnected.
            this.aliveTimer.Enabled = false;

            uint bytesAvailable = 0;
            FTDI.FT_STATUS _ret = this.myFtdiDevice.GetRxBytesAvailable(ref bytesAvailable);

            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;
                clsDeviceErrorLogger.LogInfo(string.Format("Device {0}({1}) failed connection: {2}",
                                this.DeviceName, this.DeviceID, _ret.ToString()));

                return;
            }

            this.aliveTimer.Enabled = true;
        }

        /// <summary>
        /// Handler to check for ping reply; resets connection if no ping received within time out interval
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnExpectingPing(Object source, ElapsedEventArgs e)
        {
            // Runs when no 123 frame stopped the timer within its interval; the timer is disabled
            // so the timeout fires once per SendPing.
            this.deviceStatus = DeviceConnectionState.error;
            this.deviceStatus = DeviceConnectionState.Disconnected;

            this.pingKiller.Enabled = false;
            this.Close();
        }

        /// <summary>
        /// Raise the modem's baud rate to an intensity that allows fast realtime feedback
        /// </summary>
        /// <param name="_tmpBaudrate"></param>
        public void changeBaudrate(uint _tmpBaudrate)
        {
            // The new rate goes to the device first, in hundreds and at the old port rate, e.g.
            // 115200 sends "@3,1152,100!". The port follows after a one-second pause that blocks
            // the caller, and @321! is then sent at the new rate.
            this.SendCommand(string.Format("@3,{0},100!", _tmpBaudrate / 100));
            this._baudRate = _tmpBaudrate;
            Thread.Sleep(1000);
            this.myFtdiDevice.SetBaudRate(this._baudRate);
            this.SendCommand("@321!");
        }

        /// <summary>
        /// Activates ethalive watchdog timer
        /// </summary>
        /// <param name="aliveCheckerInterval">New watch dog time interval in milliseconds</param>
        private void EnableCheckAliveTimer(int aliveCheckerInterval)
        {
            // ReadData calls this with 1000 ms each time a receive loop starts.
            this.aliveTimer.Interval = aliveCheckerInterval;
            // The handler is removed first so that repeated enabling keeps one handler.
            this.aliveTimer.Elapsed -= new ElapsedEventHandler(this.OnCheckAlive);
            this.aliveTimer.Elapsed += new ElapsedEventHandler(this.OnCheckAlive);
            this.aliveTimer.Enabled = true;
        }

        /// <summary>
        /// Activates ping timeout timer
        /// </summary>
        /// <param name="timeOut">Time out interval in milliseconds</param>
        private void EnablePingKiller(long timeOut = 5000)
        {
            // Setting the interval and enabling restarts the countdown, so each SendPing gets a
            // full timeout; removing before adding keeps one OnExpectingPing subscription, as
            // delegates to the same method on the same instance compare equal.
            this.pingKiller.Interval = timeOut;
            this.pingKiller.Elapsed -= new ElapsedEventHandler(this.OnExpectingPing);
            this.pingKiller.Elapsed += new ElapsedEventHandler(this.OnExpectingPing);
            this.pingKiller.Enabled = true;
        }

        /// <summary>
        /// Send sync message at application ot connect...
        /// </summary>
        public void Sync()
        {
            // ReferenceDeviceTime changes only when a 777 frame arrives, which this call does not
            // wait for.
            this.SendCommand("@776!");
        }

        /// <summary>
        /// Handler to receive datafrom FTDI
        /// </summary>
        /// <param name="pSender"></param>
        /// <param name="pEventArgs"></param>
        private void ReadData(object pSender, DoWorkEventArgs pEventArgs)
        {
            // The opening requests go out 100 ms apart on the worker thread before the loop starts
            // waiting for data.
            this.SendCommand("@301!");
            Thread.Sleep(100);
            this.SendCommand("@333!");
            Thread.Sleep(100);
            this.SendCommand("@337!");

            UInt32 bytesAvailable = 0;

            this.EnableCheckAliveTimer(1000);

            while (!((BackgroundWorker)pSender).CancellationPending)
            {
                // Wait for data to be available; Close cancels the worker and wakes it to end
                this.receivedDataEvent.WaitOne();
                if (((BackgroundWorker)pSender).CancellationPending)
                {
                    return;
                }

                // A failed poll marks the device Disconnected, but the loop keeps waiting; only
                // cancellation ends it.
                FTDI.FT_STATUS _ret = this.myFtdiDevice.GetRxBytesAvailable(ref bytesAvailable);

                if (_ret != FTDI.FT_STATUS.FT_OK)
                {
                    this.deviceStatus = DeviceConnectionState.error;
                    this.deviceStatus = DeviceConnectionState.Disconnected;
                }

                if (bytesAvailable > 0)
                {
                    uint numBytesRead = 0;
                    string received;
                    // All available bytes are read as text at once, so a frame can arrive split
                    // across reads or together with others; receivedBuffer and prepareBuffer put
                    // them back together.
                    this.myFtdiDevice.Read(out received, bytesAvailable, ref numBytesRead);
                    lock (this.receivedBufferLock)
                    {
                        this.receivedBuffer += received;

                        this.prepareBuffer();
                    }
                }
            }
        }

        /// <summary>
        /// Processes buffer; detached here in order to allow for iterative mode
        /// </summary>
        /// <param name="deadLock"></param>
        private void prepareBuffer(int deadLock = 0)
        {
            // Recursion guard for back-to-back frames in one read: each recursive call passes
            // deadLock + 1, so at most six frames are parsed per call and the rest wait for the
            // next one.
            if (deadLock > 5)
            {
                return;
            }

            // Examples: "@130,5.7!@111,2,99!" yields the fields 130 and 5.7, then recurses for the
            // 111 frame; "7!@111" drops "7!" and stops, keeping the frame start for later;
            // "@111,2" has no end yet and waits; text with no '@' is discarded.
            this.receivedBuffer = this.receivedBuffer.TrimStart();

            // A frame runs from '@' to the first '!'.
            int _startIndex = this.receivedBuffer.IndexOf("@");
            int _endIndex = this.receivedBuffer.IndexOf("!");

            if (_startIndex < 0)
            {
                // otherwise buffer would grow indefinetly...
                this.receivedBuffer = "";
            }
            else
            {
                // '@' must come before the first '!'; otherwise the leading stray end is removed
                // below.
                if (_startIndex < _endIndex)
                {
                    string _temp = this.receivedBuffer.Substring(_startIndex, (1 + _endIndex) - _startIndex);

                    this.receivedBuffer = this.receivedBuffer.Remove(_startIndex, (1 + _endIndex) - _startIndex);
                    if (_temp.Contains("!"))
                    {
                        // Every '@' and '!' is removed, so a frame such as "@1@130,4.9!" becomes
                        // the fields "1130" and "4.9".
                        _temp = _temp.Replace("!", "");
                        _temp = _temp.Replace("@", "");

                        string[] _temparray = _temp.Split(',');
                        // Fields stay strings; each case converts only the fields it uses.
                        this.processCommands(_temparray);

                        if (this.receivedBuffer.IndexOf("@") >= 0
                            && this.receivedBuffer.IndexOf("@") < this.receivedBuffer.IndexOf("!"))
                        {
                            this.prepareBuffer(deadLock + 1);
                        }
                    }
                }
                else if (_endIndex >= 0)
                {
                    // advance in buffer past the stray end marker

                    this.receivedBuffer = this.receivedBuffer.Remove(0, _endIndex + 1);
                }
            }
        }

        /// <summary>
        /// Processes received commands
        /// </summary>
        /// <param name="receivedData"></param>
        private void processCommands(string[] receivedData)
        {
            // Frames whose first field matches no case are ignored.
            double responseLastTime = -1;

            bool _subProcessOK = false;

            switch (receivedData[0])
            {
                case "334":

                    // Initialize_Hardware
                    this._stimChannels = Convert.ToInt32(receivedData[1]);
                    this._flushChannels = Convert.ToInt32(receivedData[2]);

                    // keepInitializing rebuilds every valve from the new counts before the channel
                    // announcement, and a sync request follows it.
                    this.keepInitializing();
                    this.onAnnounceChannels.Invoke(null, new clsAnnounceChannelsEventArgs(this.DeviceID, this._stimChannels, this._flushChannels));
                    this.Sync();

                    break;

                // device type

                case "338":
                    // Each nonzero field is a character code, e.g. 338,71,50,80 spells "G2P" and
                    // 338,50,83,0 spells "2S", the zero being skipped.
                    this.deviceType = "";

                    if (Convert.ToInt32(receivedData[1]) != 0)
                    {
                        this.deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[1]));
                    }

                    if (Convert.ToInt32(receivedData[2]) != 0)
                    {
                        this.deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[2]));
                    }

                    if (Convert.ToInt32(receivedData[3]) != 0)
                    {
                        this.deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[3]));
                    }

                    if (this.deviceType != "")
                    {
                        // The name combines the reported name and type, e.g. name "X" and type
                        // "G2" give "X G2", before the checks below may replace it.
                        this.DeviceName = string.Format("{0} {1}", this._deviceName, this.deviceType);
                    }
                    else
                    {
                        this.DeviceName = this._deviceName;
                    }

                    // These checks read DeviceType as it was before this frame; a type assigned
                    // further down, such as srSniffSensor for "sff", changes the name only on a
                    // later 338 frame.
                    if (this.DeviceType == enDeviceType.srRespiratoryAdapter)
                    {
                        this.DeviceName = "srRespiratoryAdapter";
                    }

                    if (this.DeviceType == enDeviceType.srEEGTrigger)
                    {
                        this.DeviceName = "ALBEZO EEG Interface (EGI)";
                        this.IsOlfactometer = false;
                        this.IsGustometer = false;
                        this.IsEEGInterface = true;
                    }

                    if (this.DeviceType == enDeviceType.srSniffSensor)
                    {
                        this.DeviceName = "srSniffSensor";
                    }

                    if (deviceType == "sff")
                    {
                        this.DeviceType = enDeviceType.srSniffSensor;
                        this.IsRawDataPinAllowed = true;
                    }

                    if (deviceType == "mPD")
                    {
                        this.DeviceType = enDeviceType.ETTPID;
                        this.IsPassive = true;
                        this.IsOlfactometer = false;
                        this.IsGustometer = false;
                        this.IsRawDataPinAllowed = true;
                    }

                    if (deviceType == "G2")
                    {
                        this.DeviceType = enDeviceType.ALBEZOGustometer;
                        this.DeviceName = "ALBEZO Gustometer 2";
                        this.IsOlfactometer = false;
                        this.IsEEGInterface = false;
                        this.IsGustometer = true;
                    }

                    if (deviceType == "G2P")
                    {
                        this.DeviceType = enDeviceType.ALBEZOGustometer2P;
                        this.DeviceName = "ALBEZO Gustometer 2+";
                        this.IsOlfactometer = false;
                        this.IsEEGInterface = false;
                        this.IsGustometer = true;
                        this.WaterPumpSpeed = 100;
                        // A G2P device gets its pumps set at once: water speed 100, and air speed
                        // 0, which also clears AirPump.
                        this.SetWaterPumpSpeed();
                        this.AirPumpSpeed = 0;
                        this.SetAirPumpSpeed();
                    }

                    if (deviceType == "AE1")
                    {
                        this.DeviceType = enDeviceType.ALBEZOAirExtract1;
                        this.DeviceName = "ALBEZO AirExtract 1";
                        this.IsOlfactometer = false;
                        this.IsEEGInterface = false;
                        this.IsGustometer = false;

                        this.IsExterternallyTriggered = false;
                    }

                    if (deviceType == "RS2")
                    {
                        this.DeviceType = enDeviceType.ALBEZORespiratorySensor2;
                        this.DeviceName = "ALBEZO Respiratory Sensor 2";
                        this.IsPassive = true;
                        this.IsOlfactometer = true;
                        this.IsEEGInterface = false;
                        this.IsGustometer = false;

                        this.IsExterternallyTriggered = false;
                    }

                    if (deviceType == "SS2")
                    {
                        this.DeviceType = enDeviceType.ALBEZOSwallowSensor2;
                        this.DeviceName = "ALBEZO Swallow Sensor 2";
                        this.IsPassive = true;
                        this.IsOlfactometer = false;
                        this.IsEEGInterface = false;
                        this.IsGustometer = true;

                        this.IsExterternallyTriggered = false;
                    }

                    // These types start pin audit at once with fixed pins and intervals, e.g. "2+"
                    // sends "@121,1,200,2,14,15!".
                    if (this.deviceType == "2+")
                    {
                        this.EnablePinAudit("14,15", "200");
                    }

                    if (this.deviceType == "2S")
                    {
                        this.EnablePinAudit("20,21", "400");
                    }

                    if (this.deviceType == "2C")
                    {
                        this.EnablePinAudit("18,19,20,21", "500");
                    }

                    // Announced after every change above, carrying the raw type string.
                    this.onAnnounceDeviceType.Invoke(null, new clsAnnounceDeviceTypeEventArgs(this.DeviceID, this.deviceType));

                    break;

                case "901":

                    // ping response comes with parameters
                    this._deviceName = receivedData[1];
                    // The name is kept in _deviceName for Open and the next 338 frame; DeviceName
                    // itself is not changed here.
                    this.Version = receivedData[2];
                    break;

                case "903":

                    // Handled the same way as 901.
                    this._deviceName = receivedData[1];
                    this.Version = receivedData[2];
                    break;

                case "123":

                    // Stops the countdown armed by SendPing, so OnExpectingPing does not close the
                    // connection.
                    this.pingKiller.Stop();
                    break;

                case "111":
                    //  Trigger_ReceiveDinChange or Trigger_isAlive

                    string status = receivedData[1];

                    // Status 1, and any unknown status, re-arms: the trigger flag is cleared and
                    // the input reported Enabled. Statuses 2 and 4 carry the device timestamp in
                    // the third field, raise onAnnounceTrigger as TTL or manual and record it in
                    // receivedTriggers. Status 3 reports the input Disabled.
                    switch (status)
                    {
                        case "1":
                            this.isTriggered = false;
                            this.TTLTriggerState = enDeviceTTLTriggerState.Enabled;
                            break;

                        case "2":
                            this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, DateTime.Now.Ticks, Convert.ToInt64(receivedData[2]), enTriggerType.TTL));
                            this.isTriggered = true;

                            this.receivedTriggers.Add(new clsReceiveTrigger(Convert.ToInt64(receivedData[2]), enTriggerSource.triggerInTTL));
                            break;

                        case "3":
                            this.TTLTriggerState = enDeviceTTLTriggerState.Disabled;
                            break;

                        case "4":
                            this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, DateTime.Now.Ticks, Convert.ToInt64(receivedData[2]), enTriggerType.manual));
                            this.isTriggered = true;

                            this.receivedTriggers.Add(new clsReceiveTrigger(Convert.ToInt64(receivedData[2]), enTriggerSource.triggerInTTLManual));

                            break;

                        default:
                            this.isTriggered = false;
                            this.TTLTriggerState = enDeviceTTLTriggerState.Enabled;
                            break;
                    }

                    break;

                case "777":

                    // Trigger_ReceiveReferenceTime
                    this.ReferenceDeviceTime = new KeyValuePair<long, long>(DateTime.Now.Ticks, Convert.ToInt64(receivedData[1]));
                    // ReferenceDeviceTime now pairs the arrival time in system ticks with the
                    // device time from the frame; GetCurrentDeviceTime extrapolates from this
                    // pair.
                    this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, this.ReferenceDeviceTime.Key, this.ReferenceDeviceTime.Value, enTriggerType.syncLoopComplete));

                    break;

                case "2":
                    //  Protocol_SendToBefore
                    try
                    {
                        // Field 2 is matched against the ids stamped by UpdateDigitalValves among
                        // the last nine ChannelAuditLog entries; fields 0, 3 and 1 go to
                        // AddReceiveInfo, and conversion errors are logged.
                        this.findLastCommandBufferItemByID(Convert.ToInt32(receivedData[2]))
                            .AddReceiveInfo(receivedData[0], receivedData[3], Convert.ToInt64(receivedData[1]));
                    }
                    catch (Exception _ex)
                    {
                        clsDeviceErrorLogger.logError(_ex, "receive 2", "");
                    }

                    break;

                case "411":

                    // Only the third field is read.
                    this.RealWaterPumpSpeed = Convert.ToInt32(receivedData[2]);

                    break;

                case "412":

                    this.RealAirPumpSpeed = Convert.ToInt32(receivedData[2]);

                    break;

                case "413":
                    // AirPump follows the device's report: "1" sets it, anything else clears it.
                    this.AirPump = receivedData[2] == "1";

                    break;

                case "120":
                    // PinAudit

                    long _eTimestamp;
                    int _eValue;

                    try
                    {
                        // _subProcessOK sort of validates the path,
                        // in the sense that a boolean means, that programm execution took place;...
                        // ...this of course does not validate the contents, or confirm that...
                        // ...the ontents are still incomplete;...

                        if (this.PinAuditInterval > 0)
                        {
                            _subProcessOK = false;

                            // Field 1 is the timestamp shared by every reading of the frame;
                            // fields 2 onward are "pin.value" pairs.
                            _eTimestamp = Convert.ToInt64(receivedData[1]);
                            int flowValueMargin = 5;

                            // The windows are trimmed before this frame's readings are added: at
                            // six values the oldest goes, so a full window holds six. Each flush
                            // list is trimmed together with its stimulus list, so both expect a
                            // reading in every frame.
                            if (this.flowDataStim1.Count > flowValueMargin)
                            {
                                this.flowDataStim1.RemoveAt(0);

                                this.flowDataFlush1.RemoveAt(0);
                            }

                            if (this.flowDataStim2.Count > flowValueMargin)
                            {
                                this.flowDataStim2.RemoveAt(0);

                                this.flowDataFlush2.RemoveAt(0);
                            }

                            for (int i = 2; i < receivedData.Length; i++)
                            {
                                string[] _tempArray = receivedData[i].Split('.');

                                int pin = Convert.ToInt32(_tempArray[0]);
                                _eValue = Convert.ToInt32(_tempArray[1]);

                                // Fields 2 to 5 feed the four flow windows in that order, scaled
                                // as (value - 103) / 1021 * 10 to one decimal, e.g. 614 gives 5.0
                                // and 103 gives 0; further fields are only logged.
                                switch (i)
                                {
                                    case 2:
                                        this.flowDataStim1.Add(Math.Round((_eValue - this.fMin) / fMaxR * 10, 1));
                                        break;

                                    case 3:
                                        this.flowDataFlush1.Add(Math.Round((_eValue - this.fMin) / fMaxR * 10, 1));
                                        break;

                                    case 4:
                                        this.flowDataStim2.Add(Math.Round((_eValue - this.fMin) / fMaxR * 10, 1));
                                        break;

                                    case 5:
                                        this.flowDataFlush2.Add(Math.Round((_eValue - this.fMin) / fMaxR * 10, 1));
                                        break;
                                }

                                // Every pair, flow field or not, is appended to PinAuditDataList
                                // with its pin.
                                this.PinAuditDataList.Add(new clsAnalogSignalTupel(_eTimestamp, _eValue, 0, false, 0, enAnalogMeta.none, pin));
                                _subProcessOK = true;
                            }

                            double avgStim = 0, avgFlush = 0, avgStim2 = 0, avgFlush2 = 0;

                            // Averages appear only once a window holds six values, that is from
                            // the sixth audit frame on.
                            if (this.flowDataStim1.Count > flowValueMargin)
                            {
                                for (int i = 0; i < this.flowDataStim1.Count; i++)
                                {
                                    avgStim += this.flowDataStim1[i];
                                }

                                avgStim /= this.flowDataStim1.Count;
                                this.StimulusFlowRate1 = avgStim;

                                for (int i = 0; i < this.flowDataFlush1.Count; i++)
                                {
                                    avgFlush += this.flowDataFlush1[i];
                                }

                                avgFlush /= this.flowDataFlush1.Count;
                                this.FlushFlowRate1 = avgFlush;

                                // A sensor counts as present when either average is at or above 0;
                                // counts below 103 scale to negative values.
                                if (avgStim >= 0 || avgFlush >= 0)
                                {
                                    this.HasFlowSensorB1 = true;
                                }
                            }

                            if (this.flowDataStim2.Count > flowValueMargin)
                            {
                                for (int i = 0; i < this.flowDataStim2.Count; i++)
                                {
                                    avgStim2 += this.flowDataStim2[i];
                                }

                                avgStim2 /= this.flowDataStim2.Count;
                                this.StimulusFlowRate2 = avgStim2;

                                for (int i = 0; i < this.flowDataFlush2.Count; i++)
                                {
                                    avgFlush2 += this.flowDataFlush2[i];
                                }

                                avgFlush2 /= this.flowDataFlush2.Count;
                                this.FlushFlowRate2 = avgFlush2;

                                if (avgStim2 >= 0 || avgFlush2 >= 0)
                                {
                                    this.HasFlowSensorB2 = true;
                                }
                            }

                            // Only the newest reading is passed on, and only once the list holds
                            // more than two entries.
                            if (_subProcessOK && this.PinAuditDataList.Count > 2 && this.onRawDataReceived != null)
                            {
                                this.onRawDataReceived.Invoke(null, new clsRawDataReceivedEventArgs(this.DeviceID, this.PinAuditDataList.Last()));
                            }
                        }
                    }
                    catch (Exception _ex)
                    {
                        clsDeviceErrorLogger.logError(_ex, "PinAudit", "");
                    }

                    break;

                case "125":
                    //  Protocol_PortDIN_Changed

                    _subProcessOK = false;

                    // A port input change is stored as a reading with pin 0, the timestamp from
                    // field 1 and the value from field 2.
                    _eTimestamp = Convert.ToInt64(receivedData[1]);
                    _eValue = Convert.ToInt32(receivedData[2]);

                    this.PinAuditDataList.Add(new clsAnalogSignalTupel(_eTimestamp, _eValue, 0, false, 0, enAnalogMeta.none, 0));
                    _subProcessOK = true;

                    if (_subProcessOK && this.onRawDataReceived != null && this.PinAuditDataList.Count > 2)
                    {
                        this.onRawDataReceived.Invoke(null, new clsRawDataReceivedEventArgs(this.DeviceID, this.PinAuditDataList.Last()));
                    }
                    break;

                case "132":
                    // Respiration_ReceiveOnlineRaw

                    break;

                case "130":
                    // Respiration_ReceiveOnline

                    for (int i = 1; i < receivedData.Length; i++)
                    {
                        // Each "timestamp.value" field is one sample, handled in arrival order;
                        // fields without exactly one dot are skipped, and negative values are made
                        // positive.
                        string[] _pv = receivedData[i].Split('.');
                        if (_pv.Length == 2)
                        {
                            this.ProcessRespiratorySignal(Convert.ToInt64(_pv[0]), Math.Abs(Convert.ToInt32(_pv[1])));
                        }
                    }

                    break;

                case "140":
                    // Response_ReceiveOnline

                    long _cuTimestamp = 0;
                    int _cuRawSignal = 0;

                    responseLastTime = -1;

                    // Computed once per frame from the valves' states as held in channels and
                    // stored with every sample of the frame.
                    bool stimulusValveOpen = this.channels.Where<clsValve>(
                        x => x.ValveType == enValveType.Stimulant
                        && x.ValveState == enValveState.open).Count() > 0;

                    for (int i = 1; i < receivedData.Length; i++)
                    {
                        string[] _pv = receivedData[i].Split('.');

                        if (_pv.Length == 2)
                        {
                            _cuTimestamp = Convert.ToInt64(_pv[0]);
                            _cuRawSignal = Convert.ToInt32(_pv[1]);
                            // Each response sample also clears isRespiratoryTriggered.
                            this.isRespiratoryTriggered = false;

                            double tmpDerivation = 0;
                            double tmpDerivation2 = 0;

                            if (this.myRecentResponseHistory.Count > 1)
                            {
                                // The previous sample's slope is the second point of the sign
                                // test; only signs are compared, so the scale of the slopes does
                                // not change which sample triggers. With fewer than two earlier
                                // samples the slope stays 0.
                                tmpDerivation2 = this.myRecentResponseHistory[this.myRecentResponseHistory.Count - 1].Deriv;

                                // Slope of the response signal in raw units per millisecond
                                // against the previous sample. The sample timestamps are treated
                                // as ticks for the TimeSpan. A zero or negative time step gives a
                                // zero slope instead of a division by zero.
                                double tmpTime = (new TimeSpan(_cuTimestamp - this.myRecentResponseHistory[this.myRecentResponseHistory.Count - 1].DeviceTimeStamp)).TotalMilliseconds;
                                tmpDerivation = tmpTime > 0 ? (_cuRawSignal - this.myRecentResponseHistory[this.myRecentResponseHistory.Count - 1].RawValue) / tmpTime : 0;

                                // Onset: the slope turns non-negative after a non-positive one
                                // while the previous sample is below 512 and no onset is latched,
                                // e.g. after a run of 420 and 400, a sample of 410 triggers. The
                                // latch is released when both slopes are negative and the previous
                                // sample is above 512.
                                if (Math.Sign(tmpDerivation) >= 0 && Math.Sign(tmpDerivation2) <= 0
                                    && !this.responseFallingEdge && this.myRecentResponseHistory.Last().RawValue < 512)
                                {
                                    this.responseFallingEdge = true;
                                    this.isResponseTriggered = true;
                                    this.myResponseTriggerOnsets.Add(new KeyValuePair<long, int>(_cuTimestamp, _cuRawSignal));

                                    DateTime _now = DateTime.Now; // a little faster than _ts=DateTime.Now.Ticks;
                                    // The trigger record gets the arrival time converted through
                                    // deviceTimeSync, while the events carry both system ticks and
                                    // the device timestamp from the frame.
                                    this.receivedTriggers.Add(new clsReceiveTrigger(this.ConvertToDeviceTime(_now), enTriggerSource.responseSensor));

                                    this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, _now.Ticks, _cuTimestamp, enTriggerType.responseAnalog));
                                    this.onAnnounceResponseTrigger?.Invoke(null, new clsResponseTriggerEventArgs(this.DeviceID, _now.Ticks, _cuTimestamp));
                                }
                                else if (Math.Sign(tmpDerivation) < 0 && Math.Sign(tmpDerivation2) < 0
                                    && this.responseFallingEdge && this.myRecentResponseHistory.Last().RawValue > 512)
                                {
                                    this.responseFallingEdge = false;
                                }
                            }
                            else
                            {
                                tmpDerivation = 0;
                            }

                            enAnalogMeta _curveMeta = enAnalogMeta.none;

                            // Curve marks: a turn from falling to rising below 512 is a local
                            // minimum, the reverse above 512 a local maximum, each only if the
                            // last mark of its kind in the recent history is more than 500
                            // timestamp units older.
                            if (Math.Sign(tmpDerivation) > 0 && Math.Sign(tmpDerivation2) < 0 && _cuRawSignal < 512)
                            {
                                if (!this.myRecentResponseHistory.Exists(x => x.CurveMeta == enAnalogMeta.localMin)
                                    || _cuTimestamp - this.myRecentResponseHistory.FindLast(x => x.CurveMeta == enAnalogMeta.localMin).DeviceTimeStamp > 500)
                                {
                                    _curveMeta = enAnalogMeta.localMin;
                                }
                            }
                            else if (Math.Sign(tmpDerivation) < 0 && Math.Sign(tmpDerivation2) > 0 && _cuRawSignal > 512)
                            {
                                if (!this.myRecentResponseHistory.Exists(x => x.CurveMeta == enAnalogMeta.localMax)
                                    || _cuTimestamp - this.myRecentResponseHistory.FindLast(x => x.CurveMeta == enAnalogMeta.localMax).DeviceTimeStamp > 500)
                                {
                                    _curveMeta = enAnalogMeta.localMax;
                                }
                            }
                            else
                            {
                                _curveMeta = enAnalogMeta.none;
                            }

                            // The full history keeps every sample; the recent copy gets the same
                            // values and is trimmed below.
                            this.myResponseHistory.Add(new clsAnalogSignalTupel(_cuTimestamp, _cuRawSignal, _cuRawSignal, stimulusValveOpen, tmpDerivation, _curveMeta, -1));
                            this.myRecentResponseHistory.Add(new clsAnalogSignalTupel(_cuTimestamp, _cuRawSignal, _cuRawSignal, stimulusValveOpen, tmpDerivation, _curveMeta, -1));

                            responseLastTime = this.myResponseHistory.Last().DeviceTimeStamp;
                        }
                    }

                    if (responseLastTime > -1)
                    {
                        // Trimmed once per frame relative to its last sample, e.g. a length of
                        // 5000 and a last timestamp of 20000 keep samples after 15000; the onset
                        // window is rebuilt from the full onset list.
                        this.myRecentResponseHistory = this.myRecentResponseHistory.FindAll(s => s.DeviceTimeStamp > responseLastTime - this.respiratoryHistoryLength);
                        this.myRecentResponseTriggerOnsets = this.myResponseTriggerOnsets.FindAll(s => s.Key > responseLastTime - this.respiratoryHistoryLength);
                    }

                    // Response samples are reported through the response feedback event.
                    this.onResponseFeedback?.Invoke(null, new clsResponseFeedbackEventArgs(this.DeviceID));

                    // Stamped in system ticks after every 140 frame, including one that carried no
                    // valid pair.
                    this.lastResponseFeedback = DateTime.Now.Ticks;

                    break;
            }
        }

        private int mapRespiration(int value)
        {
            // Integer arithmetic truncating toward zero: 700 maps to 188 * 1023 / 511 = 376 and
            // 300 to -424, so readings below 512 become negative.
            return (value - 512) * 1023/511;
        }

        private int mapSwallow(int value)
        {
            // Same formula as mapRespiration, e.g. 1023 maps to 1023 and 512 to 0.
            return (value - 512) * 1023 / 511;
        }

        private void ProcessRespiratorySignal(long timeStamp, int rawSignal)
        {
            long respirationLastTime = -1;
            // Called once per sample of a 130 frame, received or injected by playback; the valve
            // state is taken per sample.
            bool stimulusValveOpen = this.channels.Where<clsValve>(
                x => x.ValveType == enValveType.Stimulant
                && x.ValveState == enValveState.open).Count() > 0;
            int tmpMin = 0, tmpMax = 1024, tmpValue = 0;

            // Only ALBEZORespiratorySensor2 readings are re-centred; the mapped value is what is
            // stored as raw and compared below.
            if(DeviceType==enDeviceType.ALBEZORespiratorySensor2)
            {
                rawSignal = mapRespiration(rawSignal);
            }

            int _scaledSignal = rawSignal;

            tmpValue = 0;

            // With scaling on and more than one recent sample, the minimum and maximum of the last
            // 50 recent raw values set the range, e.g. 200 and 600 map a reading of 500 to 300 *
            // 1024 / 400 = 768. Otherwise the range stays 0 to 1024.
            if (this.ScaleRespiration && this.myRecentRespiratoryHistory.Count > 1)
            {
                tmpMin = this.findMin(this.myRecentRespiratoryHistory, 50);
                tmpMax = this.FindMax(this.myRecentRespiratoryHistory, 50);

                _scaledSignal = this.mapValue(rawSignal, tmpMin, tmpMax);
            }

            // Midpoint of the range: 512 for the default 0 to 1024, or 400 for 200 to 600.
            int tmpThreshold = Convert.ToInt32(Math.Floor((tmpMax - tmpMin) / 2.0) + tmpMin);

            // True only from the sample at which an onset is detected until the next sample.
            this.isRespiratoryTriggered = false;
            double _tmpDeriv = 0;
            double _tmpBeforeDeriv = 0;
            if (this.myRecentRespiratoryHistory.Count > 1)
            {
                if (this.ScaleRespiration && this.myRecentRespiratoryHistory.Count > 1)
                {
                    // The previous sample's stored value, scaled or raw to match _scaledSignal, is
                    // the reference for the slope and for the threshold tests.
                    tmpValue = this.myRecentRespiratoryHistory[this.myRecentRespiratoryHistory.Count - 1].ScaledValue;
                }
                else
                {
                    tmpValue = this.myRecentRespiratoryHistory[this.myRecentRespiratoryHistory.Count - 1].RawValue;
                }

                _tmpBeforeDeriv = this.myRecentRespiratoryHistory[this.myRecentRespiratoryHistory.Count - 1].Deriv;

                double tmpTime = (new TimeSpan(timeStamp - this.myRecentRespiratoryHistory[this.myRecentRespiratoryHistory.Count - 1].DeviceTimeStamp)).TotalMilliseconds;
                // Slope per millisecond with timestamps taken as ticks, as in the response
                // handler; a gap of zero or less gives 0.
                _tmpDeriv = tmpTime > 0 ? (_scaledSignal - tmpValue) / tmpTime : 0;

                // Inhalation onset: the slope turns non-negative after a non-positive one, the
                // previous value lies below the threshold and no inhalation is latched. Unscaled
                // example: 480, 450, 470 trigger at 470 against the threshold 512.
                if (Math.Sign(_tmpDeriv) >= 0 && Math.Sign(_tmpBeforeDeriv) <= 0 && !this.respirationFallingEdge && tmpValue < tmpThreshold)
                {
                    this.respirationFallingEdge = true;
                    this.isRespiratoryTriggered = true;

                    this.myRespiratoryTriggerOnsets.Add(new KeyValuePair<long, int>(timeStamp, _scaledSignal));
                    DateTime _now = DateTime.Now;
                    this.receivedTriggers.Add(new clsReceiveTrigger(this.ConvertToDeviceTime(_now), enTriggerSource.respiratorySensor));

                    this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, _now.Ticks, timeStamp, enTriggerType.respiratoryAnalogInhalationOnset));

                    this.onAnnounceRespiratoryTrigger?.Invoke(
                                        this,
                                        new clsRespiratoryTriggerEventArgs(this.DeviceID, _now.Ticks, timeStamp, enTriggerType.respiratoryAnalogInhalationOnset));
                }
                else if (Math.Sign(_tmpDeriv) <= 0 && Math.Sign(_tmpBeforeDeriv) >= 0 && this.respirationFallingEdge && tmpValue > tmpThreshold)
                {
                    // Exhalation onset mirrors it: the slope turns non-positive after a
                    // non-negative one, an inhalation is latched and the previous value lies above
                    // the threshold; the onset is stored with its value negated.
                    this.respirationFallingEdge = false;
                    this.isRespiratoryTriggered = true;

                    this.myRespiratoryTriggerOnsets.Add(new KeyValuePair<long, int>(timeStamp, -_scaledSignal));

                    DateTime _now = DateTime.Now;
                    this.receivedTriggers.Add(new clsReceiveTrigger(this.ConvertToDeviceTime(_now), enTriggerSource.respiratorySensor));

                    this.onAnnounceTrigger.Invoke(null, new clsTriggerEventArgs(this.DeviceID, _now.Ticks, timeStamp, enTriggerType.respiratoryAnalogExhalationOnset));

                    // This raise is guarded and logged on failure, while the inhalation raise
                    // above uses a null-conditional call.
                    try
                    {
                        this.onAnnounceRespiratoryTrigger.Invoke(null,
                                            new clsRespiratoryTriggerEventArgs(this.DeviceID, _now.Ticks, timeStamp, enTriggerType.respiratoryAnalogExhalationOnset));
                    }
                    catch (Exception _ex)
                    {
                        clsDeviceErrorLogger.logError(_ex, "device_processCommands", "");
                    }
                }
                else if (Math.Sign(_tmpDeriv) < 0 && Math.Sign(_tmpBeforeDeriv) < 0 && this.respirationFallingEdge && this.myRecentRespiratoryHistory.Last().RawValue > tmpThreshold)
                {
                    // Releases the latch without an event while the signal keeps falling above the
                    // threshold; this test reads the previous raw value, not the scaled one.
                    this.respirationFallingEdge = false;
                }
            }
            else
            {
                _tmpDeriv = 0;
            }

            // The marks below follow the response handler's rule, with the threshold in place of
            // 512 and the current value compared.
            enAnalogMeta _curveMeta = enAnalogMeta.none;

            // this is not very precise, as lags occur over time; just about any filter sufficies all the way through... ;...
            // ...as a result of this, times become unstable (e.g. falls back in time)
            if (Math.Sign(_tmpDeriv) > 0 && Math.Sign(_tmpBeforeDeriv) < 0 && _scaledSignal < tmpThreshold)
            {
                if (!this.myRecentRespiratoryHistory.Exists(x => x.CurveMeta == enAnalogMeta.localMin)
                    || timeStamp - this.myRecentRespiratoryHistory.FindLast(x => x.CurveMeta == enAnalogMeta.localMin).DeviceTimeStamp > 500)
                {
                    _curveMeta = enAnalogMeta.localMin;
                }
            }
            else if (Math.Sign(_tmpDeriv) < 0 && Math.Sign(_tmpBeforeDeriv) > 0 && _scaledSignal > tmpThreshold)
            {
                if (!this.myRecentRespiratoryHistory.Exists(x => x.CurveMeta == enAnalogMeta.localMax)
                    || timeStamp - this.myRecentRespiratoryHistory.FindLast(x => x.CurveMeta == enAnalogMeta.localMax).DeviceTimeStamp > 500)
                {
                    _curveMeta = enAnalogMeta.localMax;
                }
            }
            else
            {
                _curveMeta = enAnalogMeta.none;
            }

            // this does not need any normalization here as this is a 1:1 projection to port value
            this.myRespiratoryHistory.Add(new clsAnalogSignalTupel(timeStamp, rawSignal, this.mapValue(rawSignal, tmpMin, tmpMax), stimulusValveOpen, _tmpDeriv, _curveMeta, -1));
            // Both histories store mapValue over the current range as the scaled value, so with
            // scaling off raw values inside 0 to 1024 pass unchanged and values outside are
            // clamped, e.g. a mapped -424 is stored as 0.
            this.myRecentRespiratoryHistory.Add(new clsAnalogSignalTupel(timeStamp, rawSignal, this.mapValue(rawSignal, tmpMin, tmpMax), stimulusValveOpen, _tmpDeriv, _curveMeta, -1));

            respirationLastTime = this.myRespiratoryHistory.Last().DeviceTimeStamp;

            if (respirationLastTime > -1)
            {
                // The recent window is trimmed after every sample, while the response window is
                // trimmed once per frame.
                this.myRecentRespiratoryHistory = this.myRecentRespiratoryHistory.FindAll(s => s.DeviceTimeStamp > respirationLastTime - this.respiratoryHistoryLength);
                this.myRecentRespiratoryTriggerOnsets = this.myRespiratoryTriggerOnsets.FindAll(s => s.Key > respirationLastTime - this.respiratoryHistoryLength);
            }

            // Feedback carries the sample as stored raw, after any re-centring.
            this.onRespiratoryFeedback?.Invoke(null, new clsRespiratoryFeedbackEventArgs(this.DeviceID, timeStamp, rawSignal));

            this.lastRespiratoryFeedback = DateTime.Now.Ticks;
        }

        private int findMin(List<clsAnalogSignalTupel> tmpList, int numberOfElements = -1)
        {
            // Starts at 1024, so a list whose values are all 1024 or more returns 1024. With
            // numberOfElements 50 only the last 50 entries count: 100 entries scan indexes 99 down
            // to 50, and 30 entries are scanned completely.
            int tmpReturn = 1024;

            if (numberOfElements != -1)
            {
                int tmpValue = tmpList.Count - 1 - numberOfElements;
                numberOfElements = tmpValue > -1 ? tmpValue : -1;
            }

            for (int i = tmpList.Count - 1; i > numberOfElements; i--)
            {
                if (tmpList[i].RawValue < tmpReturn)
                {
                    tmpReturn = tmpList[i].RawValue;
                }
            }

            return tmpReturn;
        }

        private double Map(double x, double in_min, double in_max, double out_min, double out_max)
        {
            // Linear rescale rounded to quarters for non-negative results, e.g. 5 from 0..10 onto
            // 0..1 gives 0.5, and 3.3 gives 0.33, then (int)(1.32 + 0.5) = 1, that is 0.25.
            double temp = (x - in_min) * (out_max - out_min) / (in_max - in_min) + out_min;
            temp = (int)(4.0 * temp + .5);
            return temp / 4;
        }

        private int FindMax(List<clsAnalogSignalTupel> tmpList, int numberOfElements = -1)
        {
            // Starts at 0, so negative values such as those from mapRespiration never become the
            // maximum; the window rule is the one in findMin.
            int tmpReturn = 0;

            if (numberOfElements != -1)
            {
                int tmpValue = tmpList.Count - 1 - numberOfElements;
                numberOfElements = tmpValue > -1 ? tmpValue : -1;
            }

            for (int i = tmpList.Count - 1; i > numberOfElements; i--)
            {
                if (tmpList[i].RawValue > tmpReturn)
                {
                    tmpReturn = tmpList[i].RawValue;
                }
            }

            return tmpReturn;
        }

        private int mapValue(int original, int min, int max)
        {
            // A range of 20 or less counts as flat and returns the middle value 512; otherwise the
            // result is floored and clamped to 0..1024, e.g. 100 in 200..600 gives 0.
            if ((max - min) > 20)
            {
                int tmpReturn = (int)Math.Floor(((original - min) * 1024.0) / (max - min));

                if (tmpReturn > 1024)
                {
                    tmpReturn = 1024;
                }

                if (tmpReturn < 0)
                {
                    tmpReturn = 0;
                }

                return tmpReturn;
            }
            return 512;
        }

        /// <summary>
        /// Searches the last 9 commands starting at the end and returns first
        /// with the matching id; if none is found, a new one is created
        /// </summary>
        /// <param name="id">command buffer id</param>
        /// <returns></returns>
        private ChannelAuditTupel findLastCommandBufferItemByID(int id)
        {
            // With more than nine entries only the last nine are searched, e.g. 20 entries scan
            // indexes 19 down to 11; shorter logs are searched completely.
            int _range = this.ChannelAuditLog.Count > 9 ? 9 : this.ChannelAuditLog.Count;

            for (int i = ChannelAuditLog.Count - 1; i > (ChannelAuditLog.Count - 1) - _range; i--)
            {
                if (ChannelAuditLog[i].ID == id)
                {
                    return ChannelAuditLog[i];
                }
            }

            // A reply with an id not found gets a new entry with id -1 holding the current
            // channels, so its data is attached somewhere.
            ChannelAuditTupel _tmp = new ChannelAuditTupel(-1, -1, channels);

            this.ChannelAuditLog.Add(_tmp);

            return _tmp;
        }

        /// <summary>
        /// Clean transmission protocol
        /// </summary>
        public void ClearProtocols()
        {
            // Only the send log and the trigger list are cleared; histories, onsets and pin audit
            // data remain.
            this.ChannelAuditLog.Clear();
            this.receivedTriggers.Clear();
        }

        /// <summary>
        /// Converts a system time to device time based on the last time synchronization
        /// </summary>
        /// <param name="currentTicks"></param>
        /// <returns></returns>
        private long ConvertToDeviceTime(DateTime currentTicks)
        {
            // deviceTimeSync.systemTime is taken as ticks: 1.2 s after it, with deviceTime 5000,
            // the result is 6200.
            return this.deviceTimeSync.deviceTime + Convert.ToInt64((new TimeSpan(currentTicks.Ticks - this.deviceTimeSync.systemTime)).TotalMilliseconds);
        }

        /// <summary>
        /// Initializes ethtimeters and FTDI parameters to open connection to device
        /// </summary>
        public void initializeConnectionVersion2()
        {
            FTDI.FT_STATUS _ret = FTDI.FT_STATUS.FT_OK;

            // Every call creates a new FTDI object and, further down, a new receive worker; the
            // device id serves as the serial number to open.
            this.myFtdiDevice = new FTDI();
            _ret = this.myFtdiDevice.OpenBySerialNumber(this.DeviceID);

            // Each failing step below sets error then Disconnected, logs and returns before the
            // receive worker is created.
            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;

                clsDeviceErrorLogger.logError(
                    new Exception("Failed to open device (error " + _ret.ToString() + ")"), "initializeConnectionVersion2", "");
                return;
            }

            // device initiates communication with settings of 9600/8/N/1
            _ret = this.myFtdiDevice.SetBaudRate(_baudRate);
            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;

                clsDeviceErrorLogger.logError(
                    new Exception("Failed to open device (error " + _ret.ToString() + ")"), "initializeConnectionVersion2", "");

                return;
            }
            _ret = this.myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;

                clsDeviceErrorLogger.logError(
                    new Exception("Failed to set data characteristics (error " + _ret.ToString() + ")"), "initializeConnectionVersion2", "");
                return;
            }

            // RTS/CTS hardware handshake; 0x11 and 0x13 are the standard XON and XOFF characters,
            // which only matter in XON/XOFF mode.
            _ret = this.myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;

                clsDeviceErrorLogger.logError(
                    new Exception("Failed to set flow control (error " + _ret.ToString() + ")"), "initializeConnectionVersion2", "");
                return;
            }

            // read/write timeout, low values might cause problems, hence there might be a better delay timer
            _ret = this.myFtdiDevice.SetTimeouts(1, 1);
            if (_ret != FTDI.FT_STATUS.FT_OK)
            {
                this.deviceStatus = DeviceConnectionState.error;
                this.deviceStatus = DeviceConnectionState.Disconnected;

                clsDeviceErrorLogger.logError(
                    new Exception("Failed to set timeouts (error " + _ret.ToString() + ")"), "initializeConnectionVersion2", "");
                return;
            }

            // settinglatency to minimum possible value
            _ret = this.myFtdiDevice.SetLatency(2);

            // The driver signals this event on incoming characters and line status changes, and
            // ReadData waits on it.
            this.receivedDataEvent = new AutoResetEvent(false);
            _ret = this.myFtdiDevice.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR | FTDI.FT_EVENTS.FT_EVENT_LINE_STATUS, this.receivedDataEvent);
            this.receivedDataHandler = new BackgroundWorker();
            this.receivedDataHandler.DoWork += new DoWorkEventHandler(this.ReadData);
            this.receivedDataHandler.WorkerSupportsCancellation = true;

            // The receive loop is started once per BackgroundWorker. Each call creates a new FTDI
            // instance and a new worker; Close ends the old one.
            if (!this.receivedDataHandler.IsBusy)
            {
                this.receivedDataHandler.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Closes connection to device
        /// </summary>
        public void Close()
        {
            // check to see if the device exists
            if (this.myFtdiDevice != null)
            {
                // Disconnected is set here only if the port was open; driver exceptions are logged
                // instead of thrown.
                try
                {
                    // close the port only if it is open
                    if (this.myFtdiDevice.IsOpen)
                    {
                        // The port is cycled and reset before it is closed. Status is set to
                        // Disconnected only when the port was open.

                        // cycle the device using the port cycle command if supported
                        // this is used to put the device in a known (reset) state
                        this.myFtdiDevice.CyclePort();

                        this.myFtdiDevice.ResetPort();

                        this.myFtdiDevice.Close();

                        // The receive worker is woken to end
                        this.receivedDataHandler.CancelAsync();
                        // Cancellation is requested before the event is set, so the woken loop
                        // finds CancellationPending true and returns.
                        this.receivedDataEvent.Set();

                        this.deviceStatus = DeviceConnectionState.Disconnected;
                    }
                }
                catch (Exception ex)
                {
                    clsDeviceErrorLogger.logError(ex, "device_close", "");
                }
            }
        }

        /// <summary>
        /// Checks state of device hardware valve
        /// </summary>
        /// <param name="id">Channel number to check</param>
        /// <param name="isFlush">Flag, indicating if id identifies a flush valve OR is just above all olfactory valves</param>
        /// <returns></returns>
        public bool IsValveOpened(
            int id,
            bool isFlush)
        {
            // invalid input value
            if (id >= channels.Count - 1 && isFlush == false)
            {
                // Non-flush ids are zero-based indexes into channels, not the ChannelID used by
                // OpenChannel; an index of Count - 1 or more returns false here.
                return false;
            }

            if (isFlush)
            {
                // The flush query reads the last entry, which SetPinOutList fills with a flush
                // valve whenever flush pins were given.
                if (channels[channels.Count - 1].ValveState == enValveState.open)
                {
                    return true;
                }

                return false;
            }

            // Reads the state as held in channels, not a reading from the device.
            if (this.channels[id].ValveState == enValveState.open)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds analogous value to WCFPipedEvents list; this is a stub, attaching WCF events to device
        /// </summary>
        /// <param name="message"></param>
        public void LogWCFPipe(string message)
        {
            // The entry gets the extrapolated device time of the call and value 0, with the
            // message as its annotation.
            clsAnalogSignalTupel tempSnippet = new clsAnalogSignalTupel();
            tempSnippet.DeviceTimeStamp = GetCurrentDeviceTime();
            tempSnippet.RawValue = 0;
            tempSnippet.Annotation = message;

            this.WCFPipedEvents.Add(tempSnippet);
        }

        /// <summary>
        /// Calculates the current device time based on the last imported value
        /// </summary>
        /// <returns>Current synchronized device time or 0 if no sync has been received</returns>
        public long GetCurrentDeviceTime()
        {
            // A missing reference only triggers a sync request; this call still returns at once.
            if (this.ReferenceDeviceTime.Key == 0)
            {
                this.Sync();
            }

            // Reference device time plus milliseconds elapsed since the reference was taken, e.g.
            // device time 5000 and 2.5 s later give 7500.
            return this.ReferenceDeviceTime.Value + (long)TimeSpan.FromTicks(DateTime.Now.Ticks - ReferenceDeviceTime.Key).TotalMilliseconds;
        }

        /// <summary>
        /// Sets all analog valves to close state
        /// </summary>
        public void TrainChannels()
        {
            // Only stimulus pins are listed, e.g. pins 3, 4 and 5 give "@100,3,4,5!". The states
            // set below, stimulus closed and flush open, stay local; SetPinOutList sends them
            // through UpdateValves afterwards.
            StringBuilder tempStringDigital = new StringBuilder("@100");

            foreach (clsValve item in this.channels)
            {
                if (item.ValveType == enValveType.Stimulant)
                {
                    tempStringDigital.Append("," + item.HardwareChannelID.ToString());
                }

                if (item.ValveType == enValveType.Stimulant)
                {
                    item.ValveState = enValveState.closed;
                }
                else
                {
                    item.ValveState = enValveState.open;
                }
            }

            tempStringDigital.Append("!");
            this.SendCommand(tempStringDigital.ToString());
        }

        /// <summary>
        /// Sets digital and analog channels to match anticipated state
        /// </summary>
        /// <returns>True if transaction has been transmitted</returns>
        public bool UpdateValves()
        {
            // On a gustometer the water pump speed is sent again before every valve frame.
            if (this.IsGustometer)
            {
                this.SetWaterPumpSpeed();
            }

            this.UpdateAnalogValves();

            // Returns whether a valve frame went out.
            return this.UpdateDigitalValves();
        }

        /// <summary>
        /// Update anticipated state of analog valves to hardware
        /// </summary>
        private void UpdateAnalogValves()
        {
        }

        /// <summary>
        /// Update anticipated state of digital valves to hardware
        /// </summary>
        /// <returns>True if transmitted</returns>
        private bool UpdateDigitalValves()
        {
            bool _hasPdoChanged = false;

            // With no flush channels the frame is sent even if every valve is closed; otherwise
            // only when at least one valve is open.
            if (this._flushChannels == 0)
            {
                _hasPdoChanged = true;
            }

            StringBuilder tempStringDigital = new StringBuilder("@1");
            tempStringDigital.Append(",");

            // The id advances 0, 1, ..., 9, 0 with each frame, but whenever the log is empty, as
            // at start or after ClearProtocols, the current id is reused.
            if (this.ChannelAuditLog.Count > 0)
            {
                if (this.currentCommandBufferID < 9)
                {
                    this.currentCommandBufferID++;
                }
                else
                {
                    this.currentCommandBufferID = 0;
                }
            }

            // The log entry is added whether or not the frame is sent.
            this.ChannelAuditLog.Add(new ChannelAuditTupel(this.currentCommandBufferID, -1, this.channels));
            tempStringDigital.Append(this.currentCommandBufferID);
            // One field per valve in channels order, e.g. id 4 with three stimulus valves, the
            // second open, and a closed flush gives "@1,4,0,1,0,0!".
            foreach (clsValve item in this.channels)
            {
                if (item.ValveState == enValveState.open)
                {
                    tempStringDigital.Append(",1");
                    _hasPdoChanged = true;

                    if (item.ValveType != enValveType.Stimulant)
                    {
                        continue;
                    }
                }
                else
                {
                    tempStringDigital.Append(",0");
                }
            }

            tempStringDigital.Append("!");
            if (_hasPdoChanged)
            {
                this.SendCommand(tempStringDigital.ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Close all stimulus valves and open flush
        /// </summary>
        public void ResetToFlush()
        {
            // Local states are set first and UpdateValves sends them in one frame; the open flush
            // valve makes sure it is sent.
            this.channels.FindAll(x => x.ValveType == enValveType.Stimulant).ForEach(x => x.ValveState = enValveState.closed);
            this.channels.FindAll(x => x.ValveType == enValveType.Flush).ForEach(x => x.ValveState = enValveState.open);

            this.UpdateValves();
        }

        /// <summary>
        /// Activate stim valve with the corresponding user ID; no action if an invalid ID is given
        /// </summary>
        /// <param name="id"></param>
        public void OpenChannel(int id)
        {
            // Looks up by ChannelID, which starts at 1 and covers flush valves too; an unknown id
            // changes and sends nothing.
            clsValve _myValve = this.channels.FirstOrDefault(x => x.ChannelID == id);

            if (_myValve != null)
            {
                _myValve.ValveState = enValveState.open;
                this.UpdateValves();
            }
        }

        /// <summary>
        /// Close and stim valve with corresponding use ID; no action is performed if an invalid ID is specified
        /// </summary>
        /// <param name="id"></param>
        public void CloseChannel(int id)
        {
            // Other valves stay as they are, so closing the last open valve while flush channels
            // exist sends no frame.
            clsValve _myValve = this.channels.FirstOrDefault(x => x.ChannelID == id);

            if (_myValve != null)
            {
                _myValve.ValveState = enValveState.closed;
                this.UpdateValves();
            }
        }

        /// <summary>
        /// Check valve switches every intervalList miliseconds for the state of pins transmitted in delimited list (e.g. "2,3,8-11")
        /// </summary>
        /// <param name="pinList">List of pins to audit state</param>
        /// <param name="intervalList">Minimal interval the device will communicate hardware pin states</param>
        public void EnablePinAudit(string pinList, string intervalList)
        {
            // The interval must be numeric text, as it is converted first; the command carries the
            // interval, the count of comma-separated items and the list, e.g. "18,19,20,21" and
            // "500" give "@121,1,500,4,18,19,20,21!".
            this.PinAuditInterval = Convert.ToInt32(intervalList);
            this.PinAuditList = pinList;
            this.SendCommand(string.Format("@121,1,{0},{1},{2}!", intervalList, pinList.Split(new char[] { ',' }).Length, pinList));
            this.SniffSensorState = enSniffSensorState.Enabled;
        }

        /// <summary>
        /// Disable pin audit messages
        /// </summary>
        public void DisablePinAudit()
        {
            // Setting -1 also stops the 120 handler from processing audit frames that still
            // arrive.
            this.PinAuditInterval = -1;
            this.PinAuditList = "";
            this.SendCommand("@121,0!");
            this.SniffSensorState = enSniffSensorState.Disabled;
        }

        /// <summary>
        /// Enable analog sense with current parameter set
        /// </summary>
        public void EnableRespiratoryFeedback()
        {
            // Uses the stored pin, buffer, interval and simulation settings.
            this.SetRespiration(true);
        }

        /// <summary>
        /// Enable analog sense with specific parameters
        /// </summary>
        /// <param name="respiratoryInterval"></param>
        /// <param name="respiratoryBufferSize"></param>
        /// <param name="respiratoryPin"></param>
        /// <param name="simulate"></param>
        public void EnableRespiratoryFeedback(
            int respiratoryInterval,
            int respiratoryBufferSize,
            int respiratoryPin,
            bool simulate = false)
        {
            // The settings are stored before sending, so later calls to the parameterless overload
            // reuse them.
            this.RespiratoryInterval = respiratoryInterval;
            this.RespiratoryBuffer = respiratoryBufferSize;
            this.RespiratoryPin = respiratoryPin;
            this.RespiratoryIsSimulated = simulate;
            this.SetRespiration(true);
        }

        /// <summary>
        /// Activates or deactivates respiratory feedback AND SETS PROPERTIES, PROVIDE IF ENABLING
        /// </summary>
        /// <param name="activate"></param>
        private void SetRespiration(bool activate)
        {
            if (activate)
            {
                // An ALBEZORespiratorySensor2 is switched to pin 14 on every enable, overriding
                // the stored pin; with the defaults the command becomes "@131,1,100,1,14,0!".
                if(DeviceType==enDeviceType.ALBEZORespiratorySensor2)
                {
                    RespiratoryPin = 14;
                }
                string tempString = string.Format("@131,1,{0},{1},{2},{3}!",
                    this.RespiratoryInterval,
                    this.RespiratoryBuffer,
                    this.RespiratoryPin,
                    this.RespiratoryIsSimulated ? "1" : "0");
                this.SendCommand(tempString);
                this.respiratoryFeedback = true;
                if (!this.RespiratoryIsSimulated)
                {
                    this.RespiratoryState = enDeviceRespiratoryState.Enabled;
                }
                else
                {
                    this.RespiratoryState = enDeviceRespiratoryState.Simulated;
                }
            }
            else
            {
                // Disabling also clears the simulation flag, so the next parameterless enable
                // starts unsimulated.
                this.SendCommand("@131,0!");
                this.respiratoryFeedback = false;
                this.RespiratoryIsSimulated = false;
                this.RespiratoryState = enDeviceRespiratoryState.Disabled;
            }
        }

        public void DisableRespiratoryFeedback()
        {
            this.SetRespiration(false);
        }

        public void EnableResponseFeedback(int responseInterval, int responseBufferSize, int responsePin, bool simulate = false)
        {
            // The settings are not stored, e.g. interval 50, buffer 1 and pin 15 send
            // "@141,1,50,1,15,0!"; responseFeedback only records the request.
            this.SendCommand(string.Format("@141,1,{0},{1},{2},{3}!",
                                            responseInterval,
                                            responseBufferSize,
                                            responsePin,
                                            simulate ? "1" : "0"));
            this.responseFeedback = true;
        }

        public void DisableResponseFeedback()
        {
            this.SendCommand("@141,0!");
            this.responseFeedback = false;
        }

        /// <summary>
        /// Read EEP-ROM content
        /// </summary>
        /// <param name="address"></param>
        public void ReadEEP(int address)
        {
            this.SendCommand(string.Format("@501,{0}!", address));
        }

        public void setPWMPinState(int pinID, bool IsOutput)
        {
            // Output is sent as 1 and input as 2, e.g. pin 9 as output gives "@51,9,1!".
            this.SendCommand(string.Format("@51,{0},{1}!", pinID, IsOutput ? "1" : "2"));
        }

        public void setPWMPin(int pinID, int value)
        {
            // The first value for a pin also configures it as output and remembers it in PWMPins;
            // later values send only the @52 command.
            if (!PWMPins.Contains(pinID))
            {
                this.setPWMPinState(pinID, true);
                PWMPins.Add(pinID);
            }
            this.SendCommand(string.Format("@52,{0},{1}!", pinID, value));
        }

        public void WriteEEP(int address, int value)
        {
            this.SendCommand(string.Format("@502,{0},{1}!", address, value));
        }

        /// <summary>
        /// Release communications with device...
        /// </summary>
        public void SuspendDevice()
        {
            // Unlike Close, only the port is closed: the receive worker, the timers and
            // deviceStatus are left as they are.
            this.myFtdiDevice.Close();
        }

        private void SendCommand(string command)
        {
            // Sends nothing while there is no open port, so commands issued before Open or after
            // Close are dropped; a failed write marks the device Disconnected.
            if (this.myFtdiDevice != null && this.myFtdiDevice.IsOpen)
            {
                uint BytesWritten = 0;
                if (this.myFtdiDevice.Write(command, command.Length, ref BytesWritten) != FTDI.FT_STATUS.FT_OK)
                {
                    this.deviceStatus = DeviceConnectionState.error;
                    this.deviceStatus = DeviceConnectionState.Disconnected;
                }
            }
        }

        /// <summary>
        /// Request ping with module details
        /// </summary>
        public void SendPing()
        {
            // The countdown starts after the request is written; a 123 frame within five seconds
            // stops it.
            this.SendCommand("@321!");
            this.EnablePingKiller(5000);
        }

        public void activateParadigmTrigger()
        {
            // The input is disarmed first and armed again 200 ms later, blocking the caller for
            // that time; the state stays Enabling until a 111 frame with status 1 reports Enabled.
            this.isTriggered = false;
            this.deactivateParadigmTrigger();
            Thread.Sleep(200);
            this.SendCommand("@110!");
            this.TTLTriggerState = enDeviceTTLTriggerState.Enabling;
        }

        public void deactivateParadigmTrigger()
        {
            // The state stays Disabling until a 111 frame with status 3 arrives.
            this.isTriggered = false;
            this.SendCommand("@109!");
            this.TTLTriggerState = enDeviceTTLTriggerState.Disabling;
        }

        public void sendManualParadigmTrigger()
        {
            // Only sends the request; a manual trigger is recorded when a 111 frame with status 4
            // arrives.
            this.SendCommand("@112!");
        }

        public void setHardwareVersion(int stim, int flush)
        {
            // e.g. 6 stimulus and 1 flush channel send "@331,6,1!".
            this.SendCommand(string.Format("@331,{0},{1}!", stim, flush));
        }

        public void setDeviceType(string customDeviceType)
        {
            // The command has three fields, the code of each of the first three characters and 0
            // where one is missing, e.g. "G2" gives "@335,71,50,0!"; further characters are
            // dropped. The 338 handler decodes the same layout.
            StringBuilder command = new StringBuilder("@335");
            char[] arrOfName = customDeviceType.ToCharArray();
            for (int i = 0; i < 3; i++)
            {
                if (i < arrOfName.Length)
                {
                    command.Append(",");
                    command.Append((int)arrOfName[i]);
                }
                else
                {
                    command.Append(",0");
                }
            }
            command.Append("!");
            this.SendCommand(command.ToString());
        }

        public void getFreeMemory()
        {
            this.SendCommand("@888!");
        }

        public void SetWaterPumpSpeed()
        {
            // e.g. speed 100 sends "@401,3,100!".
            this.SendCommand(string.Format("@401,{0},{1}!", 3, this.WaterPumpSpeed));
        }

        public void SetAirPumpSpeed()
        {
            // AirPump follows the requested speed before sending, e.g. speed 40 sets it true and
            // sends "@402,5,40!".
            if (this.AirPumpSpeed > 0)
            {
                this.AirPump = true;
            }
            else
            {
                this.AirPump = false;
            }
            this.SendCommand(string.Format("@402,{0},{1}!", 5, this.AirPumpSpeed));
        }

        public void SetAirPumpOnOff(bool stopPump = false)
        {
            // Stopping first sends speed 0, then the on/off command; without stopPump the current
            // AirPump flag is sent as it is, e.g. "@403,15,1!".
            if (stopPump)
            {
                this.AirPump = false;
                this.AirPumpSpeed = 0;
                this.SetAirPumpSpeed();
            }
            this.SendCommand(string.Format("@403,{0},{1}!", 15, this.AirPump ? 1 : 0));
        }

        public bool ToggleAuroraAquisition()
        {
            // Any interval above -1, including 0, counts as running and is switched off.
            if (this.PinAuditInterval > -1)
            {
                this.SendCommand("@126,0!");
                this.PinAuditInterval = -1;
                this.SniffSensorState = enSniffSensorState.Disabled;
                return false;
            }
            else
            {
                // Enabling lists 0 followed by the stimulus ChannelIDs, e.g. "0,1,2,3" for three
                // valves, but only stores that list, as the device gets just @126,1!; the interval
                // of 10 lets 120 frames be processed.
                string liste = string.Join<int>(",",
                    this.channels.Where(p => p.ValveType == enValveType.Stimulant).Select(p => p.ChannelID));
                this.PinAuditList = "0," + liste;
                this.SniffSensorState = enSniffSensorState.Enabled;
                this.SendCommand("@126,1!");
                this.PinAuditInterval = 10;
                return true;
            }
        }

        #endregion Methods
    }
}
