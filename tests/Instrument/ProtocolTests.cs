/*
 * Tests exercise the request/reply protocol over an in-process simulated stream. A server created
 * for a named host accepts on a background task, WaitForHost polls until the host is listed, and a
 * client then opens it; each test uses its own host name. Tests cover a request round trip, an
 * error reply, refusal of a device reporting another core version, closing unpaired streams, a
 * reply sent with no request pending, and the CRC class.
 */
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IVACore.ProtoMan;
using IVAApp.Tests.DeviceStandIn;
using Mirotix.Platform.ProtoMan;
using Xunit;

namespace IVAApp.Tests.Instrument
{
    [Collection("Instrument")]
    public class ProtocolTests
    {
        /// <summary>
        /// Registers the simulated factory only if none is registered, so tests can run in any
        /// order. It then polls up to 400 times at 5 ms, about two seconds, and returns without
        /// error whether or not the host shows up.
        /// </summary>
        private static void WaitForHost(string host)
        {
            if (ProtoManFactory.GetStreamFactory("simulated") == null)
                ProtoManFactory.AddStreamFactory(new SimulatedStreamFactory());
            for (int i = 0; i < 400 && !SimulatedStream.GetDiscoverableHosts().Contains(host); i++)
                Thread.Sleep(5);
        }

        [Fact]
        public void ClientAndDeviceExchangeRequestsAndRepliesThroughCoreAndLink()
        {
            var device = ProtoManFactory.CreateServer<ProtoManDevice>("Stream=simulated;Host=tinstr-device");
            device.SerialNumber = "SM0000000042";
            // Accept blocks until a client connects, so it runs on a task that is waited on only
            // after Open.
            var accept = Task.Run(() => device.Accept());
            WaitForHost("tinstr-device");
            var client = ProtoManFactory.CreateClient("Stream=simulated;Host=tinstr-device");
            try
            {
                Assert.True(client.VersionInfo.IsCompatibleWith(client.Open()));
                Assert.True(accept.Wait(5000));
                Assert.Equal("SM0000000042", client.GetSerialNumber());
                client.SetSerialNumber("SM0000000043");
                Assert.Equal("SM0000000043", device.SerialNumber);
                // an error reply comes back as the request's exception and leaves the link usable
                Assert.Equal(ProtoManException.ExceptionType.InvalidOperation, Assert.Throws<ProtoManException>(() => client.SetupTransometerTx(10, 15)).Type);
                Assert.Equal("SM0000000043", client.GetSerialNumber());
            }
            finally
            {
                client.Close();
            }
            Assert.False(client.IsOpen());
        }

        [Fact]
        public void ADeviceOfAnotherProtocolCoreIsRefused()
        {
            // a device whose link answers the version probe (0xA5) as ProtoMan core 3
            var old = new SimulatedStream(new ConnectionParameters("Host=tinstr-old"));
            // Answers each 0xA5 byte read with the single byte 0x80 | 3, which is 0x83, the value
            // the exception below carries.
            old.DataReceived += (s, e) =>
            {
                var buffer = new byte[64];
                int count = old.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < count; i++)
                    if (buffer[i] == 0xA5) old.Write(new byte[] { 0x80 | 3 }, 0, 1);
            };
            old.Accept();
            WaitForHost("tinstr-old");
            var client = ProtoManFactory.CreateClient("Stream=simulated;Host=tinstr-old");
            Assert.Equal(0x83, Assert.Throws<VersionException>(() => client.Open()).Version);
            Assert.False(client.IsOpen());
            // closing the refused client, or a server that no client reached, is safe and withdraws the host
            client.Close();
            // A stream opened and closed with no peer, then a server closed before any client;
            // only the second one's host is checked.
            var unpaired = new SimulatedStream(new ConnectionParameters("Host=tinstr-none"));
            unpaired.Open();
            unpaired.Close();
            var server = new SimulatedStream(new ConnectionParameters("Host=tinstr-closed"));
            server.Accept();
            server.Close();
            Assert.DoesNotContain("tinstr-closed", SimulatedStream.GetDiscoverableHosts());
        }

        private class StrayReplyDevice : ProtoManDevice
        {
            /// <summary>
            /// Sends a serial-number reply while no request is pending.
            /// </summary>
            public void SendStraySerialNumber(string serial) { GetSerialNumberReturn(serial); }
        }

        [Fact]
        public void AStrayReplyIsReportedOnceAndTheNextRequestWaitsForItsOwnReply()
        {
            var device = ProtoManFactory.CreateServer<StrayReplyDevice>("Stream=simulated;Host=tinstr-stray");
            var accept = Task.Run(() => device.Accept());
            WaitForHost("tinstr-stray");
            var client = ProtoManFactory.CreateClient("Stream=simulated;Host=tinstr-stray");
            try
            {
                client.Open();
                Assert.True(accept.Wait(5000));
                Assert.Equal("iVA-SIM-0", client.GetPartNumber());
                device.SendStraySerialNumber("STRAY");
                // Gives the stray reply time to arrive before the next request.
                Thread.Sleep(500);
                // The first request after the stray reply fails with some exception; the one after
                // it gets its own reply.
                Assert.ThrowsAny<System.Exception>(() => client.GetPartNumber());
                Assert.Equal("iVA-SIM-0", client.GetPartNumber());
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void Crc64TellsANonZeroBlockFromZeros()
        {
            // Only asserts that two nine-byte blocks give different checksums.
            var zeros = new Gardezo.IVACore.CRC64();
            zeros.Update(new byte[9], 9);
            var block = new Gardezo.IVACore.CRC64();
            block.Update(new byte[] { 0xEA, 0xA5, 0xDA, 0x8D, 0x18, 0x41, 0x14, 0x01, 0x00 }, 9);
            Assert.NotEqual(zeros.CRC, block.CRC);
        }
    }
}
