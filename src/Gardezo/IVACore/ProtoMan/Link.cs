/*
 * Runs a reliable, connection-oriented link over a byte Stream: each packet is framed by a SYNCH
 * byte, byte-stuffed, and carries a five-byte header with a one-byte checksum and optional data
 * with a 16-bit ones-complement checksum. Callers on other threads use Open or Accept, SendMessage
 * and Close, which set shared fields under _Lock and signal _MainResetEvent. A dedicated link
 * thread runs Main, which parses incoming bytes in ProcessRx, passes complete packets through
 * ProcessPacket into the ProtocolState machine, and sends SYN, FIN, data, acks, pings and
 * retransmissions from ProcessTx. Sequencing uses single alternating SN and AN bits, so only one
 * packet is ever unacknowledged, and the retransmission timeout adapts to measured round-trip
 * times. Open first checks the peer's version with PRE_CONNECT probes, which a listening Link
 * answers itself, and Open and Close block on _OpenCloseResetEvent until the link thread reaches
 * ESTABLISHED or closes.
 */
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;
using Stream = Mirotix.Platform.ProtoMan.Stream;
using System;
using System.Linq;
using System.Threading;

namespace Gardezo.IVACore.ProtoMan
{
    internal class Link
    {
		/// <summary>
		/// Its CoreVersion is compared with the peer's reply in Open, and ProcessRx sends it back,
		/// with the top bit set, when a listening link sees a PRE_CONNECT probe.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;iVA;39;" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        // ProtoMan protocol version request. This byte gets sent over if the client is 
        // trying to verify the protoman version. 
        //
        // The first bit of this byte indicates large packet support. If set to 1, that there is
        // support for packet > 128 bytes, if it is set to 0, assume only packet <= 128 bytes.
        // The remaining bits are the version number.
        private const byte PRE_CONNECT  = 0xA5; // 10100101
        private const byte LARGE_PACKETS = 0x80; // 10000000

        /// <summary>
        /// Each attempt waits up to 500 ms for a reply, so with no answer GetProtomanVersion spends
        /// about 10 × 500 ms = 5 s before it returns 0.
        /// </summary>
        private const int   PRE_CONNECT_RETRIES = 10;
        /// <summary>
        /// The probe loop stops early once this many replies in a row have carried the same nonzero
        /// value.
        /// </summary>
        private const int   PRE_CONNECT_MATCHES = 3;     

        /// <summary>
        /// Marks the start of a frame. It is sent raw only as byte 0; any later 0x7E in a frame is
        /// escaped, so an unescaped 0x7E always means a new frame.
        /// </summary>
        private const byte  SYNCH         = 0x7e; // 126
        private const byte  ESCAPE        = 0x7d; // 125
        /// <summary>
        /// Escaped bytes travel as ESCAPE followed by the byte XOR 0x20, for example 0x7E becomes
        /// 0x7D 0x5E and 0x7D becomes 0x7D 0x5D.
        /// </summary>
        private const byte  ESCAPE_MASK   = 0x20; // 32

        //
        // This parameter indicates the maximum rate, in seconds, at which a
        // protocol capable of sending datagrams but incapable of detecting
        // non-response due to the absence of a reverse data flow sends
        // "heartbeat" or other periodic datagrams to the system image
        // indicated by the local process address field aria.  The hba
        // process can then detect the failure or unavailability of the
        // endpoint protocol machine that generated them.  This parameter has
        // a significance for PING indicated by the PING command in the two
        // least significant 3-bit address field bits of the second byte of
        // the header.
        private const byte  PING          = 0x07;
        /// <summary>
        /// Main passes this value to WaitOne, so it is in milliseconds: while idle and able to
        /// send, a one-byte PING packet goes out after 250 ms with no wakeup.
        /// </summary>
        private const int   PING_INTERVAL = 250;

        //
        // Control bits
        [Flags]
        private enum Flags : byte
        {
            /// <summary>
            /// Flags values are OR-ed into header byte 1. SN and AN carry the one-bit sequence and
            /// acknowledgement numbers, not control requests.
            /// </summary>
            NONE = 0,

            //
            // SO   (Optional data present as one byte)
            SO   = 0x01,
            //
            // EOR  (End of record)
            EOR  = 0x02,
            //
            // Acknowledgement Number   (sequence number/acknowledgement number)
            AN   = 0x04,
            //
            // Sequence Number          (sequence number/acknowledgement number)
            SN   = 0x08,
            //
            // Reset State
            RST  = 0x10,
            //
            // Finished
            FIN  = 0x20,
            //
            // Acknowledgment
            ACK  = 0x40,
            //
            // Synchronize
            SYN  = 0x80,
        }

        /// <summary>
        /// The states follow the usual connection life cycle. ProcessPacket picks a different chain
        /// of checks for each state.
        /// </summary>
        private enum ProtocolState
        {
            LISTEN,
            SYN_SENT,
            SYN_RECEIVED,
            ESTABLISHED,
            FIN_WAIT,
            LAST_ACK,
            CLOSING,
            TIME_WAIT,
            CLOSED,
        }

        /// <summary>
        /// After this many resends of the same packet without an acknowledgement, ProcessTx closes
        /// the connection as "Connection aborted".
        /// </summary>
        private const int MAX_RETRANSMISSION_COUNT = 10;
        // SRTT Smoothing factor (value between 0 and 1, non-inclusive)
        private const double SRTT_SMOOTHING_FACTOR = 0.85;
        // RTO Variance and Delay factor (values greater than 1)
        private const double RTO_DELAY_VARIANCE_FACTOR = 1.65;
        // RTO Lower Bound in ms
        private const int RTO_LOWER_BOUND = 300;
        // RTO Upper Bound in ms
        private const int RTO_UPPER_BOUND = 1000;

        /// <summary>
        /// Receive parser states: search for SYNCH, gather the five header bytes (index 0 to 4),
        /// then gather data plus the two checksum bytes.
        /// </summary>
        private enum RxState
        {
            DetectSynch = 0,
            ReceiveHeader,
            ReceiveData
        }

        //
        // Timeout for half duplex communication. This enables the ability
        // of the system to communicate using just the transmission line
        // (TX) and ground (GND).
        //
        // http://soc-jpl.jpl.nasa.gov/develop/aarc/datasheets/MSFC-HDBK-33B.pdf
        private const int HALF_DUPLEX_TIMEOUT = 0;

        //
        // Length
        private const int LENGTH_BYTES = 2;
        /// <summary>
        /// 512 data bytes + 5 header bytes + 2 checksum bytes give the 519 of MAX_PKT_SIZE.
        /// </summary>
        private const int MAX_LENGTH = 512;

        //
        // Max Packet Size
        private const int MAX_PKT_SIZE = 519;

        /// <summary>
        /// Receives a fresh copy of the payload, raised on the link thread while _Lock is held.
        /// </summary>
        internal delegate void MessageReceivedEventhandler(byte[] message);
        private Stream      _Stream;
        private Logger      _Logger;

        /// <summary>
        /// Read and written by both caller threads and the link thread. Most accesses happen under
        /// _Lock.
        /// </summary>
        private ProtocolState _ProtocolState;
        private RxState     _RxState;

        /// <summary>
        /// Set by the link thread when the handshake completes (SynSent, SynReceived_H1) or by
        /// CloseConnection; Open and Close block on it.
        /// </summary>
        private AutoResetEvent  _OpenCloseResetEvent;
        /// <summary>
        /// True for a client-side Open, false for Accept. It decides whether a reset in
        /// SYN_RECEIVED closes the link or returns it to LISTEN.
        /// </summary>
        private bool            _ActiveOpen;

        /// <summary>
        /// Once set by CloseConnection, Main leaves its loop and CloseConnection ignores later
        /// calls.
        /// </summary>
        private bool         _Stop;
        private Thread       _MainThread;
        /// <summary>
        /// Wakes the link thread: set on stream data, new messages, close requests, and by Main
        /// itself to loop again without blocking.
        /// </summary>
        private AutoResetEvent _MainResetEvent;
        private Object       _Lock;

        /// <summary>
        /// TickCount when the packet now held in _ReTxBuffer was last sent; Main and ProcessTx
        /// compare elapsed time against _RetransmissionTimeout.
        /// </summary>
        private int          _RetransmissionTimer;
        private bool         _RetransmissionTimerEnabled;
        private int          _RetransmissionCount;
        /// <summary>
        /// True when no data, SYN or FIN packet is waiting for an acknowledgement. SendPacket
        /// clears it, and an acknowledgement or the handshake sets it again.
        /// </summary>
        private bool         _ReadyToSendData;
        /// <summary>
        /// An acknowledgement is owed to the peer. ProcessTx sends a bare ACK only when nothing
        /// with higher priority goes out, and any packet carrying ACK clears it.
        /// </summary>
        private bool         _ReadyToSendAck;
        private bool         _ReadyToSendFin;
        /// <summary>
        /// Set by Close before closing, so the Closed event reports a close that came from this
        /// side rather than from the peer or a failure.
        /// </summary>
        private bool         _UserClose;
        /// <summary>
        /// Fires once after TIME_WAIT starts and closes the connection from a timer thread.
        /// </summary>
        private Timer           _WaitTimer;
        private int          _SmoothedRoundTripTime;
        private int          _RetransmissionTimeout;

        /// <summary>
        /// One-slot outbound queue: SendMessage fills it and ProcessMsgQueue empties it once the
        /// previous packet is acknowledged.
        /// </summary>
        private byte[]       _MsgQueue;
        private byte[]       _PingBuffer;
        private byte[]       _TxBuffer;
        /// <summary>
        /// Copy of the last packet that needs an acknowledgement. ProcessTx resends it with the
        /// current AN bit and a recomputed header checksum.
        /// </summary>
        private byte[]       _ReTxBuffer;
        private byte[]       _EscapedTxBuffer;
        private byte[]       _StreamBuffer;
        /// <summary>
        /// Set when an ESCAPE byte arrives, so the next byte is XOR-ed with ESCAPE_MASK. It
        /// survives across reads because an escape pair may be split between two reads.
        /// </summary>
        private bool         _EscapePending;
        private byte[]       _RxBuffer;
        /// <summary>
        /// Next write index in _RxBuffer. It is also the count of unescaped frame bytes gathered so
        /// far.
        /// </summary>
        private int          _RxPos;
        /// <summary>
        /// Sequence bit stamped into SN on every sent packet. It takes the peer's AN value whenever
        /// the peer acknowledges our packet.
        /// </summary>
        private bool         _SeqNumber;
        /// <summary>
        /// Bit stamped into AN: the sequence value expected next from the peer, set to the opposite
        /// of the SN of the last accepted packet.
        /// </summary>
        private bool         _AckNumber;

        public event EventHandler<ClosedEventArgs> Closed;
        public event MessageReceivedEventhandler MessageReceived;

        /// <summary>
        /// Only sets the initial state and buffers. No thread starts and no bytes move until Open
        /// or Accept is called.
        /// </summary>
        public Link(Stream stream, Logger logger)
        {
            _Stream = stream;
            // The handler only wakes the link thread; all reading happens inside ProcessRx on that
            // thread.
            _Stream.DataReceived += _Stream_DataReceived;

            _Logger = logger;

            _ProtocolState         = ProtocolState.CLOSED;
            _RxState               = RxState.DetectSynch;

            _OpenCloseResetEvent   = new AutoResetEvent(false);
            _ActiveOpen            = false;
            _Stop                  = false;
            _MainThread            = null;
            _MainResetEvent        = new AutoResetEvent(false);
            _Lock                  = new Object();
            _RetransmissionTimerEnabled = false;
            _RetransmissionCount   = 0;
            _ReadyToSendData       = false;
            _ReadyToSendAck        = false;
            _ReadyToSendFin        = false;
            _UserClose             = false;
            _WaitTimer             = new Timer(OnWaitTimeout);
            // Until a round trip is measured, the first retransmission waits the full 1000 ms.
            // CloseConnection resets both estimates the same way.
            _SmoothedRoundTripTime = RTO_UPPER_BOUND;
            _RetransmissionTimeout = RTO_UPPER_BOUND;

            _MsgQueue              = null;

            _PingBuffer            = new byte[]{ PING };

            _TxBuffer              = new byte[MAX_PKT_SIZE];
            // Byte 0 of every outgoing frame is SYNCH. SendPacket only writes from index 1 on, so
            // this value stays in place.
            _TxBuffer[0]           = SYNCH;
            _ReTxBuffer            = new byte[MAX_PKT_SIZE];
            _ReTxBuffer[0]         = SYNCH;
            // Each byte after the first SYNCH can grow to two when escaped, so the worst case is 1
            // + 2 × 518 = 1037 bytes, which fits in 1038.
            _EscapedTxBuffer       = new byte[2 * MAX_PKT_SIZE - 2 + 2];
            _StreamBuffer          = new byte[MAX_LENGTH];
            _EscapePending         = false;
            _RxBuffer              = new byte[MAX_PKT_SIZE];
            _RxPos                 = 0;
            _SeqNumber             = false;
            _AckNumber             = false;
        }

        /// <summary>
        /// Runs on whatever thread the stream raises its event on. Setting the AutoResetEvent is
        /// enough, since Main reads everything available on its next pass.
        /// </summary>
        void _Stream_DataReceived(object sender, EventArgs e)
        {
            _MainResetEvent.Set();
        }

        /// <summary>
        /// Passive open: the stream accepts a peer, then the link waits in LISTEN until a SYN
        /// completes the handshake or the connection closes. Calling it from the link thread would
        /// block the only thread able to release it, so that throws.
        /// </summary>
        public void Accept()
        {
            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException("Do not call Accept() from the ProtoMan thread");
            }

			_Stream.Accept();
            Open(false);
        }

        /// <summary>
        /// Active open. After the version check passes, it blocks until the link is ESTABLISHED or
        /// closed; a failed handshake returns without an exception, so callers check IsOpen.
        /// </summary>
        public void Open()
        {
            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException("Do not call Open() from the ProtoMan thread");
            }

            _Stream.Open();

            // The reply's low seven bits hold the core version and the top bit signals large
            // packets. For example 0x85 means version 5 with large packets, and 0x05 means version
            // 5 with small packets, which is rejected.
            var protoManVersion = GetProtomanVersion();
            var protoManCoreVersion = (byte) (protoManVersion & 0x7F);
            var isPacketSizeLarge = (protoManVersion & 0x80) == 0x80;

            string message = null;
            // A result of 0 means no nonzero byte came back in any of the ten probes.
            if (protoManVersion == 0)
                message = "ProtoMan version could not be verified.";
            else if (protoManCoreVersion != VersionInfo.CoreVersion)
                message = $"ProtoMan version on server ({protoManCoreVersion}) does not match client ({VersionInfo.CoreVersion}).";
            else if (!isPacketSizeLarge)
                message = "Packet size on server (small) does not match client (large).";

            if (message != null)
            {
                // The stream is closed before throwing, so a failed check leaves nothing open.
                _Stream.Close();
                throw new VersionException(message, protoManVersion);
            }

            Open(true);
        }

        /// <summary>
        /// Shared by Open and Accept. The link thread starts before the state is set, and the
        /// caller then waits on _OpenCloseResetEvent.
        /// </summary>
        private void Open(bool activeOpen)
        {
            _UserClose     = false;
            _ActiveOpen    = activeOpen;
            _Stop          = false;
            _MainThread    = new Thread(Main) { Name = "LinkThread" };
            _MainThread.Start();

            if (activeOpen)
            {
                // The SYN is sent and the state set under the lock, so the link thread cannot
                // parse a reply before SYN_SENT is in place.
                lock (_Lock)
                {
                    SendPacket(Flags.SYN, null);
                    _ProtocolState = ProtocolState.SYN_SENT;
                    _MainResetEvent.Set();
                }
            }
            else
            {
                _ProtocolState = ProtocolState.LISTEN;
            }

            // Released by SynSent or SynReceived_H1 on reaching ESTABLISHED, or by
            // CloseConnection.
            _OpenCloseResetEvent.WaitOne();
        }

        /// <summary>
        /// Busy-polls the stream for up to 500 ms per probe. A probe with no reply neither counts
        /// nor resets the run; a different value restarts the count at 1. It returns the last value
        /// seen, even if it was never matched three times.
        /// </summary>
        private byte GetProtomanVersion()
        {
            var count = 0;
            var i = 0;
            var protomanVersion = (byte)0;
            var protomanRequest = new byte[1];
            while (i < PRE_CONNECT_RETRIES && count < PRE_CONNECT_MATCHES)
            {
				// Clearing the byte first lets a timed-out read be told apart from a reply, since
				// a zero byte is treated as no reply.
				protomanRequest[0] = 0;
				_Stream.Write(new[] { PRE_CONNECT }, 0, 1);
				int t = Environment.TickCount;
				do {} 
				while (_Stream.Read(protomanRequest, 0, 1) == 0 && (Environment.TickCount - t < 500));

				if (protomanRequest[0] != 0)  // Read data
				{
					if (protomanVersion != protomanRequest[0])
					{
						protomanVersion = protomanRequest[0];
						count = 1;
					} 
					else 
					{
						count++;
					}
				}
                i++;
            }

            return protomanVersion;
        }

        /// <summary>
        /// Only ESTABLISHED counts as open. During the handshake or the closing states this returns
        /// false.
        /// </summary>
        public bool IsOpen()
        {
            lock (_Lock)
            {
                return _ProtocolState == ProtocolState.ESTABLISHED;
            }
        }

        /// <summary>
        /// For an established link it asks the link thread to send FIN and waits for the closing
        /// exchange or a failure. Otherwise it aborts at once, then in both cases joins the link
        /// thread.
        /// </summary>
        public void Close()
        {
            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException("Do not call Close() from the ProtoMan thread");
            }

            // Set before any close path so CloseConnection reports a local close in the Closed
            // event.
            _UserClose = true;

            if (IsOpen())
            {
                lock (_Lock)
                {
                    _ReadyToSendFin = true;
                    _MainResetEvent.Set();
                }

                // CloseConnection releases this wait, whether the FIN exchange ends normally,
                // through the TIME_WAIT timer, or through failure.
                _OpenCloseResetEvent.WaitOne();
            }
            else
            {
                lock (_Lock)
                {
                    CloseConnection("Connection aborted");
                }
            }

            Log("Joining Main Thread");
            _MainThread?.Join();
            _MainThread = null;
        }

        /// <summary>
        /// Lets the owner end the link with its own reason. The Closed event then carries that
        /// message.
        /// </summary>
        public void Terminate(string message)
        {
            lock (_Lock)
            {
                CloseConnection(message);
            }
        }

        /// <summary>
        /// Callers hold _Lock. The _Stop check makes repeated calls harmless, so only the first
        /// reason is reported. Closed handlers run on the calling thread (a caller, the link thread
        /// or the timer thread) with the lock still held.
        /// </summary>
        private void CloseConnection(string message)
        {
            if (!_Stop)
            {
                Log("CloseConnection()");
                _ProtocolState = ProtocolState.CLOSED;
                _SmoothedRoundTripTime = RTO_UPPER_BOUND;
                _RetransmissionTimeout = RTO_UPPER_BOUND;
                _ReadyToSendFin = false;
                _Stop = true;
                // Wakes Main so it sees _Stop and leaves its loop.
                _MainResetEvent.Set();
                _Stream.Close();
                _OpenCloseResetEvent.Set();
                OnClosed(new ClosedEventArgs(message, !_UserClose));
            }
        }

        /// <summary>
        /// Queues one message. A second call before the first has been handed to SendPacket throws.
        /// An empty array is dropped without sending, and a one-byte array goes out as an SO
        /// packet.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            lock (_Lock)
            {
                if (_MsgQueue != null)
                {
                    throw new Exception("Not ready to send message");
                }

                _MsgQueue = message;
                _MainResetEvent.Set();
            }
        }

        /// <summary>
        /// Each pass does receive work and then, if a tick has passed since the last data arrived,
        /// transmit work, all under _Lock. It then blocks without the lock, either until the
        /// retransmission deadline, for PING_INTERVAL while idle, or until signalled.
        /// </summary>
        private void Main()
        {
            Log("Main()");

            var txTimer = Environment.TickCount;
            while (!_Stop)
            {
                bool bAlreadyDidRxProcessing = false;
                bool bAlreadyDidTxProcessing = false;
                lock (_Lock)
                {
                    // ProcessRx returns true when the stream had nothing to read.
                    bAlreadyDidRxProcessing = ProcessRx();

                    if (!bAlreadyDidRxProcessing)
                    {
                        // While bytes keep arriving, txTimer follows the latest read, so transmit
                        // work waits until a pass finds the stream empty at least one tick later.
                        txTimer = Environment.TickCount;
                    }

                    // The tick-count subtraction stays correct when Environment.TickCount wraps.
                    if ((Environment.TickCount - txTimer) > 0)
                    {
                        bAlreadyDidTxProcessing = ProcessTx();
                    }

                    // In order to observe the timing semantics we must be capable of waking up
                    // fast enough to send the in-order ack.  Otherwise we don't send any ack
                    // for 250 ms.
                    if (!(bAlreadyDidTxProcessing && bAlreadyDidRxProcessing))
                    {
                        _MainResetEvent.Set();
                    }
                }

                if (_RetransmissionTimerEnabled)
                {
                    // Remaining time before the outstanding packet is due, for example RTO 600
                    // with 250 ms elapsed leaves a 350 ms wait. If the time is already up, the
                    // loop goes round and ProcessTx resends.
                    int timeout = _RetransmissionTimeout - (Environment.TickCount - _RetransmissionTimer);
                    if (timeout > 0)
                    {
                        _MainResetEvent.WaitOne(timeout, true);
                    }
                }
                else if (_ReadyToSendData)
                {
                    // A wait that ends without a signal sends a PING as a one-byte SO packet. That
                    // arms the retransmission timer, so a silent peer ends up aborting the
                    // connection.
                    if (!_MainResetEvent.WaitOne(PING_INTERVAL, true))
                    {
                        lock (_Lock)
                        {
                            SendPacket(Flags.NONE, _PingBuffer);
                        }
                    }
                }
                else
                {
                    _MainResetEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Order of priority: resend an overdue packet, then FIN, then the queued message, then a
        /// bare ACK. The last two data steps wait for _ReadyToSendData. It returns true only when
        /// nothing was sent and no FIN or message is pending.
        /// </summary>
        private bool ProcessTx()
        {
            if (_RetransmissionTimerEnabled && (Environment.TickCount - _RetransmissionTimer > _RetransmissionTimeout))
            {
                if (_RetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    Log("MAIN _RetransmissionCount = {0}", _RetransmissionCount);
                    // The AN bit is refreshed because the peer's sequence may have moved since the
                    // first send, so the resend also acknowledges the latest data.
                    if (_AckNumber)
                    {
                        _ReTxBuffer[1] |= (byte)Flags.AN;
                    }
                    else
                    {
                        _ReTxBuffer[1] &= unchecked ((byte)~Flags.AN);
                    }
                    // The checksum byte is zeroed before summing, matching how SendPacket built
                    // the original header.
                    _ReTxBuffer[4] = 0x00;
                    _ReTxBuffer[4] = (byte)~(GetHeaderChecksum(_ReTxBuffer));
                    int length    = GetLength(_ReTxBuffer);
                    // SO and empty packets are header only (5 bytes); others add data and two
                    // checksum bytes, for example 10 data bytes give 17.
                    int resendLen = IsReTxSet(Flags.SO) || length == 0 ? (5) : (length + 5 + 2);
                    EscapeAndWrite(_ReTxBuffer, resendLen);
                    LogReSent(resendLen);
                    // Exponential backoff capped at the upper bound: 300 → 600 → 1000 → 1000 ms.
                    _RetransmissionTimeout = Math.Min(RTO_UPPER_BOUND, 2 * _RetransmissionTimeout);
                    _RetransmissionTimer = Environment.TickCount;
                    _RetransmissionCount++;
                }
                else
                {
                    _RetransmissionTimerEnabled = false;
                    CloseConnection("Connection aborted");
                }
            }
            else if (_ReadyToSendFin && _ReadyToSendData)
            {
                Log("MAIN SendFin");
                _ReadyToSendFin = false;
                SendPacket(Flags.FIN | Flags.ACK, null);
                _ProtocolState = ProtocolState.FIN_WAIT;
            }
            else if (_MsgQueue != null && _ReadyToSendData)
            {
                Log("MAIN ProcessMsgQueue");
                ProcessMsgQueue();
            }
            else if (_ReadyToSendAck)
            {
                Log("MAIN SendAck");
                SendPacket(Flags.ACK, null);
            }
            else
            {
                return !_ReadyToSendFin && _MsgQueue == null;
            }

            return false;
        }

        /// <summary>
        /// Reads up to 512 bytes and runs each through the unescape step and the RxState parser.
        /// Each complete valid packet is handled by ProcessPacket before the next byte. Invalid
        /// frames are dropped, and the search for SYNCH starts again.
        /// </summary>
        private bool ProcessRx()
        {
            int count = _Stream.Read(_StreamBuffer, 0, _StreamBuffer.Length);
            if (count == 0)
            {
                return true;
            }
            for (int i = 0; i < count; i++)
            {
                _RxBuffer[_RxPos] = _StreamBuffer[i];
                // While listening, a bare PRE_CONNECT byte outside a frame is answered with this
                // side's core version and the large-packet bit, and is not stored.
                if (_RxState == RxState.DetectSynch && _ProtocolState == ProtocolState.LISTEN && PRE_CONNECT == _RxBuffer[_RxPos])
                {
                    _Stream.Write(new byte[] { (byte)(VersionInfo.CoreVersion | 0x80) }, 0, 1);
                    continue;
                }

                // Unescaping applies only inside a frame, so the SYNCH that opens a frame is taken
                // raw.
                if (_RxState != RxState.DetectSynch)
                {
                    if (_EscapePending)
                    {
                        _RxBuffer[_RxPos] ^= ESCAPE_MASK;
                        _EscapePending = false;
                    }
                    else
                    {
                        if (_RxBuffer[_RxPos] == ESCAPE)
                        {
                            _EscapePending = true;
                            continue;
                        }
                    }
                }

                _RxPos++;
                switch (_RxState)
                {
                    case RxState.DetectSynch:
                        // In DetectSynch _RxPos was 0, so the byte just stored is at index 0. Any
                        // non-SYNCH byte is discarded.
                        if (SYNCH == _RxBuffer[0])
                        {
                            _RxState = RxState.ReceiveHeader;
                        }
                        else
                        {
                            _RxPos = 0;
                        }

                        break;

                    case RxState.ReceiveHeader:
                        if (5 == _RxPos)
                        {
                            // Sender and receiver checksums sum to 0xFF; for example flags 0x80
                            // with zero length gives check byte 0x7F, and 0x80 + 0x7F = 0xFF.
                            if (0xFF == GetHeaderChecksum(_RxBuffer))
                            {
                                int rxLen = GetLength(_RxBuffer);
                                // SO packets carry their single data byte where the length high
                                // byte would be, so the length limit applies only to non-SO
                                // packets.
                                if (!IsRxSet(Flags.SO) && rxLen > MAX_LENGTH)
                                {
                                    LogReceivedInvalid(5);
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else if (IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || rxLen == 0)
                                {
                                    Log("MAIN ProcessPacket");
                                    ProcessPacket();
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else
                                {
                                    _RxState = RxState.ReceiveData;
                                }
                            }
                            else
                            {
                                LogReceivedInvalid(5);
                                for (int j = 1; j < 5; j++)
                                {
                                    if (SYNCH == _RxBuffer[j])
                                    {
                                        for (int k = j; k < 5; k++)
                                        {
                                            _RxBuffer[k - j] = _RxBuffer[k];
                                        }
                                        _RxPos = 5 - j;

                                        break;
                                    }
                                }
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                        }

                        break;

                    case RxState.ReceiveData:
                        int length = GetLength(_RxBuffer);
                        // Waits for header, data and two checksum bytes, for example 5 + 10 + 2 =
                        // 17 bytes for a 10-byte payload.
                        if (length + 5 + 2 == _RxPos)
                        {
                            if (0xFFFF == GetDataChecksum(_RxBuffer))
                            {
                                Log("MAIN ProcessPacket");
                                ProcessPacket();
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                            else
                            {
                                LogReceivedInvalid(length + 5 + 2);
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                        }

                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the frame in _TxBuffer with the current SN and AN bits and writes it escaped.
        /// Zero-length data gives a header-only packet, one byte goes in the header with SO, and
        /// longer data (up to MAX_LENGTH to fit the buffer) follows the header with a data
        /// checksum. SO, SYN, FIN and data packets are copied for retransmission.
        /// </summary>
        private void SendPacket(Flags flags, byte[] data)
        {
            ushort length = (data != null ? (ushort)data.Length: (ushort)0);
            Log("SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}, length = {2}", _ReadyToSendData, _ReadyToSendAck, length);
            _TxBuffer[1] = (byte)flags;
            if (_SeqNumber)
            {
                _TxBuffer[1] |= (byte)Flags.SN;
            }
            if (_AckNumber)
            {
                _TxBuffer[1] |= (byte)Flags.AN;
            }

            // Zeroed so GetHeaderChecksum sums only flags and length. The stored complement then
            // makes the receiver's sum 0xFF.
            _TxBuffer[4] = 0;

            int len;
            if (length == 0)
            {
                _TxBuffer[2] = 0;
                _TxBuffer[3] = 0;
                _TxBuffer[4] = (byte)~(GetHeaderChecksum(_TxBuffer));
                len = 5;
            }
            else if (length == 1)
            {
                _TxBuffer[1] |= (byte)Flags.SO;
                _TxBuffer[2] = data[0];
                _TxBuffer[3] = 0;
                _TxBuffer[4] = (byte)~(GetHeaderChecksum(_TxBuffer));
                len = 5;
            }
            else
            {
                _TxBuffer[2] = (byte)(length >> 8);
                _TxBuffer[3] = (byte)(length >> 0);
                _TxBuffer[4] = (byte)~(GetHeaderChecksum(_TxBuffer));

                Array.Copy(data, 0, _TxBuffer, 5, length);
                // Index length + 5 and length + 6 are the data checksum slots right after the
                // data. They are zeroed before summing, then filled with the complement
                // big-endian.
                _TxBuffer[length + LENGTH_BYTES + 3] = 0;
                _TxBuffer[length + LENGTH_BYTES + 4] = 0;
                ushort check = (ushort)~GetDataChecksum(_TxBuffer);

                _TxBuffer[length + LENGTH_BYTES + 3] = (byte)(check >> 8);
                _TxBuffer[length + LENGTH_BYTES + 4] = (byte)(check >> 0);
                len = length + 5 + 2;
            }

            LogSent(len);
            EscapeAndWrite(_TxBuffer, len);

            //
            // Setup for retransmission
            if (IsTxSet(Flags.SO | Flags.FIN | Flags.SYN) || length > 0)
            {
                // Only one packet may wait for an acknowledgement: further data and FIN are held
                // until Established_F2 sets _ReadyToSendData again.
                _ReadyToSendData = false;
                Array.Copy(_TxBuffer, _ReTxBuffer, len);
                _RetransmissionTimer = Environment.TickCount;
                _RetransmissionTimerEnabled = true;
                _RetransmissionCount = 0;
            }

            //
            // Never retransmit ACK
            if (IsTxSet(Flags.ACK))
            {
                _ReadyToSendAck = false;
            }
        }

        /// <summary>
        /// Escapes every SYNCH after byte 0 and every ESCAPE at any position, then writes the whole
        /// frame in one Write call.
        /// </summary>
        private void EscapeAndWrite(byte[] buffer, int length)
        {
            int txLength = 0;
            for (int i = 0; i < length; i++)
            {
                byte data = buffer[i];
                if ((i > 0 && data == SYNCH) || data == ESCAPE)
                {
                    _EscapedTxBuffer[txLength++] = ESCAPE;
                    data ^= ESCAPE_MASK;
                }
                _EscapedTxBuffer[txLength++] = data;
            }
            _Stream.Write(_EscapedTxBuffer, 0, txLength);
        }

        private void ProcessMsgQueue()
        {
            Log("ProcessMsgQueue");
            if (_MsgQueue.Length != 0)
            {
                SendPacket(Flags.EOR | Flags.ACK, _MsgQueue);
            }
            _MsgQueue = null;
        }

        private int GetLength(byte[] buffer)
        {
            // Big-endian 16-bit value from bytes 2 and 3, for example 0x01 0x02 gives 258. It
            // means nothing for SO packets, whose byte 2 is data.
            return ((buffer[2] << 8) & 0xFF00) + buffer[3];
        }

        /// <summary>
        /// Sums header bytes 1 to 4 and folds the carry once into the low byte.
        /// </summary>
        private byte GetHeaderChecksum(byte[] buffer)
        {
            ushort check = (ushort)(buffer[1] + buffer[2] + buffer[3] + buffer[4]);
            check = (ushort)((check & 0xFF) + (check >> 8));
            return (byte)check;
        }

        /// <summary>
        /// 16-bit ones-complement sum over big-endian words of data plus the two checksum bytes.
        /// For odd length the checksum bytes move one place right and a zero pad is put after the
        /// data, then they move back, so the buffer ends unchanged.
        /// </summary>
        private ushort GetDataChecksum(byte[] buffer)
        {
            ushort msg = 0;
            uint   res = 0;
            int    len = GetLength(buffer);
            bool   odd = ((len % 2) == 1);
            if (odd)
            {
                // Example with length 3: data at 5–7 and checksum at 8–9 become data, 0, checksum
                // at 5–10, summed as words (5,6), (7,8), (9,10).
                buffer[len + 5 + 2] = buffer[len + 4 + 2];
                buffer[len + 4 + 2] = buffer[len + 3 + 2];
                buffer[len + 3 + 2] = 0;
                len++;
            }
            for (int i = 5; i < len + 5 + 2; i += 2)
            {
                msg = (ushort)(((buffer[i] << 8) & 0xFF00) + buffer[i + 1]);
                res += (uint)msg;
            }
            // Folds carries back in until the sum fits in 16 bits, so an intact packet sums to
            // 0xFFFF.
            while (((res >> 16) & 0xffff) != 0)
            {
                res = (res & 0xffff) + (res >> 16);
            }
            if (odd)
            {
                len--;
                buffer[len + 3 + 2] = buffer[len + 4 + 2];
                buffer[len + 4 + 2] = buffer[len + 5 + 2];
            }

            return (ushort)res;
        }

        /// <summary>
        /// Dispatches on the current state. Within a state each check returns true to end
        /// processing of the packet, and only packets passing every check reach the final step,
        /// which may establish the link, deliver data, or finish closing.
        /// </summary>
        private void ProcessPacket()
        {
            int length = GetLength(_RxBuffer);
            LogReceived(IsRxSet(Flags.SO) || length == 0 ? (5) : (length + 5 + 2));
            switch (_ProtocolState)
            {
                case ProtocolState.LISTEN:      Listen();           break;
                case ProtocolState.SYN_SENT:    SynSent();          break;
                case ProtocolState.SYN_RECEIVED:
                    if (SynReceived_C1())       break;
                    if (SynReceived_D1())       break;
                    if (SynReceived_E())        break;
                    if (SynReceived_F1())       break;
                                                SynReceived_H1();
                                                SynReceived_I1();
                                                break;
                case ProtocolState.ESTABLISHED:
                    if (Established_C2())       break;
                    if (Established_D2())       break;
                    if (SynReceived_E())        break;
                    if (Established_F2())       break;
                    if (Established_H2())       break;
                                                SynReceived_I1();
                                                break;
                case ProtocolState.FIN_WAIT:
                    if (Established_C2())       break;
                    if (Established_D2())       break;
                    if (SynReceived_E())        break;
                    if (FinWait_F3())           break;
                                                FinWait_H3();
                                                break;
                case ProtocolState.LAST_ACK:
                    if (Established_C2())       break;
                    if (FinWait_D3())           break;
                    if (SynReceived_E())        break;
                    if (FinWait_F3())           break;
                                                LastAck_H4();
                                                break;
                case ProtocolState.CLOSING:
                    if (Established_C2())       break;
                    if (FinWait_D3())           break;
                    if (SynReceived_E())        break;
                    if (FinWait_F3())           break;
                                                Closing_H5();
                                                break;
                case ProtocolState.TIME_WAIT:
                    if (FinWait_D3())           break;
                    if (SynReceived_E())        break;
                    if (FinWait_F3())           break;
                                                TimeWait_H6();
                                                break;
                case ProtocolState.CLOSED:      ClosedState();      break;
            }
        }

        /// <summary>
        /// LISTEN: a reset is ignored, any acknowledgement is answered with RST, and a SYN is
        /// answered with SYN|ACK and moves the link to SYN_RECEIVED.
        /// </summary>
        private void Listen()
        {
            Log("A()");
            //
            // RST - An incoming segment containing a RST is discarded.
            if (!IsRxSet(Flags.RST))
            {
                //
                // ACK - Any acknowledgment is bad.
                if (IsRxSet(Flags.ACK))
                {
                    _SeqNumber = IsRxSet(Flags.AN);
                    SendPacket(Flags.RST, null);
                }
                else
                {
                    //
                    // SYN - A connection attempt.
                    if (IsRxSet(Flags.SYN))
                    {
                        _SeqNumber = false;
                        _AckNumber = !IsRxSet(Flags.SN);
                        SendPacket(Flags.ACK | Flags.SYN, null);
                        _ProtocolState = ProtocolState.SYN_RECEIVED;
                    }
                }
            }
        }

        /// <summary>
        /// SYN_SENT: an ACK whose AN equals our sequence bit does not acknowledge our SYN and draws
        /// a RST. RST|ACK means refused. SYN|ACK establishes the link, and a bare SYN leads to
        /// SYN|ACK and SYN_RECEIVED.
        /// </summary>
        private void SynSent()
        {
            Log("B()");
            if (IsRxSet(Flags.ACK) && _SeqNumber == IsRxSet(Flags.AN))
            {
                if (!IsRxSet(Flags.RST))
                {
                    _SeqNumber = IsRxSet(Flags.AN);
                    SendPacket(Flags.RST, null);
                }
            }
            else
            {
                if (IsRxSet(Flags.RST))
                {
                    if (IsRxSet(Flags.ACK))
                    {
                        _RetransmissionTimerEnabled = false;
                        CloseConnection("Connection refused");
                    }
                }
                else
                {
                    if (IsRxSet(Flags.SYN))
                    {
                        if (IsRxSet(Flags.ACK))
                        {
                            _SeqNumber = IsRxSet(Flags.AN);
                            _AckNumber = !IsRxSet(Flags.SN);
                            // The handshake ACK is not sent here; _ReadyToSendAck makes ProcessTx
                            // send it on the next transmit pass.
                            _ReadyToSendData = true;
                            _ReadyToSendAck = true;
                            _RetransmissionTimerEnabled = false;
                            _ProtocolState = ProtocolState.ESTABLISHED;
                            _OpenCloseResetEvent.Set();
                        }
                        else
                        {
                            _SeqNumber = false;
                            _AckNumber = !IsRxSet(Flags.SN);
                            SendPacket(Flags.ACK | Flags.SYN, null);
                            _ProtocolState = ProtocolState.SYN_RECEIVED;
                        }
                    }
                }
            }
        }

        //
        // Check sequence number - if the segment is not the expected one, acknowledge it
        // unless it carries RST or FIN, and drop it
        // 
        private bool SynReceived_C1()
        {
            Log("C1()");
            // The packet is in sequence when its SN equals the expected bit in _AckNumber.
            if (_AckNumber == IsRxSet(Flags.SN))
            {
                return false;
            }

            if (!IsRxSet(Flags.RST | Flags.FIN))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.ACK, null);
            }

            return true;
        }

        //
        // Check reset, FIN, SYN, in range - If the segment isn't old, drop the segment,
        //                                   else send out any segments queued, Ack
        //
        private bool Established_C2()
        {
            Log("C2()");
            // Pure acknowledgements carry no sequence-consuming content, so they skip the sequence
            // check.
            if (!IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) && GetLength(_RxBuffer) <= 0)
            {
                return false;
            }

            // In sequence: processing continues with the later checks.
            if (_AckNumber == IsRxSet(Flags.SN))
            {
                return false;
            }

            if (IsRxSet(Flags.RST | Flags.FIN))
            {
                return true;
            }

            if (IsRxSet(Flags.SYN) && !IsRxSet(Flags.ACK))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK, null);
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection reset");
            }
            else
            {
                // An out-of-sequence packet is taken as a duplicate whose ACK was lost: it is
                // acknowledged again and dropped.
                _ReadyToSendAck = true;
            }

            return true;
        }

        //
        // Check Reset - close, or back to LISTEN
        //               
        private bool SynReceived_D1()
        {
            Log("D1()");
            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            // An active opener that gets reset while in SYN_RECEIVED gives up; a passive one goes
            // back to waiting for another SYN.
            if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _ProtocolState = ProtocolState.LISTEN;
            }

            return true;
        }

        // Check Reset - close.
        private bool Established_D2()
        {
            Log("D2()");
            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            _RetransmissionTimerEnabled = false;
            CloseConnection("Connection reset");
            return true;
        }

        // Check Reset - close.
        private bool FinWait_D3()
        {
            Log("D3()");
            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            CloseConnection("Connection closed");
            return true;
        }

        //
        // Check SYN - send Reset, close.
        //
        private bool SynReceived_E()
        {
            Log("E()");
            if (!IsRxSet(Flags.SYN))
            {
                return false;
            }

            //
            // If the SYN is in the window it is an error and send a reset.
            if (IsRxSet(Flags.ACK))
            {
                _SeqNumber = IsRxSet(Flags.AN);
            }
            else
            {
                _SeqNumber = false;
            }

            SendPacket(Flags.RST, null);
            CloseConnection("Connection reset");
            return true;
        }

        //
        // Check ACK
        //
        private bool SynReceived_F1()
        {
            Log("F1()");
            // Packets without ACK are dropped in SYN_RECEIVED.
            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }

            // An AN different from our sequence bit acknowledges our SYN|ACK, so processing goes
            // on to SynReceived_H1.
            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                return false;
            }

            if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
                CloseConnection("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
                _ProtocolState = ProtocolState.LISTEN;
            }

            return true;
        }

        //
        // Check ACK
        //
        private bool Established_F2()
        {
            Log("F2()");
            // In ESTABLISHED a packet without ACK is dropped, except a PING, which is acknowledged
            // but not passed to MessageReceived.
            if (!IsRxSet(Flags.ACK))
            {
                if (IsRxSet(Flags.SO) && PING == _RxBuffer[2])
                {
                    _AckNumber = !IsRxSet(Flags.SN);
                    _ReadyToSendAck = true;
                }
                return true;
            }

            // AN differs from our sequence bit, so the outstanding packet is acknowledged and the
            // next may go out.
            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _RetransmissionTimerEnabled = false;
                // RTT is sampled only when the packet was never resent, since with a resend the
                // ACK could belong to either send.
                if (_RetransmissionCount == 0)
                {
                    int RTT = Environment.TickCount - _RetransmissionTimer;
                    // Example: SRTT 200 and RTT 100 give 0.85 × 200 + 0.15 × 100 = 185, and RTO =
                    // 1.65 × 185 = 305, inside the 300–1000 bounds.
                    _SmoothedRoundTripTime = (int)(SRTT_SMOOTHING_FACTOR * _SmoothedRoundTripTime + (1 - SRTT_SMOOTHING_FACTOR) * RTT);
                    _RetransmissionTimeout = (int)Math.Min(RTO_UPPER_BOUND, Math.Max(RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * _SmoothedRoundTripTime));
                }
                _SeqNumber = IsRxSet(Flags.AN);
                _ReadyToSendData = true;
            }

            return(false);
        }

        //
        // Check ACK - Do Nothing
        //
        private bool FinWait_F3()
        {
            Log("F3()");
            // In the closing states only packets with ACK go further.
            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no connection every packet is answered with a reset, taking the sequence from the
        /// peer's AN when it carries ACK.
        /// </summary>
        private void ClosedState()
        {
            Log("G()");
            if (IsRxSet(Flags.ACK))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
            }
            else
            {
                _SeqNumber = false;
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK, null);
            }
        }

        /// <summary>
        /// Reached in SYN_RECEIVED after the ACK checks pass: the peer acknowledged our SYN|ACK, so
        /// Open or Accept is released.
        /// </summary>
        private void SynReceived_H1()
        {
            Log("H1()");
            _SeqNumber = IsRxSet(Flags.AN);
            _ReadyToSendData = true;
            _ProtocolState = ProtocolState.ESTABLISHED;
            _OpenCloseResetEvent.Set();
        }

        //
        // Check FIN - Close, Acknowledgement
        //
        private bool Established_H2()
        {
            Log("H2()");
            // On a peer FIN this side answers with its own FIN|ACK, which arms retransmission, and
            // waits in LAST_ACK for it to be acknowledged.
            if (!IsRxSet(Flags.FIN))
            {
                return false;
            }

            _RetransmissionTimerEnabled = false;
            _SeqNumber = IsRxSet(Flags.AN);
            _AckNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.FIN | Flags.ACK, null);
            _ProtocolState = ProtocolState.LAST_ACK;
            return(true);
        }

        //
        // Check FIN, Text - Acknowledgement 
        //
        private bool FinWait_H3()
        {
            Log("H3()");

            // Not our problem because they handled the FIN w/ data 
            if (!IsRxSet(Flags.FIN))
            {
                return true;
            }
            else 
            {
                _RetransmissionTimerEnabled = false;
                // Not sure why we care if there's data in an ackless packet
                if (GetLength(_RxBuffer) > 0)
                {
                    _SeqNumber = IsRxSet(Flags.AN);
                    _AckNumber = !IsRxSet(Flags.SN);
                    SendPacket(Flags.RST | Flags.ACK, null);
                    CloseConnection("Conection reset");
                    return true;
                }
                else 
                {
                    // The acknowledges our FIN
                    if (_SeqNumber != IsRxSet(Flags.AN))
                    {
                        Log("    Got the expected AN, starting WaitTimer");
                        // TIME_WAIT lasts twice the current retransmission timeout, after which
                        // OnWaitTimeout closes the link.
                        _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
                        _ProtocolState = ProtocolState.TIME_WAIT;
                    }
                    else
                    {
                        Log("    Got the wrong AN, entering CLOSING state");
                        _ProtocolState = ProtocolState.CLOSING;
                    }

                    _SeqNumber = IsRxSet(Flags.AN);
                    _AckNumber = !IsRxSet(Flags.SN);
                    SendPacket(Flags.ACK, null);

                    return true;
                }
            }

        }

        //
        // Check FIN - if our FIN has been acknowledged, close
        //
        private bool LastAck_H4()
        {
            Log("H4()");
            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection closed");
            }

            return true;
        }

        //
        // Check FIN - if our FIN has been acknowledged, start the TIME_WAIT
        //
        private bool Closing_H5()
        {
            Log("H5()");
            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
                _ProtocolState = ProtocolState.TIME_WAIT;
            }
            return true;
        }

        /// <summary>
        /// In TIME_WAIT a repeated FIN|ACK means our ACK was lost: it is acknowledged again and the
        /// wait timer restarts.
        /// </summary>
        private bool TimeWait_H6()
        {
            Log("H6()");
            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }
            if (!IsRxSet(Flags.FIN))
            {
                return true;
            }

            _SeqNumber = IsRxSet(Flags.AN);
            _AckNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.ACK, null);
            _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// Delivers data: the single SO byte from header byte 2, or length bytes from index 5.
        /// Accepted data is acknowledged by flipping the expected bit and flagging an ACK.
        /// </summary>
        private void SynReceived_I1()
        {
            Log("I1()");
            if (IsRxSet(Flags.SO))
            {
                _AckNumber = !IsRxSet(Flags.SN);
                _ReadyToSendAck = true;
                OnMessageReceived(_RxBuffer, 2, 1);
            }
            else
            {
                int length = GetLength(_RxBuffer);
                if (length > 0)
                {
                    _AckNumber = !IsRxSet(Flags.SN);
                    _ReadyToSendAck = true;
                    OnMessageReceived(_RxBuffer, 5, length);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, so it takes _Lock like the other callers of CloseConnection.
        /// </summary>
        private void OnWaitTimeout(object state)
        {
            Log("WaitTimeout()");

            lock (_Lock)
            {
                CloseConnection("Connection closed");
            }
        }

        /// <summary>
        /// True when any of the given bits is set, for example SO|FIN|SYN matches a packet with
        /// only FIN.
        /// </summary>
        private bool IsTxSet(Flags flags)
        {
            return (_TxBuffer[1] & (byte)flags) > 0;
        }

        private bool IsReTxSet(Flags flags)
        {
            return (_ReTxBuffer[1] & (byte)flags) > 0;
        }

        private bool IsRxSet(Flags flags)
        {
            return (_RxBuffer[1] & (byte)flags) > 0;
        }

        private void LogSent(int count)
        {
            LogValid("SENT", _TxBuffer, count);
        }

        private void LogReSent(int count)
        {
            LogValid("RE-SENT", _ReTxBuffer, count);
        }

        private void LogReceived(int count)
        {
            LogValid("RECEIVED", _RxBuffer, count);
        }

        /// <summary>
        /// Logs the direction, the decoded flag names, the frame bytes as hex and the current
        /// protocol state.
        /// </summary>
        private void LogValid(string s, byte[] buffer, int count)
        {
            Flags flags = (Flags)buffer[1];
            Log("{0} <CTL={1}> {2}, {3}", s, flags.ToString(), BitConverter.ToString(buffer, 0, count), _ProtocolState.ToString());
        }

        private void LogReceivedInvalid(int count)
        {
            Log("INVALID {0}", BitConverter.ToString(_RxBuffer, 0, count));
        }

        /// <summary>
        /// With no logger all link logging is skipped. Messages get a "Link:" prefix.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (_Logger != null)
            {
                _Logger.Log("Link:" + format, args);
            }
        }

        //
        // Events
        //
        private void OnClosed(ClosedEventArgs e)
        {
            // The delegate is copied to a local first, so a handler removed at the same moment is
            // not invoked through a null reference.
            EventHandler<ClosedEventArgs> handler = Closed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnMessageReceived(byte[] buffer, int offset, int count)
        {
            MessageReceivedEventhandler handler = MessageReceived;
            if (handler != null)
            {
                // A fresh array is handed out because _RxBuffer is reused for the next packet.
                byte[] message = new byte[count];
                Array.Copy(buffer, offset, message, 0, count);
                handler(message);
            }
        }
    }
}
