/*
 * Runs the BgApi driver against a peer whose every byte the test scripts. socat links two pseudo
 * terminals in a temporary folder; the driver opens the host end through this class, which is the
 * IReceiver handed to Open, and the test reads and writes the other end with a SerialPort. Each
 * test first calls Open, whose peer task answers the hello. It then starts a second peer task that
 * checks the command bytes and sends the reply and events, while the test thread blocks in the
 * driver call. Driver events and close notifications are collected in fields for the asserts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvatec.Common.Serial;
using Telvatec.Mdm.BgApiDriver;
using Xunit;

namespace Telvatec.Tests
{
    /// <summary>
    /// The driver against a scripted peer on the other end of a pseudo terminal pair.
    /// </summary>
    public sealed class BgApiTests : IDisposable, IReceiver
    {
        /// <summary>
        /// A new name for each instance, so the terminal links of one test never meet those of
        /// another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process _socat;
        private readonly SerialPort _peer;
        private readonly BgApi _bgApi = new BgApi();
        private readonly ConcurrentQueue<BgApiEvent> _events = new ConcurrentQueue<BgApiEvent>();
        /// <summary>
        /// Counts ClosedEvent raises. It is changed only with Interlocked and read by polling in
        /// the tests.
        /// </summary>
        private int _closed;

        /// <summary>
        /// The host end's link path, which the driver reaches through this object.
        /// </summary>
        public string UniqueName { get { return _dir + "/host"; } }
        public string FriendlyName { get { return "host"; } }

        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own socat process and terminal
        /// pair. The peer port must not be opened until Wait.Until has seen both links appear.
        /// ReadTimeout makes Receive throw after 5 s instead of hanging when the driver sends too
        /// little.
        /// </summary>
        public BgApiTests()
        {
            Directory.CreateDirectory(_dir);
            _socat = Process.Start(new ProcessStartInfo("socat", string.Format("PTY,link={0}/host,raw,echo=0 PTY,link={0}/peer,raw,echo=0", _dir)) { UseShellExecute = false });
            Assert.True(Wait.Until(() => File.Exists(_dir + "/host") && File.Exists(_dir + "/peer")));
            _peer = new SerialPort(_dir + "/peer") { ReadTimeout = 5000 };
            _peer.Open();
            _bgApi.NewBgApiEvent += (s, e) => _events.Enqueue(e);
            _bgApi.ClosedEvent += (s, e) => Interlocked.Increment(ref _closed);
        }

        /// <summary>
        /// A test may already have killed socat, hence the HasExited check.
        /// </summary>
        public void Dispose()
        {
            _bgApi.Close();
            if (!_socat.HasExited)
                _socat.Kill();
            _peer.Close();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// SerialPort.Read can return fewer bytes than asked for, so this loops until count bytes
        /// have arrived.
        /// </summary>
        private byte[] Receive(int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
                read += _peer.Read(bytes, read, count - read);
            return bytes;
        }

        private void Send(params byte[] bytes)
        {
            _peer.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Opens the driver while the peer answers the hello it expects.
        /// </summary>
        private void Open(byte[] expectedHello)
        {
            // Open blocks until its hello is answered, so the peer side has to run on another
            // task. peer.Wait comes before the assert, so an assert failing inside the task fails
            // this test.
            var peer = Task.Run(() =>
            {
                Assert.Equal(expectedHello, Receive(expectedHello.Length));
                Send(0x00, 0x00, 0x00, 0x01);
            });
            var opened = _bgApi.Open(this);
            peer.Wait();
            Assert.True(opened);
        }

        [Fact]
        public void UartModeSendsBarePacketsAndReadsSplitResponsesAndEventsBetween()
        {
            // The expected command has payload length 3 in its second byte, for connection 2 and
            // handle 0x002A sent low byte first.
            Open(new byte[] { 0x00, 0x00, 0x00, 0x01 });
            var peer = Task.Run(() =>
            {
                Assert.Equal(new byte[] { 0x00, 0x03, 0x04, 0x04, 0x02, 0x2A, 0x00 }, Receive(7));
                // An event arrives before the response and must be queued as an event, not taken
                // as the answer. The pause splits the response across reads, so the driver has to
                // join the parts; its last two bytes, 81 01, give result 0x0181.
                Send(0x80, 0x03, 0x03, 0x04, 0x02, 0x13, 0x02);       // connection_disconnected
                Send(0x00, 0x03, 0x04, 0x04, 0x02);                   // response, first part
                Thread.Sleep(100);
                Send(0x81, 0x01);                                     // rest of the response
                Send(0x80, 0x06, 0x04, 0x05, 0x02, 0x2A, 0x00, 0x02, 0x01, 0x41); // attribute_value
            });
            var response = _bgApi.ble_cmd_attclient_read_by_handle(2, 0x2A);
            peer.Wait();
            Assert.Equal(0x0181, response.result);
            Assert.Equal("Device in Wrong State", BgApi.Ble_Error2String[response.result]);
            // A code with no entry gives text starting with "Unknown" rather than throwing.
            Assert.StartsWith("Unknown", BgApi.Ble_Error2String[0x7777]);
            // Events are delivered apart from the command call, so the test polls; the queue keeps
            // arrival order, disconnected first.
            Assert.True(Wait.Until(() => _events.Count == 2, 5000));
            var disconnected = (BgApi.ble_msg_connection_disconnected_evt_t)_events.First();
            Assert.Equal(2, disconnected.connection);
            Assert.Equal(0x0213, disconnected.reason);
            var value = (BgApi.ble_msg_attclient_attribute_value_evt_t)_events.Last();
            Assert.Equal(0x2A, value.atthandle);
            Assert.Equal(new byte[] { 0x41 }, value.value);
        }

        [Fact]
        public void PacketModePrefixesTheLengthAndDecodesTheAddress()
        {
            // Set before Open, because the hello is already sent with the prefix: 04 is the count
            // of the four packet bytes after it.
            _bgApi.IsPacketMode = true;
            Open(new byte[] { 0x04, 0x00, 0x00, 0x00, 0x01 });
            var peer = Task.Run(() =>
            {
                Assert.Equal(new byte[] { 0x04, 0x00, 0x00, 0x00, 0x02 }, Receive(5));
                // The reply has no prefix. Its six payload bytes D0 00 00 80 07 00 are the address
                // low byte first, so ToString shows them reversed: 0007800000D0.
                Send(0x00, 0x06, 0x00, 0x02, 0xD0, 0x00, 0x00, 0x80, 0x07, 0x00);
            });
            Assert.Equal("0007800000D0", _bgApi.ble_cmd_system_address_get().address.ToString());
            peer.Wait();
        }

        [Fact]
        public void UnansweredCommandTimesOutAndLostPortIsReported()
        {
            Open(new byte[] { 0x00, 0x00, 0x00, 0x01 });
            // Nothing answers, so the command has to end in BgApiException. Killing socat then
            // removes the terminal under the open driver, which must raise ClosedEvent exactly
            // once and reject later commands.
            Assert.Throws<BgApiException>(() => _bgApi.ble_cmd_gap_end_procedure());
            _socat.Kill();
            Assert.True(Wait.Until(() => _closed == 1, 5000));
            Assert.Throws<BgApiException>(() => _bgApi.ble_cmd_system_hello());
        }

        [Fact]
        public void OpenFailsWhenNoDongleAnswers()
        {
            // No peer task answers the hello, so Open returns false, and a failed open raises no
            // ClosedEvent.
            Assert.False(_bgApi.Open(this));
            Assert.Equal(0, _closed);
        }
    }
}
