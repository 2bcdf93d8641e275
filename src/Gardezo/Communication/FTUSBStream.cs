using Gardezo.FTDISharp;
using System;
using System.Collections.Concurrent;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    internal class FTUSBStream : Stream
    {
        public FTUSBStream(ConnectionParameters connectionParameters)
        {
            // SerialNumber is the one parameter without a default; the others fall back to 9600
            // baud and 50 ms timeouts.
            m_serialNumber = connectionParameters.GetString("SerialNumber", false, null);
            m_baudRate = connectionParameters.GetInt32("BaudRate", true, 9600);
            m_readTimeout = connectionParameters.GetInt32("ReadTimeout", true, 50);
            m_writeTimeout = connectionParameters.GetInt32("WriteTimeout", true, 50);

            // Compute write size based on timeout.  Otherwise, the writes are handled
            // one byte at a time.  The 2 makes for conservative estimate of the number
            // of bytes that can be shifted out over the USB during the timeout.
            m_writeSize = Math.Max(1, m_baudRate * m_writeTimeout / 8000 / 2);

            // Ensure FTDI device exists.
            m_ftusb = FTUSB.CreateBySerialNumber(m_serialNumber);
            // Incoming data is only signalled; callers then pull bytes with Read.
            m_ftusb.DataReceived += FTUSB_DataReceived;
        }

        public override void Accept()
        {
            Open();
        }

        public override void Open()
        {
            // Order matters: the device must be open before the line settings apply; the line is
            // set to 8 data bits, 1 stop bit, no parity and no flow control.
            m_ftusb.Open(1000);
            m_ftusb.SetBaudRate((uint)m_baudRate);
            m_ftusb.SetDataCharacteristics(FTUSB.FT_DATA_BITS.FT_BITS_8, FTUSB.FT_STOP_BITS.FT_STOP_BITS_1, FTUSB.FT_PARITY.FT_PARITY_NONE);
            m_ftusb.SetFlowControl(FTUSB.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
            m_ftusb.SetDTR(true);
            m_ftusb.SetRTS(true);
            m_ftusb.SetTimeouts((uint)m_readTimeout, (uint)m_writeTimeout);
        }

        public override bool IsOpen()
        {
            return m_ftusb.IsOpen();
        }

        public override void Close()
        {
            m_ftusb.Close();
        }

        /// <summary>
        /// Never blocks for more than is already buffered: it returns 0 when nothing is waiting or
        /// when the driver throws, so a 0 means either "no data" or "error".
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // See if data is available.
            UInt32 rxBytes = 0;
            UInt32 readBytes = 0;

            try
            {
                m_ftusb.GetRxBytesAvailable(ref rxBytes);
            }
            catch (Exception)
            {
                return 0;
            }

            // Read data.
            count = Math.Min(count, (int)rxBytes);
            // Example: 9600 baud and a 50 ms timeout give 9600*50/8000/2 = 30 bytes per chunk.
            if (count > 0)
            {
                byte[] temp = new byte[count];

                try
                {
                    m_ftusb.Read(temp, (UInt32)count, ref readBytes);
                }
                catch (Exception)
                {
                    return 0;
                }

                Array.Copy(temp, 0, buffer, offset, (int)readBytes);
            }

            return (int)readBytes;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Write data.
            byte[] temp = new byte[Math.Min(m_writeSize, count)];
            uint written = 0;
            // m_writeSize is at least one byte, so every chunk makes progress even when 9600 baud
            // with a timeout under 2 ms truncates the computed size to 0.
            while (written < count)
            {
                UInt32 chunk = (UInt32)Math.Min((long)m_writeSize, (long)(count - written));

                Array.Copy(buffer, offset + written, temp, 0, chunk);

                UInt32 writtenBytes = 0;
                try
                {
                    m_ftusb.Write(temp, chunk, ref writtenBytes);
                    // A short write is only logged; the loop then sends the rest starting at the
                    // first unsent byte.
                    if (writtenBytes != chunk)
                        Console.WriteLine("FTUSBStream: bytesToWrite={0}, bytesWritten={1}", chunk, writtenBytes);
                }
                catch (Exception)
                {
                    // A driver exception abandons the remaining bytes without telling the caller;
                    // the link resends what was not acknowledged.
                    break;
                }

                written += writtenBytes; // Sum number of actual bytes to be written (in case FT write fails)
            }
        }

        private void FTUSB_DataReceived(object sender, EventArgs e)
        {
            OnDataReceived(EventArgs.Empty);
        }

        private FTUSB m_ftusb;
        private string m_serialNumber;
        private int m_baudRate;
        private int m_readTimeout;
        private int m_writeTimeout;
        private int m_writeSize;
    }
}
