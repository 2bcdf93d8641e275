using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;
using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;

namespace Gardezo.IVACore.ProtoMan
{
    /// <summary>
    /// Message layer between Client/Server and Link. A message is one link packet: the message id
    /// byte followed by the fields in the order they were written, multi-byte values
    /// little-endian, a bool as one byte. Right after the link is established the accepting side
    /// sends its VersionInfo as the first message (ASCII text), which Open returns; every later
    /// message raises MessageReceived, and the handler or the thread it wakes reads it from
    /// ReadMessageBegin on. One message is read and one written at a time.
    /// </summary>
    internal class Core
    {
        internal delegate void MessageReceivedEventhandler();

        // Link packets carry at most 512 bytes of data; a message is never split.
        private const int MAX_MESSAGE_LENGTH = 512;
        private const int VERSION_TIMEOUT = 5000;

        private Link _Link;

        private byte[] _TxBuffer;
        private int _TxPos;
        private byte[] _RxMessage;
        private int _RxPos;

        private bool _AwaitingVersion;
        private VersionInfo _PeerVersionInfo;
        private ManualResetEvent _VersionEvent;

        public event EventHandler<ClosedEventArgs> Closed;
        public event MessageReceivedEventhandler MessageReceived;

        public Core(Link link)
        {
            _Link = link;
            _Link.MessageReceived += _Link_MessageReceived;
            _Link.Closed += _Link_Closed;

            _TxBuffer = new byte[MAX_MESSAGE_LENGTH];
            _TxPos = 0;
            _RxMessage = null;
            _RxPos = 0;
            _AwaitingVersion = false;
            _VersionEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Connects to an accepting peer and returns the VersionInfo it sends. The link throws
        /// VersionException when the peer's core version differs; a peer that sends no readable
        /// version in time is cut off with a VersionException too, and a link that closes
        /// meanwhile gives a ConnectionException.
        /// </summary>
        public VersionInfo Open()
        {
            _PeerVersionInfo = null;
            _VersionEvent.Reset();
            _AwaitingVersion = true;

            _Link.Open();

            _VersionEvent.WaitOne(VERSION_TIMEOUT);
            _AwaitingVersion = false;
            if (_PeerVersionInfo == null)
            {
                if (!_Link.IsOpen())
                {
                    throw new ConnectionException("Connection closed");
                }
                _Link.Terminate("Version information not received");
                throw new VersionException("ProtoMan version information could not be read.");
            }
            return _PeerVersionInfo;
        }

        /// <summary>
        /// Waits for a peer to connect, then sends it versionInfo as the first message.
        /// </summary>
        public void Accept(VersionInfo versionInfo)
        {
            _Link.Accept();

            if (_Link.IsOpen())
            {
                Send(Encoding.ASCII.GetBytes(versionInfo.ToString()));
            }
        }

        public bool IsOpen()
        {
            return _Link.IsOpen();
        }

        public void Close()
        {
            _Link.Close();
        }

        public void Terminate(string message)
        {
            _Link.Terminate(message);
        }

        private void _Link_MessageReceived(byte[] message)
        {
            if (_AwaitingVersion)
            {
                try
                {
                    _PeerVersionInfo = new VersionInfo(Encoding.ASCII.GetString(message));
                }
                catch (Exception)
                {
                    _PeerVersionInfo = null;
                }
                _AwaitingVersion = false;
                _VersionEvent.Set();
                return;
            }

            _RxMessage = message;
            _RxPos = 0;

            MessageReceivedEventhandler handler = MessageReceived;
            if (handler != null)
            {
                handler();
            }
        }

        private void _Link_Closed(object sender, ClosedEventArgs e)
        {
            // Releases an Open still waiting for the version.
            _VersionEvent.Set();

            EventHandler<ClosedEventArgs> handler = Closed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region Reading

        /// <summary>
        /// Starts reading the last message received and returns its id.
        /// </summary>
        public byte ReadMessageBegin()
        {
            _RxPos = 0;
            return ReadByte();
        }

        public void ReadMessageEnd()
        {
            _RxMessage = null;
            _RxPos = 0;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (_RxMessage == null || _RxPos + count > _RxMessage.Length)
            {
                throw new ProtoManException(ProtoManException.ExceptionType.SizeExceeded);
            }
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(_RxMessage, _RxPos, count);
            _RxPos += count;
            return span;
        }

        public byte ReadByte() { return Take(1)[0]; }
        public sbyte ReadSByte() { return (sbyte)Take(1)[0]; }
        public bool ReadBool() { return Take(1)[0] != 0; }
        public short ReadInt16() { return BinaryPrimitives.ReadInt16LittleEndian(Take(2)); }
        public ushort ReadUInt16() { return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }
        public int ReadInt32() { return BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public uint ReadUInt32() { return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        public ulong ReadUInt64() { return BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }
        public float ReadSingle() { return BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }

        #endregion

        #region Writing

        /// <summary>
        /// Starts a new message with the given id; a message begun and never ended is dropped.
        /// </summary>
        public void WriteMessageBegin(byte messageId)
        {
            _TxPos = 0;
            WriteByte(messageId);
        }

        /// <summary>
        /// Hands the message to the link.
        /// </summary>
        public void WriteMessageEnd()
        {
            byte[] message = new byte[_TxPos];
            Array.Copy(_TxBuffer, message, _TxPos);
            _TxPos = 0;
            Send(message);
        }

        private void Send(byte[] message)
        {
            // The link holds one message until it has been sent and refuses another meanwhile.
            while (true)
            {
                try
                {
                    _Link.SendMessage(message);
                    return;
                }
                catch (Exception) when (_Link.IsOpen())
                {
                    Thread.Sleep(1);
                }
            }
        }

        private Span<byte> Put(int count)
        {
            if (_TxPos + count > _TxBuffer.Length)
            {
                throw new ProtoManException(ProtoManException.ExceptionType.SizeExceeded);
            }
            Span<byte> span = new Span<byte>(_TxBuffer, _TxPos, count);
            _TxPos += count;
            return span;
        }

        public void WriteByte(byte value) { Put(1)[0] = value; }
        public void WriteSByte(sbyte value) { Put(1)[0] = (byte)value; }
        public void WriteBool(bool value) { Put(1)[0] = (byte)(value ? 1 : 0); }
        public void WriteInt16(short value) { BinaryPrimitives.WriteInt16LittleEndian(Put(2), value); }
        public void WriteUInt16(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Put(2), value); }
        public void WriteInt32(int value) { BinaryPrimitives.WriteInt32LittleEndian(Put(4), value); }
        public void WriteUInt32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Put(4), value); }
        public void WriteUInt64(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Put(8), value); }
        public void WriteSingle(float value) { BinaryPrimitives.WriteSingleLittleEndian(Put(4), value); }

        #endregion
    }
}
