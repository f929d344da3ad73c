// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.dll), which needs FTDI's native driver and
// a connected meter. It has only the members UDmmLib calls: it lists one FT232R and passes the
// bytes written to it to the simulated meter in SimMeter.cs, and hands back the meter's answers.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        const string DeviceSerial = "A5UDMM01";
        const string DeviceDescription = "FT232R USB UART";

        public enum FT_STATUS { FT_OK = 0, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }
        public enum FT_DEVICE { FT_DEVICE_BM = 0, FT_DEVICE_232R = 5 }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT_DATA_BITS { public const byte FT_BITS_8 = 8; }
        public class FT_STOP_BITS { public const byte FT_STOP_BITS_1 = 0; }
        public class FT_PARITY { public const byte FT_PARITY_NONE = 0; }
        public class FT_FLOW_CONTROL { public const ushort FT_FLOW_NONE = 0; }

        readonly Queue<byte> rxQueue = new Queue<byte>();
        readonly List<byte> txFrame = new List<byte>();

        public bool IsOpen { get; private set; }

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            // The count is fixed at one here, whereas the real wrapper reports how many devices
            // are attached.
            devCount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devList)
        {
            if (devList.Length < 1)
                return FT_STATUS.FT_IO_ERROR;
            devList[0] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232R, ID = 0x04036001, LocId = 0x11, SerialNumber = DeviceSerial, Description = DeviceDescription };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index != 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            rxQueue.Clear();
            txFrame.Clear();
            IsOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            IsOpen = false;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// These setters ignore their arguments and only check that the device is open; the real
        /// wrapper passes the settings to the driver.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate) { return OpenStatus(); }
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { return OpenStatus(); }
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) { return OpenStatus(); }
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return OpenStatus(); }

        FT_STATUS OpenStatus()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Collects the bytes into 6-byte frames; each complete frame goes to the meter, and its
        /// answer, if any, waits in the receive queue.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            for (int i = 0; i < numBytesToWrite; i++)
            {
                txFrame.Add(dataBuffer[i]);
                if (txFrame.Count == 6)
                {
                    byte[] answer = SimMeter.Instance.Execute(txFrame.ToArray());
                    txFrame.Clear();
                    if (answer != null)
                        foreach (byte b in answer)
                            rxQueue.Enqueue(b);
                }
                numBytesWritten++;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            // This returns at once with whatever is queued, even fewer bytes than asked for. A
            // real D2XX read waits for the requested count up to the read timeout.
            while (numBytesRead < numBytesToRead && rxQueue.Count > 0)
                dataBuffer[numBytesRead++] = rxQueue.Dequeue();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueueCount)
        {
            rxQueueCount = (uint)rxQueue.Count;
            return OpenStatus();
        }
    }
}
