/*
 * Simulates a connection inside one process. A server stream's Accept registers a Socket under its
 * host name in a static table. A client stream's Open with the same host takes that socket, marks
 * it connected and removes it from the table. The socket holds two ring buffers, and each side
 * reads the buffer the other side writes. Writing raises DataReceived, which the reading side
 * passes on through the base OnDataReceived. Accept must come before Open; until then Open does
 * nothing and the client stays closed.
 */
using System;
using System.Collections.Generic;

namespace Mirotix.Platform.ProtoMan
{
    public class SimulatedStream : Stream
    {
        private string m_host;
        private Mode m_mode;
        /// <summary>
        /// Shared by all instances and guarded by locking the dictionary itself; it holds only
        /// servers that no client has claimed yet.
        /// </summary>
        private static Dictionary<string, Socket> m_discoverable = new Dictionary<string, Socket>();
        private Socket m_socket;
        private bool m_connecting;

        public SimulatedStream(ConnectionParameters connectionParameters)
        {
            // Host is required, so a connection string without it throws ArgumentException.
            m_host = connectionParameters.GetString("Host", false, null);
        }

        public static List<string> GetDiscoverableHosts()
        {
            lock (m_discoverable)
            {
                return new List<string>(m_discoverable.Keys);
            }
        }

        /// <summary>
        /// If another server has already registered the same host, this stream gets no socket and
        /// stays closed. A server is not open until a client connects, so calling Accept again
        /// before that runs the body again and finds its own entry.
        /// </summary>
        public override void Accept()
        {
            if (IsOpen()) { return; }

            m_mode = Mode.Server;
            Tag = "Server";
            lock (m_discoverable)
            {
                if (!m_discoverable.ContainsKey(m_host))
                {
                    m_socket = new Socket();
                    m_discoverable.Add(m_host, m_socket);
                    m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
                }
            }
        }

        /// <summary>
        /// With no server waiting on the host, TryGetValue sets m_socket to null, so the stream
        /// stays closed without an error.
        /// </summary>
        public override void Open()
        {
            if (IsOpen()) { return; }

            m_mode = Mode.Client;
            Tag = "Client";
            lock (m_discoverable)
            {
                if (m_discoverable.TryGetValue(m_host, out m_socket))
                {
                    m_connecting = false;
                    m_socket.Connect();
                    m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
                    // Removing the entry pairs each server socket with at most one client and
                    // takes it out of discovery.
                    m_discoverable.Remove(m_host);
                }
            }
        }

        private void OnDataReceived(object sender, EventArgs args)
        {
            OnDataReceived(args);
        }

        public override bool IsOpen()
        {
            return (m_socket != null && m_socket.Connected());
        }

        public override void Close()
        {
            if (m_connecting)
            {
                m_connecting = false;
            }
            if (m_socket != null)
            {
                // Unsubscribing stops the other side's writes from reaching this stream. The
                // socket's connected flag is not cleared, so the peer still reports IsOpen.
                m_socket.GetReadStream(m_mode).DataReceived -= OnDataReceived;
                if (m_mode == Mode.Server)
                {
                    lock (m_discoverable)
                    {
                        Socket waiting;
                        // Compared by reference, so an entry that a different server registered
                        // under the same host is left alone.
                        if (m_discoverable.TryGetValue(m_host, out waiting) && waiting == m_socket)
                        {
                            m_discoverable.Remove(m_host);
                        }
                    }
                }
            }
            m_socket = null;
            // Raised even when the stream was never opened.
            OnClosed(EventArgs.Empty);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A server waiting in Accept has nothing to read until a client connects.
            if (m_socket != null && !m_socket.Connected()) { return 0; }
            if (!IsOpen()) { throw new InvalidOperationException("Attempted to write to a closed connection."); }

            try
            {
                int read = m_socket.GetReadStream(m_mode).Read(buffer, offset, count);
                Log("Read {0} bytes", read);
                return read;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as 0 bytes read, not thrown.
                Log("Error reading data - '{0}'", e.Message);
            }
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen()) { throw new InvalidOperationException("Attempted to write to a closed connection."); }

            try
            {
                m_socket.GetWriteStream(m_mode).Write(buffer, offset, count);
                Log("Write {0}", count);
            }
            catch (Exception e)
            {
                // Write errors are logged and swallowed, so the caller sees no exception.
                Log("Error writing data - '{0}'", e.Message);
            }
        }

        /// <summary>
        /// One direction of a socket; Write and Read lock the ring buffer, and the event is raised
        /// after the lock is released.
        /// </summary>
        private class RingBufferStream
        {
            private RingBuffer<byte> m_buffer = new RingBuffer<byte>();

            public event EventHandler DataReceived;

            public int Count { get { return m_buffer.Count; } }

            public void Write(byte[] buffer, int offset, int count)
            {
                lock (m_buffer)
                {
                    m_buffer.WriteFrom(buffer, offset, count);
                }
                EventHandler handler = DataReceived;
                if (handler != null) { DataReceived(this, EventArgs.Empty); }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                int read;
                lock (m_buffer)
                {
                    read = m_buffer.ReadTo(buffer, offset, count);
                }
                return read;
            }
        }

        /// <summary>
        /// Joins the two directions; GetReadStream and GetWriteStream swap them by mode, so one
        /// side's write stream is the other side's read stream.
        /// </summary>
        private class Socket
        {
            private RingBufferStream m_upStream = new RingBufferStream();
            private RingBufferStream m_downStream = new RingBufferStream();
            private bool m_connected;

            public bool Connected()
            {
                return m_connected;
            }

            public void Connect()
            {
                m_connected = true;
            }

            public RingBufferStream GetReadStream(Mode mode)
            {
                return (mode == Mode.Client) ? m_downStream : m_upStream;
            }

            public RingBufferStream GetWriteStream(Mode mode)
            {
                return (mode == Mode.Client) ? m_upStream : m_downStream;
            }
        }

        private enum Mode
        {
            Server = 0,
            Client = 1
        }
    }
}
