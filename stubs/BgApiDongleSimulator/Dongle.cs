// Stand-in for a device (stubs/): the dongle's side of BGAPI, see Program.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BgApiDongleSimulator
{
    public class Dongle
    {
        private const ushort Success = 0, WrongState = 0x0181, CommandNotRecognized = 0x0184, NotConnected = 0x0186;
        private const ushort InvalidHandle = 0x0401, WriteNotPermitted = 0x0403, AttributeNotFound = 0x040A;
        private const ushort ConnectionTimeout = 0x0208, RemoteUserTerminated = 0x0213, LocalHostTerminated = 0x0216;

        private readonly object _lock = new object();
        private readonly bool _packetMode;
        private readonly Stream _fromHost;
        private readonly Stream _toHost;
        private readonly byte[] _address = { 0xD0, 0x00, 0x00, 0x80, 0x07, 0x00 };
        private bool _discovering;
        private Transmitter _pendingConnect;
        // Stands for a connect to an address that no transmitter has: it never completes.
        private readonly Transmitter _unknown = new Transmitter(new[] { "000000000000", "measurement", "-", "-", "-", "0", "-" }) { InRange = false };

        public readonly List<Transmitter> Transmitters = new List<Transmitter>();

        public Dongle(string transmitterFile, bool packetMode, Stream fromHost, Stream toHost)
        {
            _packetMode = packetMode;
            _fromHost = fromHost;
            _toHost = toHost;
            foreach (var line in File.ReadAllLines(transmitterFile))
            {
                var columns = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length == 0 || columns[0].StartsWith("#"))
                    continue;
                if (columns[0].Equals("dongle", StringComparison.OrdinalIgnoreCase))
                    _address = Transmitter.ParseAddress(columns[1]);
                else
                    Transmitters.Add(new Transmitter(columns));
            }
        }

        public string AddressText
        {
            get { return string.Concat(_address.Reverse().Select(b => b.ToString("X2"))); }
        }

        #region Host side

        /// <summary>
        /// Reads the host's commands and answers each; ends the program when the host side closes.
        /// </summary>
        public void ReadHost()
        {
            try
            {
                while (true)
                {
                    if (_packetMode)
                        ReadExactly(1);
                    var header = ReadExactly(4);
                    var payload = ReadExactly(((header[0] & 0x07) << 8) | header[1]);
                    lock (_lock)
                    {
                        HandleCommand(header[2], header[3], new Reader(payload));
                    }
                }
            }
            catch (EndOfStreamException)
            {
                Environment.Exit(0);
            }
        }

        private byte[] ReadExactly(int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = _fromHost.Read(bytes, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return bytes;
        }

        private void Send(bool isEvent, byte classId, byte id, params object[] fields)
        {
            var payload = new List<byte>();
            foreach (var field in fields)
            {
                if (field is byte) payload.Add((byte)field);
                else if (field is ushort) payload.AddRange(BitConverter.GetBytes((ushort)field));
                else if (field is byte[]) payload.AddRange((byte[])field); // fixed length (address)
                else if (field is List<byte>) { payload.Add((byte)((List<byte>)field).Count); payload.AddRange((List<byte>)field); }
            }
            var packet = new List<byte> { (byte)((isEvent ? 0x80 : 0) | ((payload.Count >> 8) & 0x07)), (byte)payload.Count, classId, id };
            packet.AddRange(payload);
            lock (_toHost)
            {
                _toHost.Write(packet.ToArray(), 0, packet.Count);
                _toHost.Flush();
            }
        }

        private void Respond(byte classId, byte id, params object[] fields)
        {
            Send(false, classId, id, fields);
        }

        private void Event(byte classId, byte id, params object[] fields)
        {
            Send(true, classId, id, fields);
        }

        private static List<byte> Array8(byte[] bytes)
        {
            return new List<byte>(bytes);
        }

        private class Reader
        {
            private readonly byte[] _bytes;
            private int _position;

            public Reader(byte[] bytes)
            {
                _bytes = bytes;
            }

            public byte U8()
            {
                return _bytes[_position++];
            }

            public ushort U16()
            {
                return (ushort)(U8() | (U8() << 8));
            }

            public byte[] Bytes(int count)
            {
                var bytes = _bytes.Skip(_position).Take(count).ToArray();
                _position += count;
                return bytes;
            }
        }

        private Transmitter Connected(byte connection)
        {
            return Transmitters.FirstOrDefault(t => t.Connection == connection);
        }

        private void HandleCommand(byte classId, byte id, Reader r)
        {
            switch ((classId << 8) | id)
            {
                case 0x0001: // system_hello
                    Respond(0, 1);
                    break;
                case 0x0002: // system_address_get
                    Respond(0, 2, _address);
                    break;
                case 0x0300: // connection_disconnect
                {
                    var connection = r.U8();
                    var t = Connected(connection);
                    Respond(3, 0, connection, t == null ? NotConnected : Success);
                    if (t != null)
                        Disconnect(t, LocalHostTerminated);
                    break;
                }
                case 0x0401: // attclient_read_by_group_type
                case 0x0402: // attclient_read_by_type
                    ReadByType(id, r.U8(), r.U16(), r.U16(), r.Bytes(r.U8()));
                    break;
                case 0x0404: // attclient_read_by_handle
                    ReadByHandle(r.U8(), r.U16());
                    break;
                case 0x0405: // attclient_attribute_write
                    Write(r.U8(), r.U16(), r.Bytes(r.U8()));
                    break;
                case 0x0602: // gap_discover
                    // The discover mode byte is read and dropped. Every transmitter that is on, in
                    // range and not connected advertises whatever the mode, whereas a BGAPI dongle
                    // filters the reported devices by the limited, generic or observation mode.
                    r.U8();
                    var busy = _discovering || _pendingConnect != null;
                    _discovering = true;
                    Respond(6, 2, busy ? WrongState : Success);
                    break;
                case 0x0603: // gap_connect_direct
                    // Only the six address bytes are read. The address type, connection interval,
                    // timeout and latency go unread, and the connection event always reports the
                    // fixed values in TryConnect, whereas a BGAPI dongle connects with the
                    // requested parameters and reports those.
                    ConnectDirect(r.Bytes(6));
                    break;
                case 0x0604: // gap_end_procedure
                    _discovering = false;
                    _pendingConnect = null;
                    Respond(6, 4, Success);
                    break;
                case 0x0607: // gap_set_scan_parameters
                    // The scan interval, window and active flag are not read, and this stub
                    // answers success for any values, whereas a BGAPI dongle applies them to its
                    // scanning.
                    Respond(6, 7, Success);
                    break;
                default:
                    Event(0, 6, CommandNotRecognized); // system_protocol_error
                    break;
            }
        }

        private void ConnectDirect(byte[] address)
        {
            var busy = _pendingConnect != null;
            Respond(6, 3, busy ? WrongState : Success, (byte)FreeHandle());
            if (busy)
                return;
            _discovering = false;
            _pendingConnect = Transmitters.FirstOrDefault(t => t.Address.SequenceEqual(address)) ?? _unknown;
            TryConnect();
        }

        /// <summary>
        /// Completes the pending connect once its transmitter is on and in range.
        /// </summary>
        private void TryConnect()
        {
            var t = _pendingConnect;
            if (t == null || !t.On || !t.InRange || t.Connection >= 0)
                return;
            _pendingConnect = null;
            t.Connection = FreeHandle();
            Console.WriteLine("{0} connected ({1})", t.Serial, t.Connection);
            // flags 0x05: connected, connection completed
            Event(3, 0, (byte)t.Connection, (byte)0x05, t.Address, (byte)0, (ushort)0x0020, (ushort)0x01A4, (ushort)0x0032, (byte)0xFF);
        }

        private int FreeHandle()
        {
            return Enumerable.Range(0, 8).First(h => Transmitters.All(t => t.Connection != h));
        }

        private void Disconnect(Transmitter t, ushort reason)
        {
            var connection = (byte)t.Connection;
            t.Connection = -1;
            t.IndicationsOn = false;
            Console.WriteLine("{0} disconnected", t.Serial);
            Event(3, 4, connection, reason);
        }

        private void ReadByType(byte procedure, byte connection, ushort start, ushort end, byte[] uuid)
        {
            var t = Connected(connection);
            Respond(4, procedure, connection, t == null ? NotConnected : Success);
            if (t == null)
                return;
            // Only two-byte type UUIDs are matched here. A 128-bit UUID gives type 0, which finds
            // no attribute, whereas a BGAPI dongle also searches by 128-bit types.
            var type = (ushort)(uuid.Length == 2 ? uuid[0] | (uuid[1] << 8) : 0);
            var found = t.Attributes.Where(a => a.Handle >= start && a.Handle <= end && a.Type == type && type != 0).ToList();
            foreach (var a in found)
            {
                if (procedure == 1)
                    Event(4, 2, connection, a.Handle, a.GroupEnd, Array8(a.Value)); // group_found
                else
                    Event(4, 5, connection, a.Handle, (byte)3, Array8(a.Value)); // attribute_value
            }
            Event(4, 1, connection, found.Count > 0 ? Success : AttributeNotFound, end); // procedure_completed
        }

        private void ReadByHandle(byte connection, ushort handle)
        {
            var t = Connected(connection);
            Respond(4, 4, connection, t == null ? NotConnected : Success);
            if (t == null)
                return;
            var a = t.Attributes.FirstOrDefault(x => x.Handle == handle);
            if (a == null)
                Event(4, 1, connection, InvalidHandle, handle);
            else
                Event(4, 5, connection, handle, (byte)0, Array8(a.Value));
        }

        private void Write(byte connection, ushort handle, byte[] data)
        {
            var t = Connected(connection);
            Respond(4, 5, connection, t == null ? NotConnected : Success);
            if (t == null)
                return;
            var a = t.Attributes.FirstOrDefault(x => x.Handle == handle && (x.Type == 0 || x.Type == 0x2902));
            if (a == null)
            {
                Event(4, 1, connection, WriteNotPermitted, handle);
                return;
            }
            Event(4, 1, connection, Success, handle);
            var code = data.Length > 0 ? data[0] : 0;
            switch (a.Type == 0x2902 ? "configuration" : a.Name)
            {
                case "configuration":
                    a.Value = data;
                    t.IndicationsOn = (code & 0x02) != 0;
                    Console.WriteLine("{0} indications {1}", t.Serial, t.IndicationsOn ? "on" : "off");
                    break;
                case "RequestData":
                    if (code == 5)
                    {
                        Console.WriteLine("{0} SHUTDOWN", t.Serial);
                        t.On = false;
                        Disconnect(t, RemoteUserTerminated);
                    }
                    else
                    {
                        Console.WriteLine("{0} REQUEST LED {1}", t.Serial, code);
                        Indicate(t, t.MeasuredValue);
                    }
                    break;
                case "AcknowledgeData":
                    Console.WriteLine("{0} ACK LED {1}", t.Serial, code);
                    break;
                case "WriteData":
                    Console.WriteLine("{0} UART {1}", t.Serial, Encoding.UTF8.GetString(data));
                    break;
                default:
                    a.Value = data;
                    Console.WriteLine("{0} WRITE {1} = {2}", t.Serial, a.Name, BitConverter.ToString(data));
                    break;
            }
        }

        private void Indicate(Transmitter t, string text)
        {
            if (t.Connection < 0 || !t.IndicationsOn)
            {
                Console.WriteLine("{0} cannot send {1}: {2}", t.Serial, text, t.Connection < 0 ? "not connected" : "indications off");
                return;
            }
            Console.WriteLine("{0} SEND {1}", t.Serial, text);
            Event(4, 5, (byte)t.Connection, t.Value("ReadData").Handle, (byte)2, Array8(Encoding.GetEncoding(1252).GetBytes(text)));
        }

        /// <summary>
        /// While the dongle discovers, each transmitter that is on, in range and not connected
        /// advertises every 300 ms.
        /// </summary>
        public void Advertise()
        {
            while (true)
            {
                Thread.Sleep(300);
                lock (_lock)
                {
                    if (!_discovering)
                        continue;
                    foreach (var t in Transmitters.Where(x => x.On && x.InRange && x.Connection < 0))
                        Event(6, 0, (byte)0xC4, (byte)0, t.Address, (byte)0, (byte)0xFF, Array8(t.Advertisement()));
                }
            }
        }

        #endregion

        #region Terminal side

        /// <summary>
        /// value ADDR [TEXT]: the transmitter measures and sends its value, or TEXT once (\r and \n
        /// in it stand for CR and LF); press ADDR: press a request
        /// transmitter; settings ADDR: send "SettingsAssigned"; out ADDR / in ADDR: leave or come
        /// back into range (in also switches a shut-down transmitter on); list.
        /// </summary>
        public void Command(string line)
        {
            var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            lock (_lock)
            {
                var t = words.Length > 1 ? Transmitters.FirstOrDefault(x => x.Serial.Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
                switch (words[0].ToLowerInvariant())
                {
                    case "list":
                        foreach (var x in Transmitters)
                            Console.WriteLine("{0} {1} {2}{3}{4}", x.Serial, x.IsRequest ? "request" : "measurement",
                                x.On ? "on" : "off", x.InRange ? "" : " out of range", x.Connection >= 0 ? " connected" : "");
                        return;
                    case "value":
                        if (t == null) break;
                        Indicate(t, words.Length > 2 ? words[2].Replace("\\r", "\r").Replace("\\n", "\n") : t.MeasuredValue);
                        return;
                    case "settings":
                        if (t == null) break;
                        Indicate(t, "SettingsAssigned");
                        return;
                    case "press":
                        if (t == null || !t.IsRequest) break;
                        t.RequestNumber++;
                        Console.WriteLine("{0} request {1}", t.Serial, t.RequestNumber);
                        return;
                    case "out":
                        if (t == null) break;
                        t.InRange = false;
                        if (t.Connection >= 0)
                            Disconnect(t, ConnectionTimeout);
                        Console.WriteLine("{0} out of range", t.Serial);
                        return;
                    case "in":
                        if (t == null) break;
                        t.InRange = true;
                        t.On = true;
                        Console.WriteLine("{0} in range", t.Serial);
                        TryConnect();
                        return;
                }
            }
            Console.WriteLine("unknown command or transmitter: {0}", line);
        }

        #endregion
    }
}
