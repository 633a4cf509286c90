/*
 * Finds serial devices, opens one at 115200 baud and runs a session of two background threads: a
 * reader that cuts incoming bytes into packets and a dispatcher that raises queued events.
 * Commands go through SendCommand, which writes a packet and blocks on _responseLock until the
 * reader hands over the response whose class and command ids match, or until the timeout. Open and
 * Close swap _port and _session as a pair. Each thread keeps its own Session, so a reader ending
 * for an old port leaves a newer session's fields in place. A lost port ends the session from the
 * reader and queues a null that makes the dispatcher raise ClosedEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Telvatec.Common.Logging;
using Telvatec.Common.Serial;

namespace Telvatec.Mdm.BgApiDriver
{
    /// <summary>
    /// Driver of a Bluetooth LE dongle that speaks BGAPI over a serial port. Commands are sent one
    /// at a time and wait for their response; events are raised through NewBgApiEvent on a thread
    /// of their own, so a handler may send commands.
    /// </summary>
    public partial class BgApi
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Every entry in this directory is offered as a receiver; its full path is the port name
        /// passed to SerialPort.
        /// </summary>
        private const string SerialDevicesPath = "/dev/serial/by-id";
        /// <summary>
        /// Milliseconds SendCommand waits for a response before throwing BgApiException.
        /// </summary>
        private const int ResponseTimeout = 2000;

        public static readonly BleErrorStrings Ble_Error2String = new BleErrorStrings();

        /// <summary>
        /// Held for a whole command, so only one command is in flight and the single
        /// expected-response slot is enough.
        /// </summary>
        private readonly object _commandLock = new object();
        /// <summary>
        /// Guards _expectedResponse and _response, and is the monitor on which SendCommand waits
        /// and the reader pulses.
        /// </summary>
        private readonly object _responseLock = new object();
        private SerialPort _port;
        private Session _session;
        /// <summary>
        /// Class and command id of the command now waiting; null when none waits, so any response
        /// that arrives then is logged and dropped.
        /// </summary>
        private byte[] _expectedResponse;
        private byte[] _response;

        /// <summary>
        /// In packet mode every packet sent is preceded by one byte holding its total length.
        /// </summary>
        public bool IsPacketMode { get; set; }

        /// <summary>
        /// Raised on the events thread with decoded events, in the order their packets arrived.
        /// </summary>
        public event EventHandler<BgApiEvent> NewBgApiEvent;

        /// <summary>
        /// Raised when the open port goes away; not when Close is called.
        /// </summary>
        public event EventHandler ClosedEvent;

        /// <summary>
        /// The threads and the event queue of one opened port.
        /// </summary>
        private class Session
        {
            public readonly BlockingCollection<BgApiEvent> Events = new BlockingCollection<BgApiEvent>();
            /// <summary>
            /// Volatile because the reader thread checks it on every pass while Close and the
            /// reader itself set it.
            /// </summary>
            public volatile bool Closing;
            /// <summary>
            /// Kept so Close can wait for the reader to end.
            /// </summary>
            public Thread Reader;
        }

        private class SerialReceiver : IReceiver
        {
            public string UniqueName { get; set; }
            public string FriendlyName { get; set; }
        }

        public static IReceiver[] GetBgapiReceivers()
        {
            if (!Directory.Exists(SerialDevicesPath))
                return new IReceiver[0];

            // Ordinal sort gives the same order on every call, whatever order the file system
            // returns.
            return Directory.GetFileSystemEntries(SerialDevicesPath)
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => (IReceiver)new SerialReceiver { UniqueName = path, FriendlyName = Path.GetFileName(path) })
                .ToArray();
        }

        public static int GetNumberOfPorts()
        {
            // Lists the directory again on each call.
            return GetBgapiReceivers().Length;
        }

        /// <summary>
        /// Opens the receiver's port and checks that a BGAPI dongle answers. Returns false when the
        /// port cannot be opened or nothing answers.
        /// </summary>
        public bool Open(IReceiver receiver)
        {
            _logger.Trace("BgApi Open({0})", receiver?.UniqueName);
            // Ends any session already running before the new port is opened.
            Close();
            var port = new SerialPort(receiver.UniqueName, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 200
            };
            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                _logger.WarningException(e, "Cannot open port {0}", receiver.UniqueName);
                return false;
            }

            var session = new Session();
            _port = port;
            _session = session;
            // Both threads start before hello is sent, because its response reaches SendCommand
            // only through the reader thread.
            session.Reader = new Thread(() => ReadLoop(port, session)) { IsBackground = true, Name = "BgApi reader" };
            session.Reader.Start();
            new Thread(() => DispatchLoop(session)) { IsBackground = true, Name = "BgApi events" }.Start();

            try
            {
                // Serves as a probe: any matching response counts as success, and silence throws
                // BgApiException.
                ble_cmd_system_hello();
                return true;
            }
            catch (BgApiException e)
            {
                _logger.WarningException(e, "No BGAPI dongle answers on {0}", receiver.UniqueName);
                Close();
                return false;
            }
        }

        public void Close()
        {
            var session = _session;
            var port = _port;
            // The fields are cleared before anything else, so a command sent from now on throws
            // "port is not open" and a second Close returns at once.
            _session = null;
            _port = null;
            if (session == null)
                return;

            _logger.Trace("BgApi Close");
            session.Closing = true;
            // The dispatcher still raises the events already queued and then ends.
            session.Events.CompleteAdding();
            try
            {
                // Closing the port makes a Read in progress throw; the reader then sees Closing
                // and ends without a warning.
                port.Close();
            }
            catch (Exception e)
            {
                _logger.Debug("Error closing port: {0}", e.Message);
            }
            // The reader cannot wait for itself, so the join is skipped on its own thread.
            if (Thread.CurrentThread != session.Reader)
                session.Reader.Join(1000);
        }

        private void ReadLoop(SerialPort port, Session session)
        {
            // Bytes build up across reads, because a packet may arrive split over several reads.
            var buffer = new List<byte>();
            var chunk = new byte[256];
            while (!session.Closing)
            {
                int count;
                try
                {
                    count = port.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    // Only the 200 ms read timeout; the loop goes round to check Closing again.
                    continue;
                }
                catch (Exception e)
                {
                    if (!session.Closing)
                        _logger.Warn("BgApi port lost: {0}", e.Message);
                    break;
                }
                // A read of zero bytes is treated as the end of the port.
                if (count <= 0)
                    break;

                buffer.AddRange(chunk.Take(count));
                ParsePackets(buffer, session);
            }

            if (!session.Closing)
            {
                // The port went away: end the session as Close would, then tell the owner after
                // the events that are still queued.
                if (_session == session)
                {
                    _session = null;
                    _port = null;
                }
                session.Closing = true;
                try
                {
                    port.Close();
                }
                catch (Exception)
                {
                }
                // The null is a sentinel that DispatchLoop turns into ClosedEvent after the events
                // queued before it.
                session.Events.Add(null);
                session.Events.CompleteAdding();
            }
        }

        /// <summary>
        /// Takes every whole packet off the front of the buffer. A first byte that is neither a
        /// response nor an event of the BLE technology is dropped, to find the next packet.
        /// </summary>
        private void ParsePackets(List<byte> buffer, Session session)
        {
            // A packet has a 4-byte header: type and length-high byte, length-low byte, class id,
            // message id.
            while (buffer.Count >= 4)
            {
                // Any of bits 3 to 6 set means this byte cannot start a BLE packet, so it is
                // dropped and the next byte is tried.
                if ((buffer[0] & 0x78) != 0)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                // Eleven-bit payload length: the low 3 bits of the first byte and the whole second
                // byte. Header 0x80 0x02 0x00 0x06 gives length 2 and a 6-byte event packet.
                int length = ((buffer[0] & 0x07) << 8) | buffer[1];
                // The packet is not complete yet; its bytes stay in the buffer until later reads
                // bring the rest.
                if (buffer.Count < 4 + length)
                    return;

                var packet = buffer.Take(4 + length).ToArray();
                buffer.RemoveRange(0, 4 + length);

                // The top bit clear marks a response and set marks an event.
                if ((packet[0] & 0x80) == 0)
                {
                    lock (_responseLock)
                    {
                        if (_expectedResponse != null && _expectedResponse[0] == packet[2] && _expectedResponse[1] == packet[3])
                        {
                            // The whole packet is kept; SendCommand reads its payload from offset
                            // 4.
                            _response = packet;
                            Monitor.PulseAll(_responseLock);
                        }
                        else
                        {
                            // No command waits for this id pair, for example a response that came
                            // after its command timed out.
                            _logger.Warn("Unexpected response {0},{1}", packet[2], packet[3]);
                        }
                    }
                }
                else
                {
                    var bgEvent = DecodeEvent(packet[2], packet[3], new PayloadReader(packet));
                    // Unknown events decode to null and are skipped; the completion check keeps
                    // the queue from being fed after Close, since adding then throws
                    // InvalidOperationException.
                    if (bgEvent != null && !session.Events.IsAddingCompleted)
                        session.Events.Add(bgEvent);
                }
            }
        }

        private void DispatchLoop(Session session)
        {
            // Blocks until an event is queued and ends once adding is complete and the queue is
            // empty.
            foreach (var bgEvent in session.Events.GetConsumingEnumerable())
            {
                try
                {
                    if (bgEvent == null)
                        ClosedEvent?.Invoke(this, EventArgs.Empty);
                    else
                        NewBgApiEvent?.Invoke(this, bgEvent);
                }
                catch (Exception e)
                {
                    // A failing handler is logged and the loop goes on, so later events are still
                    // raised.
                    _logger.ErrorException(e, "Error in BgApi event handler");
                }
            }
        }

        /// <summary>
        /// Sends one command and waits for its response packet.
        /// </summary>
        private PayloadReader SendCommand(byte classId, byte commandId, byte[] payload)
        {
            lock (_commandLock)
            {
                var port = _port;
                if (port == null)
                    throw new BgApiException("BgApi port is not open");

                var packet = new List<byte>();
                if (IsPacketMode)
                    packet.Add((byte)(4 + payload.Length));
                // The header's first byte is the length's high 3 bits with type and technology
                // bits zero. A 5-byte payload gives 00 05 class command, preceded by 0x09 in
                // packet mode.
                packet.Add((byte)((payload.Length >> 8) & 0x07));
                packet.Add((byte)(payload.Length & 0xFF));
                packet.Add(classId);
                packet.Add(commandId);
                packet.AddRange(payload);

                lock (_responseLock)
                {
                    // The expected ids are set before the write, so a fast response is not dropped
                    // as unexpected.
                    _expectedResponse = new[] { classId, commandId };
                    _response = null;
                }
                try
                {
                    port.Write(packet.ToArray(), 0, packet.Count);
                }
                catch (Exception e)
                {
                    throw new BgApiException("Cannot write to BgApi port: " + e.Message);
                }

                lock (_responseLock)
                {
                    var deadline = DateTime.UtcNow.AddMilliseconds(ResponseTimeout);
                    // A loop, because Wait can return without the response being set; the deadline
                    // is worked out again each time round.
                    while (_response == null)
                    {
                        var left = deadline - DateTime.UtcNow;
                        // Monitor.Wait releases _responseLock while waiting, which lets the reader
                        // store the response and pulse.
                        if (left <= TimeSpan.Zero || !Monitor.Wait(_responseLock, left))
                        {
                            if (_response != null)
                                break;
                            // Clearing the slot makes a late response be logged as unexpected
                            // instead of matching a later command.
                            _expectedResponse = null;
                            throw new BgApiException(string.Format("Timeout waiting for response {0},{1}", classId, commandId));
                        }
                    }
                    _expectedResponse = null;
                    return new PayloadReader(_response);
                }
            }
        }

        /// <summary>
        /// Reads the little-endian fields of a packet's payload.
        /// </summary>
        private class PayloadReader
        {
            private readonly byte[] _packet;
            /// <summary>
            /// Starts after the 4-byte header, at the first payload byte.
            /// </summary>
            private int _position = 4;

            public PayloadReader(byte[] packet)
            {
                _packet = packet;
            }

            public byte U8()
            {
                // Reading past the end gives 0 instead of throwing, so a short payload fills the
                // remaining fields with zeros.
                return _position < _packet.Length ? _packet[_position++] : (byte)0;
            }

            public ushort U16()
            {
                // Little-endian, with the low byte read first because C# evaluates operands left
                // to right: bytes 0x34 0x12 give 0x1234.
                return (ushort)(U8() | (U8() << 8));
            }

            public byte[] Bytes(int count)
            {
                // The count is clamped to the bytes left, and a negative count gives an empty
                // array.
                var bytes = new byte[Math.Max(0, Math.Min(count, _packet.Length - _position))];
                Array.Copy(_packet, _position, bytes, 0, bytes.Length);
                _position += bytes.Length;
                return bytes;
            }

            public byte[] Array8()
            {
                // A one-byte length followed by that many bytes.
                return Bytes(U8());
            }

            public bd_addr Address()
            {
                return new bd_addr { Address = Bytes(6) };
            }
        }

        /// <summary>
        /// Encodes each field by its runtime type; values of any other type add nothing, which is
        /// why callers cast their ints to byte or ushort.
        /// </summary>
        private static byte[] Payload(params object[] fields)
        {
            var bytes = new List<byte>();
            foreach (var field in fields)
            {
                if (field is byte)
                    bytes.Add((byte)field);
                else if (field is ushort)
                    bytes.AddRange(BitConverter.GetBytes((ushort)field));
                else if (field is bd_addr)
                    bytes.AddRange(((bd_addr)field).Address);
                else if (field is byte[])
                {
                    // Arrays go out with a one-byte length first, the form Array8 reads back.
                    bytes.Add((byte)((byte[])field).Length);
                    bytes.AddRange((byte[])field);
                }
            }
            return bytes.ToArray();
        }
    }
}
