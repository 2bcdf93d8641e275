// Stands in for the FTDI D2XX driver wrapper (FTD2XX_NET, a native USB device driver that can't be
// had here). It is the other half of the partial class in src/FTD2XX_NET/FTDI.cs, with only the
// types and members Gardezo.FTDISharp calls. No driver is loaded, so it finds no USB device: the
// device count is 0, every open fails with FT_DEVICE_NOT_FOUND, and calls on the unopened device
// fail with FT_INVALID_HANDLE.
using System.Threading;

namespace FTD2XX_NET
{
    public partial class FTDI
    {
        /// <summary>
        /// Status codes in the driver's numbering.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        /// <summary>
        /// Event mask bits for SetEventNotification.
        /// </summary>
        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x00000001;
        }

        /// <summary>
        /// Functions of the FT232R's CBUS pins, as stored in its EEPROM.
        /// </summary>
        public class FT_CBUS_OPTIONS
        {
            public const byte FT_CBUS_TXDEN = 0x00;
            public const byte FT_CBUS_PWRON = 0x01;
            public const byte FT_CBUS_RXLED = 0x02;
            public const byte FT_CBUS_TXLED = 0x03;
            public const byte FT_CBUS_TXRXLED = 0x04;
            public const byte FT_CBUS_SLEEP = 0x05;
            public const byte FT_CBUS_CLK48 = 0x06;
            public const byte FT_CBUS_CLK24 = 0x07;
            public const byte FT_CBUS_CLK12 = 0x08;
            public const byte FT_CBUS_CLK6 = 0x09;
            public const byte FT_CBUS_IOMODE = 0x0A;
            public const byte FT_CBUS_BITBANG_WR = 0x0B;
            public const byte FT_CBUS_BITBANG_RD = 0x0C;
        }

        /// <summary>
        /// One entry of the driver's device list.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            /// <summary>
            /// Vendor ID in the high word, product ID in the low word.
            /// </summary>
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// The EEPROM contents of an FT232R.
        /// </summary>
        public class FT232R_EEPROM_STRUCTURE
        {
            public ushort VendorID;
            public ushort ProductID;
            public string Manufacturer;
            public string ManufacturerID;
            public string Description;
            public string SerialNumber;
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
            public bool UseExtOsc;
            public bool HighDriveIOs;
            public bool PullDownEnable;
            public bool SerNumEnable;
            public bool InvertTXD;
            public bool InvertRXD;
            public bool InvertRTS;
            public bool InvertCTS;
            public bool InvertDTR;
            public bool InvertDSR;
            public bool InvertDCD;
            public bool InvertRI;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
            public bool RIsD2XX;
        }

        public bool IsOpen
        {
            get { return false; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The list is empty, so no entry of devicelist is filled.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS CyclePort()
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS GetPinStates(ref byte BitMode)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_INVALID_HANDLE;
        }

        /// <summary>
        /// No device can raise an event, so eventHandle is never set.
        /// </summary>
        public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle)
        {
            return FT_STATUS.FT_INVALID_HANDLE;
        }
    }
}
