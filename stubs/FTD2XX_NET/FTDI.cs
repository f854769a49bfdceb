// Stand-in for FTDI's FTD2XX_NET driver wrapper (class FTD2XX_NET.FTDI), which no package registry
// serves. It holds only the members that GarneNor calls. Each instance is one handle on a simulated
// adapter; the device behind it is a clsSimulatedDevice listed by the FTD2XX_DEVICES setting.
using System;
using System.Threading;

namespace FTD2XX_NET
{
    /// <summary>
    /// One handle on a simulated FTDI USB-serial adapter.
    /// </summary>
    public class FTDI
    {
        #region Nested types
        /// <summary>
        /// Port settings are ignored in this stub: every setter, ResetPort and CyclePort only
        /// report FT_OK or FT_INVALID_HANDLE by whether a device is attached, whereas the real
        /// class sends each setting to the adapter.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public enum FT_DATA_BITS : byte
        {
            FT_BITS_8 = 8
        }

        public enum FT_STOP_BITS : byte
        {
            FT_STOP_BITS_1 = 0
        }

        public enum FT_PARITY : byte
        {
            FT_PARITY_NONE = 0
        }

        public enum FT_FLOW_CONTROL : ushort
        {
            FT_FLOW_RTS_CTS = 0x0100
        }

        [Flags]
        public enum FT_EVENTS : uint
        {
            FT_EVENT_RXCHAR = 1,
            FT_EVENT_LINE_STATUS = 4
        }

        /// <summary>
        /// One entry of the adapter list.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }
        #endregion

        #region Attributes
        private clsSimulatedDevice device;
        #endregion

        #region Properties
        public bool IsOpen
        {
            get { return this.device != null; }
        }
        #endregion

        #region Device list and open/close
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)clsSimulatedDevice.All.Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the caller's array with one node per listed adapter.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var all = clsSimulatedDevice.All;
            for (int i = 0; i < devicelist.Length && i < all.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE() { SerialNumber = all[i].SerialNumber };
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// An unlisted serial, or an adapter that another handle holds open, is refused.
        /// </summary>
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            clsSimulatedDevice tmpDevice = clsSimulatedDevice.All.Find(x => x.SerialNumber == serialnumber);
            if (tmpDevice == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (!tmpDevice.Attach())
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            this.device = tmpDevice;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (this.device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            this.device.Detach();
            this.device = null;
            return FT_STATUS.FT_OK;
        }
        #endregion

        #region Port settings (accepted while open)
        public FT_STATUS SetBaudRate(uint BaudRate) { return this.Status(); }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS DataBits, FT_STOP_BITS StopBits, FT_PARITY Parity) { return this.Status(); }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL FlowControl, byte Xon, byte Xoff) { return this.Status(); }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) { return this.Status(); }

        public FT_STATUS SetLatency(byte Latency) { return this.Status(); }

        public FT_STATUS ResetPort() { return this.Status(); }

        public FT_STATUS CyclePort() { return this.Status(); }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = this.device == null ? "" : this.device.PortName;
            return this.Status();
        }

        public FT_STATUS GetDriverVersion(ref uint DriverVersion)
        {
            DriverVersion = clsSimulatedDevice.DriverVersion;
            return this.Status();
        }

        /// <summary>
        /// The stub returns the driver version constant here and needs no open device, while the
        /// real class reports the D2XX library's own version.
        /// </summary>
        public FT_STATUS GetLibraryVersion(ref uint LibraryVersion)
        {
            LibraryVersion = clsSimulatedDevice.DriverVersion;
            return FT_STATUS.FT_OK;
        }
        #endregion

        #region Data transfer
        /// <summary>
        /// The handle is set each time the device sends bytes.
        /// </summary>
        public FT_STATUS SetEventNotification(FT_EVENTS eventmask, EventWaitHandle eventhandle)
        {
            // The event mask is ignored: the handle is set whenever the device sends bytes,
            // whereas the real driver signals only the events in the mask.
            if (this.device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            this.device.Notify = eventhandle;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (this.device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            RxQueue = this.device.Available;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            dataBuffer = "";
            if (this.device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            dataBuffer = this.device.Take(numBytesToRead);
            numBytesRead = (uint)dataBuffer.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (this.device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            this.device.Receive(dataBuffer.Substring(0, numBytesToWrite));
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
        #endregion

        private FT_STATUS Status()
        {
            return this.device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }
    }
}
