/*
 * Finds adapters through the FTD2XX driver and identifies which device answers on each. runPreScan
 * lists the attached adapters and reports, through onScannerPrescan, the serial numbers still
 * worth probing. initializeConnection then tries every rate in AvailableBaudrates on each adapter;
 * initializeDevice opens and configures the port, starts ReadData on a BackgroundWorker and sends
 * two queries. ReadData passes received text to prepareBuffer, which cuts out @...! frames for
 * processCommands; a reply that identifies the device ends in deviceIdentified, which adds a
 * DeviceAddress to ConnectedDevices and raises onScannerProgress. TimeoutTuples persists across
 * passes and counts probes per serial number, so adapters that never answer are eventually left
 * out of the prescan list.
 */
using GarneNor.Classes.EventHelpers;
using GarneNor.DeviceDefinitions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GarneNor
{
    public class DeviceScanner
    {

        #region Events, Delegates
        /// <summary>
        /// All three events are raised with a null sender and without a null check on the event, so
        /// a handler must be attached before the method that raises it runs.
        /// </summary>
        public delegate void onScannerProgressEventHandler(object sender, clsProgressEventArgs e);
        public event onScannerProgressEventHandler onScannerProgress;
        public delegate void onScannerCompleteEventHandler(object sender, clsCompleteEventArgs e);
        public event onScannerCompleteEventHandler onScannerComplete;
        public delegate void onScannerPrescanEventHandler(object sender, clsPrescanEventArgs e);
        public event onScannerPrescanEventHandler onScannerPrescan;
        #endregion

        #region Properties
        public bool IsScanning { get; set; }
        /// <summary>
        /// Checked in initializeConnection before probing and again in deviceIdentified before
        /// adding, so with this set an adapter is probed only if an earlier scan identified it
        /// (KnownALBEZO).
        /// </summary>
        public bool IgnoreUnknownDevices { get; set; } //Ignores all devices that have not been identified as known devices
        public bool PauseScanning { get; set; }
        public bool HardPortResets { get; set; }
        /// <summary>
        /// Set while runPreScan lists the adapters, so a second call made during that time returns
        /// without doing anything.
        /// </summary>
        public bool PreScanRunning { get; set; }
        #endregion

        #region Attributes
        /// <summary>
        /// Filled by deviceIdentified on the reader thread and searched by initializeConnection;
        /// both lock on the list object itself, and other code that touches it during a scan should
        /// lock the same object.
        /// </summary>
        public List<DeviceAddress> ConnectedDevices = new List<DeviceAddress>();
        /// <summary>
        /// Collects every port name seen while probing, without duplicates; nothing here clears it,
        /// so it grows across scans.
        /// </summary>
        public List<string> COMPorts = new List<string>();
        /// <summary>
        /// Set by IdentifyDevice to a coarse family word, or to empty.
        /// </summary>
        public string RecentDeviceType = "";
        private DeviceConnectionState deviceStatus;
        /// <summary>
        /// Must be assigned before initializeConnection runs. Each entry is one rate tried on every
        /// adapter, and the array's length scales the progress fraction.
        /// </summary>
        public uint[] AvailableBaudrates;
        /// <summary>
        /// Set at the end of initializeConnection: true exactly when ConnectedDevices is empty.
        /// </summary>
        public bool CommError = false;
        /// <summary>
        /// Fraction of adapter-and-rate pairs visited so far, in the range (0, 1], attached to each
        /// onScannerProgress event.
        /// </summary>
        private double progress = 0;

        /// <summary>
        /// Text received from the adapter being probed; ReadData appends to it and prepareBuffer
        /// removes complete frames from it.
        /// </summary>
        private string receivedBuffer = "";
        /// <summary>
        /// Shared adapter handle: initializeConnection creates it, initializeDevice opens and
        /// closes it for each probe, and SendCommand, ReadData and CyclePort use it.
        /// </summary>
        private FTD2XX_NET.FTDI myFtdiDevice; 
        /// <summary>
        /// State of the probe in progress: initializeDevice fills in the rate, identifier and port,
        /// processCommands fills in name and version, and deviceIdentified copies them into the new
        /// DeviceAddress and the progress event.
        /// </summary>
        private uint _uiBaudRate;
        private string _deviceName = "";
        private string _deviceID = "";
        private string _deviceVersion = "";
        private string _baudRate = "";
        private string _comPortName = "";
        /// <summary>
        /// Holds one entry per serial number. Counter grows with each probe of that adapter. Once
        /// it reaches 10, the prescan leaves the adapter out unless it was identified before
        /// (KnownALBEZO).
        /// </summary>
        public List<ScannerTimeoutTuple> TimeoutTuples = new List<ScannerTimeoutTuple>();

        /// <summary>
        /// Signalled by the driver when characters arrive, and set once more by initializeDevice at
        /// the end of a probe to wake the reader so it can see its cancellation.
        /// </summary>
        System.Threading.AutoResetEvent receivedDataEvent;
        private BackgroundWorker dataReceivedHandler;
        #endregion

        #region Constructors
        public DeviceScanner()
        {
            this.ConnectedDevices = new List<DeviceAddress>();
        }
        #endregion

        #region Basic sensor communication functions
        
        /// <summary>
        /// Returns true exactly when the driver's Write reports FT_OK; the adapter must already be
        /// open on the shared handle.
        /// </summary>
        private Boolean SendCommand(string command)
        {
            uint written = 0;
            FTD2XX_NET.FTDI.FT_STATUS ftstatus = myFtdiDevice.Write(command, command.Length, ref written);

            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;
            return true;
        }
        #endregion

        #region Prescan, Baudrate detection and device identification
        /// <summary>
        /// Lists the attached adapters without opening any, and creates a tuple for each serial
        /// number not seen before. It reports those whose Counter is below 10 or that are
        /// KnownALBEZO. If counting the devices fails, the event still fires, with an empty list.
        /// It uses its own driver instance, not the shared handle.
        /// </summary>
        public void runPreScan()
        {
            if (PreScanRunning == false)
            {
                PreScanRunning = true;
                uint ftdiDeviceCount = 0;
                //Create new instance of the FTDI device class
                FTD2XX_NET.FTDI myFtdiDevice = new FTD2XX_NET.FTDI();
                //Determine the number of FTDI devices connected to the machine
                FTD2XX_NET.FTDI.FT_STATUS ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                List<string> garneNorIDs = new List<string>();

                // Check status
                if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                    // Populate our device list
                    myFtdiDevice.GetDeviceList(ftdiDeviceList);

                    foreach (FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE tmpNode in ftdiDeviceList)
                    {
                        // Tuples keep a serial number's count between scans; a new adapter starts
                        // with Counter 0 and not known.
                        var existingTuple = TimeoutTuples.Find(x => x.DeviceID == tmpNode.SerialNumber);
                        if(existingTuple==null)
                        {
                            existingTuple = new ScannerTimeoutTuple() { DeviceID = tmpNode.SerialNumber, KnownALBEZO = false, Counter = 0 };
                            TimeoutTuples.Add(existingTuple);
                        }

                        // Example: an adapter probed ten times without an answer has Counter 10
                        // and is left out. Once identified, deviceIdentified sets KnownALBEZO, so
                        // that adapter is listed from then on whatever its Counter.
                        if (existingTuple.Counter < 10 || existingTuple.KnownALBEZO == true)
                            garneNorIDs.Add(tmpNode.SerialNumber);
                    }
                }
                
                // The flag is cleared before the event is raised, so a handler can start another
                // prescan.
                PreScanRunning = false; //Event Trigger
                this.onScannerPrescan(null, new clsPrescanEventArgs(garneNorIDs)); //Event Trigger
            }
        }

        /// <summary>
        /// Probes one adapter at one rate. It opens the adapter by serial number and sets 8 data
        /// bits, 1 stop bit, no parity, RTS/CTS flow control and timeouts of 200 ms for reads and
        /// 50 ms for writes. It then starts the reader, sends two queries, waits 750 ms for replies
        /// and closes the adapter. It returns false only when opening or setup fails; a probe that
        /// gets no answer still returns true and raises the adapter's Counter here. Identification,
        /// if any, happens on the reader thread during the wait.
        /// </summary>
        private bool initializeDevice(int i, FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE ftdiDeviceList, uint tmpBaudrate)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftstatus;

            // Select device via serial number
            ftstatus = myFtdiDevice.OpenBySerialNumber(ftdiDeviceList.SerialNumber);

            // On a failed open the port is reset and false is returned; the caller then raises the
            // adapter's Counter.
            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                myFtdiDevice.ResetPort();
                return false;
            }

            // Recorded before any reply can arrive, so that deviceIdentified, running on the
            // reader thread, files the reply under this adapter.
            _deviceID = ftdiDeviceList.SerialNumber;

            // Set desired baud rate
            ftstatus = myFtdiDevice.SetBaudRate(tmpBaudrate);
            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                // A rejected rate cycles the port and then closes it.
                myFtdiDevice.CyclePort();
                myFtdiDevice.Close();
                return false;
            }
            // The rate is kept both as text, for the DeviceAddress, and as a number, for the
            // progress event.
            _baudRate = Convert.ToString(tmpBaudrate);

            _uiBaudRate = tmpBaudrate;

            // Set data characteristics - Data bits, Stop bits, Parity
            ftstatus = myFtdiDevice.SetDataCharacteristics(FTD2XX_NET.FTDI.FT_DATA_BITS.FT_BITS_8, FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                myFtdiDevice.Close();
                return false;
            }

            // Set flow control - set RTS/CTS flow control
            ftstatus = myFtdiDevice.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                myFtdiDevice.Close();
                return false;
            }

            // Set read timeout to 200 ms, write timeout to 50 ms
            ftstatus = myFtdiDevice.SetTimeouts(200, 50);
            if (ftstatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                myFtdiDevice.Close();
                return false;
            }

            //Detect COM Port
            string tmpComPortName;
            ftstatus = myFtdiDevice.GetCOMPort(out tmpComPortName);
            // Each port name is added once. The progress event reports this probe's port.
            if (!COMPorts.Contains(tmpComPortName))
                COMPorts.Add(tmpComPortName);
            _comPortName = tmpComPortName;

            #region Send and receive test commands

            // Bytes and the name left over from the previous probe are dropped so they cannot be
            // taken as a reply from this adapter.
            receivedBuffer = "";
            _deviceName = "";
            // A new event and a new worker are created for every probe; the previous probe's
            // worker was cancelled and woken when that probe ended.
            receivedDataEvent = new System.Threading.AutoResetEvent(false);
            myFtdiDevice.SetEventNotification(FTD2XX_NET.FTDI.FT_EVENTS.FT_EVENT_RXCHAR, receivedDataEvent);
            dataReceivedHandler = new BackgroundWorker();
            dataReceivedHandler.DoWork += new DoWorkEventHandler(this.ReadData);
            dataReceivedHandler.WorkerSupportsCancellation = true;
            if (!dataReceivedHandler.IsBusy)
                dataReceivedHandler.RunWorkerAsync();

            // The two queries are sent 10 ms apart. Their replies are handled by processCommands,
            // which may send further queries itself.
            this.SendCommand("@131,0!");
            System.Threading.Thread.Sleep(10);
            this.SendCommand("@301!");


            System.Diagnostics.Stopwatch testTimer = new System.Diagnostics.Stopwatch();
            testTimer.Reset();
            testTimer.Start();
            // Spins for 750 ms, yielding the thread, while the reader collects and parses replies;
            // a device that answers later than that is not identified at this rate.
            while (testTimer.ElapsedMilliseconds < 750)
                System.Threading.Thread.Yield();

            myFtdiDevice.Close();
            // The reader is woken to end with its probe.
            dataReceivedHandler.CancelAsync();
            receivedDataEvent.Set();

            // Every probe that opens counts, including one that identified the device. In that
            // case deviceIdentified has just set Counter to 1 during the wait, and it becomes 2
            // here.
            var existingTuple = TimeoutTuples.Find(x => x.DeviceID == ftdiDeviceList.SerialNumber);
            if (existingTuple != null)
                existingTuple.Counter++;

            return true;

            #endregion
        }
        
        #endregion
        
        #region Device Scanner loop

        /// <summary>
        /// Probes every attached adapter at every rate in AvailableBaudrates, on the calling
        /// thread, blocking at least 750 ms for each probe that opens. Afterwards it sets CommError
        /// and raises onScannerComplete. Example: 2 adapters and 3 rates give 6 steps, with
        /// progress 1/6, 2/6 up to 6/6.
        /// </summary>
        public void initializeConnection()
        {
            uint ftdiDeviceCount = 0;
            
            //Create new instance of the FTDI device class
            myFtdiDevice = new FTD2XX_NET.FTDI();

            //Determine the number of FTDI devices connected to the machine
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);

            int cnt = 0;

            // Check status
            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    // The outer loop runs exactly one pass.
                    for (int scanLoop = 0; scanLoop < 1; scanLoop++)
                    {
                        for (int i = 0; i < ftdiDeviceCount; i++)
                        {
                            // Same tuple bookkeeping as runPreScan, so a scan run without a
                            // prescan still tracks counts.
                            var existingTuple = TimeoutTuples.Find(x => x.DeviceID == ftdiDeviceList[i].SerialNumber);
                            if (existingTuple == null)
                            {
                                existingTuple = new ScannerTimeoutTuple() { DeviceID = ftdiDeviceList[i].SerialNumber, KnownALBEZO = false, Counter=0 };
                                TimeoutTuples.Add(existingTuple);
                            }
                            
                            for (int j = 0; j < AvailableBaudrates.Length; j++) //Try all available baudrates
                            {
                                cnt++;
                                // Progress advances for every pair, including pairs that are
                                // skipped, so it reaches exactly 1.0 on the last pair; with no
                                // adapters the loops do not run at all.
                                progress = cnt / ((double)ftdiDeviceCount * AvailableBaudrates.Length);

                                // With IgnoreUnknownDevices set, only adapters already marked
                                // KnownALBEZO are probed.
                                if (this.IgnoreUnknownDevices == false || existingTuple.KnownALBEZO == true)
                                {
                                    // An adapter already in ConnectedDevices is not probed again,
                                    // so once it answers at one rate the remaining rates are
                                    // skipped. A failed open or setup also counts towards the
                                    // prescan limit.
                                    // The list is locked because the reader adds to it.
                                    DeviceAddress knownDevice;
                                    lock (this.ConnectedDevices)
                                        knownDevice = this.ConnectedDevices.Find(x => x.deviceID == ftdiDeviceList[i].SerialNumber);
                                    if (knownDevice == null)
                                        if (!this.initializeDevice(i, ftdiDeviceList[i], AvailableBaudrates[j]))
                                            if (existingTuple != null)
                                                existingTuple.Counter++;
                                }
                            }
                        }
                    }
                }
            }

            // ConnectedDevices is not cleared here, so devices added by an earlier scan also keep
            // CommError false.
            if (ConnectedDevices.Count == 0)
                this.CommError = true;
            else
                this.CommError = false;

            this.onScannerComplete(null, new clsCompleteEventArgs()); //Event Trigger
        }
        
        /// <summary>
        /// Cycles the shared handle; if the driver rejects that, it resets the port instead, then
        /// closes it in either case. It does nothing before initializeConnection has created the
        /// handle.
        /// </summary>
        public void CyclePort()
        {
            if (myFtdiDevice == null)
                return;
            if (myFtdiDevice.CyclePort() != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                myFtdiDevice.ResetPort();
            myFtdiDevice.Close();
        }
        #endregion

        #region serial communication IO

        /// <summary>
        /// Runs on a BackgroundWorker and waits for the driver's receive event. Each time it wakes,
        /// it reads every available byte, appends it to receivedBuffer and parses the complete
        /// frames. It ends when its probe cancels it.
        /// </summary>
        private void ReadData(object pSender, DoWorkEventArgs pEventArgs)
        {
            uint dwRxBytes = 0;

            deviceStatus = DeviceConnectionState.Discovered;

            while (!((BackgroundWorker)pSender).CancellationPending)
            {
                // Wakes either when the driver signals received characters or when
                // initializeDevice sets the event at the end of the probe; the cancellation check
                // that follows tells the two apart.
                receivedDataEvent.WaitOne();
                if (((BackgroundWorker)pSender).CancellationPending)
                    return;

                if (myFtdiDevice.GetRxBytesAvailable(ref dwRxBytes) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    deviceStatus = DeviceConnectionState.Disconnected;

                if (dwRxBytes > 0)
                {
                    uint dwBytesRead = 0;
                    string returnString;
                    myFtdiDevice.Read(out returnString, dwRxBytes, ref dwBytesRead);
                    // Reads exactly the number of bytes reported available, so a frame split
                    // across two wake-ups is joined in the buffer before parsing.
                    receivedBuffer += returnString;

                    prepareBuffer();  
                }
            }
        }

        //Parses received Buffer
        private void prepareBuffer(int deadLock = 0)
        {
            // deadLock caps the recursion: at most six frames are parsed per call from ReadData,
            // and anything left waits for the next received bytes.
            if (deadLock > 5)
                return;

            // Leading whitespace, such as line breaks between frames, is dropped first.
            receivedBuffer = receivedBuffer.TrimStart();

            int stringStartIndex = receivedBuffer.IndexOf("@");
            int stringEndIndex = receivedBuffer.IndexOf("!");

            // If a start marker comes before an end marker, a frame is parsed. If an end marker
            // comes first, the text up to it is dropped. A start marker without an end marker
            // waits for more data. With no start marker at all, the whole buffer is discarded.
            if (stringStartIndex >= 0) //Start character is contained in received buffer
            {
                if (stringStartIndex < stringEndIndex)
                {
                    // Example: the buffer "@901,abc,1.0!@3" yields the frame "@901,abc,1.0!" and
                    // leaves "@3". After the markers are stripped, the frame splits into "901",
                    // "abc" and "1.0".
                    string tmpString = receivedBuffer.Substring(stringStartIndex, stringEndIndex - stringStartIndex + 1);
                    receivedBuffer = receivedBuffer.Remove(stringStartIndex, stringEndIndex - stringStartIndex + 1);

                    if (tmpString.Contains("!"))
                    {
                        tmpString = tmpString.Replace("!", "");
                        tmpString = tmpString.Replace("@", "");

                        string[] commandValueArray = tmpString.Split(',');

                        processCommands(commandValueArray);

                        // Recurses only when another complete frame is already waiting, passing
                        // the incremented depth along.
                        if (receivedBuffer.IndexOf("@") >= 0)
                            if (receivedBuffer.IndexOf("@") < receivedBuffer.IndexOf("!"))
                                prepareBuffer(deadLock + 1);
                    }
                }
                else
                    if (stringEndIndex >= 0)
                {
                    // When an end marker comes before the start marker, the text up to and
                    // including it is dropped.
                    receivedBuffer = receivedBuffer.Remove(0, stringEndIndex + 1);
                    // Any frame after the dropped text is not parsed until the next read.
                    return;
                }
            }
            else
                receivedBuffer = "";
        }

        #endregion

        #region Device identification

        private void processCommands(string[] receivedData)
        {
            switch (receivedData[0])
            {
                case "1":
                    // A type-1 reply with this tag identifies the device at once, without waiting
                    // for a 338 reply.
                    if (receivedData[1] == "ETTeeg")
                    {
                        this._deviceName = "ALBEZO EEG Interface (EGI)";
                        this._deviceVersion = receivedData[2];
                        this.deviceIdentified(this._deviceID, this._deviceName, enDeviceType.srEEGTrigger);
                    }
                    break;

                // Both codes only record name and version; the device is reported when a later 338
                // reply completes its type.
                case "901":
                    this._deviceName = receivedData[1];
                    this._deviceVersion = receivedData[2];
                    break;

                case "903":
                    this._deviceName = receivedData[1];
                    this._deviceVersion = receivedData[2];
                    break;

                case "338":
                    // A name from a 901 or 903 reply must have arrived first; otherwise the query
                    // is repeated.
                    if (!String.IsNullOrEmpty(this._deviceName))
                    {
                        // Fields 1 to 3 are character codes, and zeros are skipped. Example: 83,
                        // 69, 0 gives "SE", and a stored name "X Olfactometer" becomes "X
                        // Olfactometer SE".
                        string deviceType = "";
                        if (Convert.ToInt32(receivedData[1]) != 0)
                            deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[1]));
                        if (Convert.ToInt32(receivedData[2]) != 0)
                            deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[2]));
                        if (Convert.ToInt32(receivedData[3]) != 0)
                            deviceType += Convert.ToString((char)Convert.ToInt32(receivedData[3]));

                        if (!string.IsNullOrEmpty(deviceType))
                            this._deviceName = String.Format("{0} {1}", this._deviceName, deviceType);
                        else if (deviceType != "EGI")
                            deviceType = "unknown";

                        enDeviceType tmpDeviceType = IdentifyDevice(this._deviceName, deviceType);

                        //Workaround to deal with the EEG trigger and its long device name it misleads output module.
                        if (tmpDeviceType == enDeviceType.srEEGTrigger)
                            this._deviceName = "ALBEZO EEG Interface (EGI)";

                        this.deviceIdentified(this._deviceID, this._deviceName, tmpDeviceType);
                    }
                    else
                        SendCommand("@301!");
                    break;

                case "601":
                    SendCommand("@1!");
                    break;
            }
        }





        /// <summary>
        /// Maps a name containing "ALBEZO" plus a suffix to a device type; any other name gives
        /// unknown. For the "srr", "sff" and "G2P" suffixes it also replaces _deviceName, which the
        /// caller then reports.
        /// </summary>
        private enDeviceType IdentifyDevice(string deviceName, string deviceType)
        {
            // Only the first matching family test applies, in the order Olfactometer, Gustometer,
            // ETTeeg, then the suffix alone. Example: a name with the marker and "Olfactometer"
            // and the suffix " 2+ " is trimmed to "2+" and maps to ALBEZOOlfactometer2plus.
            enDeviceType tmpDeviceType = enDeviceType.unknown;
            if (deviceName.Contains("ALBEZO"))
            {
                if (deviceName.Contains("Olfactometer"))
                    switch (deviceType.Trim())
                    {
                        case "V2":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometer2;
                            break;
                        case "2":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometer2;
                            break;
                        case "2+":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometer2plus;
                            break;
                        case "C":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometerC;
                            break;
                        case "S":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometerS;
                            break;
                        case "SE":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometerSE;
                            break;
                        case "ST":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometerST;
                            break;
                        case "R":
                            tmpDeviceType = enDeviceType.ALBEZOOlfactometerR;
                            break;
                        case "G2":
                            tmpDeviceType = enDeviceType.ALBEZOGustometer;
                            break;
                        case "srr":
                            deviceName = "srRespiratoryAdapter";
                            this._deviceName = deviceName;
                            tmpDeviceType = enDeviceType.srRespiratoryAdapter;
                            break;
                        case "sff":
                            deviceName = "srSniffSensor";
                            this._deviceName = deviceName;
                            tmpDeviceType = enDeviceType.srSniffSensor;
                            break;
                        case "RS2":
                            tmpDeviceType = enDeviceType.ALBEZORespiratorySensor2;
                            break;
                        default:
                            tmpDeviceType = enDeviceType.universal;
                            break;
                    }
                else if (deviceName.Contains("Gustometer"))
                {
                    if (deviceType.Trim() == "G2P")
                    {
                        tmpDeviceType = enDeviceType.ALBEZOGustometer2P;
                        deviceName = "ALBEZO Gustometer 2+";
                        this._deviceName = deviceName;
                    }
                    else
                        tmpDeviceType = enDeviceType.ALBEZOGustometer;
                }
                else if (deviceName.Contains("ETTeeg"))
                    tmpDeviceType = enDeviceType.srEEGTrigger;
                else
                    switch (deviceType.Trim())
                    {
                        case "srr":
                            deviceName = "srRespiratoryAdapter";
                            this._deviceName = deviceName;
                            tmpDeviceType = enDeviceType.srRespiratoryAdapter;
                            break;
                        case "sff":
                            deviceName = "srSniffSensor";
                            this._deviceName = deviceName;
                            tmpDeviceType = enDeviceType.srSniffSensor;
                            break;
                        default:
                            tmpDeviceType = enDeviceType.universal;
                            break;
                    }

                //Id recent device type. This is only done for debugging purposes.
                if (deviceName.Contains("Gustometer"))
                    this.RecentDeviceType = "Gustometer";
                else if (deviceName.Contains("Olfactometer"))
                    this.RecentDeviceType = "Olfactometer";
                else if (deviceName.Contains("EEG"))
                    this.RecentDeviceType = "EEG";
                else
                    this.RecentDeviceType = "";
            }
            // A name without the marker string returns unknown and leaves RecentDeviceType
            // unchanged.
            return tmpDeviceType;
        }

        /// <summary>
        /// Runs on the reader thread. It marks the adapter's tuple as known and resets Counter to
        /// 1. Under the list lock it then adds at most one DeviceAddress per serial number and
        /// raises onScannerProgress while still holding the lock. A second identification of the
        /// same adapter only updates the tuple.
        /// </summary>
        private void deviceIdentified(string deviceID, string deviceName, enDeviceType deviceType)
        {
            var existingTuple = TimeoutTuples.Find(x => x.DeviceID == deviceID);
            if (existingTuple != null)
            {
                existingTuple.KnownALBEZO = true;
                existingTuple.Counter = 1;
            }

            lock (this.ConnectedDevices)
            {
                if (!this.ConnectedDevices.Exists(x => x.deviceID == deviceID))
                {
                    if (this.IgnoreUnknownDevices == false || existingTuple.KnownALBEZO == true)
                    {
                        this.ConnectedDevices.Add(new DeviceAddress(deviceName, deviceID, deviceType, this._baudRate));

                        // Reports the rate and the probe's port together with the current progress
                        // fraction.
                        this.onScannerProgress(null, new clsProgressEventArgs(deviceID, deviceName, _uiBaudRate, _comPortName, deviceType, progress)); //Event Trigger
                    }
                }
            }
        }
        #endregion

    }

    /// <summary>
    /// Per-serial-number bookkeeping shared by runPreScan, initializeConnection, initializeDevice
    /// and deviceIdentified. Counter counts probes and failed opens, and KnownALBEZO records that
    /// the adapter was identified before.
    /// </summary>
    public class ScannerTimeoutTuple
    {
        public string DeviceID { get; set; }
        public int Counter { get; set; }

        public Boolean KnownALBEZO { get; set; }
    }
}
