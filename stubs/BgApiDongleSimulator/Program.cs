// Stand-in for a device (stubs/): plays the Bluetooth LE USB dongle and the transmitters listed in
// a file, speaking BGAPI from the dongle's side. The BGAPI stream is on file descriptors 3 (from
// the host) and 4 (to the host), as socat's EXEC hands them over (see start-dongle.sh); standard
// input takes the commands of a person at the transmitters, standard output tells what they got.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BgApiDongleSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: BgApiDongleSimulator.exe TRANSMITTER-FILE [--packet] [--hold TERMINAL]");
                return 2;
            }
            var dongle = new Dongle(args[0], args.Contains("--packet"),
                new FileStream("/proc/self/fd/3", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1),
                new FileStream("/proc/self/fd/4", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1));
            // Holding the terminal open keeps socat running while the host closes and reopens the
            // port, as a real dongle stays plugged in.
            var hold = Array.IndexOf(args, "--hold");
            var held = hold > 0 ? new FileStream(args[hold + 1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1) : null;
            new Thread(dongle.ReadHost) { IsBackground = true }.Start();
            new Thread(dongle.Advertise) { IsBackground = true }.Start();
            Console.WriteLine("dongle {0} ready, {1} transmitters", dongle.AddressText, dongle.Transmitters.Count);
            string line;
            while ((line = Console.ReadLine()) != null)
                dongle.Command(line.Trim());
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(held);
            return 0;
        }
    }

    /// <summary>
    /// One attribute of a transmitter's GATT database.
    /// </summary>
    public class Attribute
    {
        public ushort Handle;
        public ushort Type; // 0x2800 service, 0x2803 declaration, 0x2902 configuration, 0 value
        public string Name;
        public byte[] Value;
        public ushort GroupEnd;
    }

    public class Transmitter
    {
        private static readonly byte[] MeasurementService = { 0x45, 0x3D, 0x70, 0xA3, 0x05, 0x68, 0xCC, 0x9F, 0x0A, 0x41, 0x0F, 0x9B, 0x48, 0x7C, 0x98, 0xF9 };
        private static readonly byte[] RequestService = { 0xFC, 0xEA, 0x1D, 0x6D, 0x6E, 0xB6, 0xC8, 0x82, 0x6C, 0x47, 0x4C, 0x97, 0x2E, 0x6C, 0xC5, 0x0D };

        public string Serial;
        public byte[] Address; // least significant byte first, as on the air
        public bool IsRequest;
        public string MeasuredValue;
        public bool InRange = true;
        public bool On = true;
        public int Connection = -1;
        public bool IndicationsOn;
        public short RequestNumber;
        public readonly List<Attribute> Attributes = new List<Attribute>();

        public Transmitter(string[] columns)
        {
            Serial = columns[0].ToUpperInvariant();
            Address = ParseAddress(Serial);
            IsRequest = columns[1].Equals("request", StringComparison.OrdinalIgnoreCase);
            MeasuredValue = columns[6];
            var text = new Func<string, byte[]>(Encoding.UTF8.GetBytes);

            AddService(new byte[] { 0x00, 0x18 });
            AddCharacteristic("DeviceName", new byte[] { 0x2A, 0x00 }, text("blue-DAT"));
            AddService(IsRequest ? RequestService : MeasurementService);
            AddCharacteristic("ManufacturerName", new byte[] { 0x2A, 0x29 }, text("Simulated"));
            AddCharacteristic("ModelNumber", new byte[] { 0x2A, 0x24 }, text(columns[3]));
            AddCharacteristic("SerialNumberS", new byte[] { 0x2A, 0x25 }, text(Serial));
            AddCharacteristic("HardwareRevision", new byte[] { 0x2A, 0x27 }, text("1.0"));
            AddCharacteristic("FirmwareRevision", new byte[] { 0x2A, 0x26 }, text(columns[4]));
            AddCharacteristic("OrderNumber", new byte[] { 0xc5, 0xeb, 0x04, 0x17, 0xa2, 0x63, 0x45, 0x9a, 0xa0, 0x95, 0xa3, 0xc9, 0x4b, 0x9b, 0xd4, 0x4c }, text("0"));
            AddCharacteristic("Distributor", new byte[] { 0x83, 0x0a, 0xcd, 0x9c, 0x72, 0x0f, 0x40, 0xa1, 0xbc, 0x25, 0x61, 0x91, 0x90, 0x01, 0xcd, 0xb6 }, text("-"));
            if (IsRequest)
            {
                AddCharacteristic("Type", new byte[] { 0x20, 0x13, 0xFD, 0x32, 0x1A, 0x1C, 0x49, 0x95, 0xBD, 0x64, 0x87, 0xA0, 0xE2, 0x97, 0x4A, 0x24 }, text(columns[2]));
                return;
            }
            AddCharacteristic("AdapterType", new byte[] { 0xff, 0xfe }, text(columns[2]));
            AddCharacteristic("ChannelNumber", new byte[] { 0xff, 0xff }, text("1"));
            AddCharacteristic("MeasurementDeviceSN", new byte[] { 0xe7, 0x11, 0xe1, 0x56, 0x9e, 0xb0, 0x4b, 0x70, 0x8a, 0x0f, 0x7f, 0x59, 0xf5, 0xe2, 0x47, 0xa1 }, text("-"));
            AddCharacteristic("BatteryLevel", new byte[] { 0x2A, 0x19 }, new[] { byte.Parse(columns[5]) });
            AddCharacteristic("DataFormat", new byte[] { 0x75, 0xCB, 0x98, 0x45, 0x2E, 0xF2, 0x47, 0xFA, 0x9E, 0xF2, 0x92, 0x3E, 0xA6, 0x1D, 0xA7, 0x1B }, new byte[] { 0 });
            AddCharacteristic("EnableSwitchOff", new byte[] { 0xf3, 0xb3, 0x9f, 0x25, 0xa7, 0x97, 0x43, 0x70, 0x9B, 0x8A, 0x9E, 0xB9, 0x06, 0xC5, 0x45, 0x3D }, new byte[] { 1 });
            AddCharacteristic("SwitchOffTime", new byte[] { 0xa6, 0x54, 0x7f, 0x01, 0x30, 0x36, 0x41, 0x71, 0xb1, 0x9a, 0x6d, 0x4e, 0xc9, 0x8e, 0xe3, 0x64 }, BitConverter.GetBytes(300000));
            AddCharacteristic("EnableDelay", new byte[] { 0x64, 0x78, 0x01, 0x56, 0x4b, 0x57, 0x4a, 0xfc, 0x92, 0x93, 0x2e, 0x92, 0xb4, 0xe4, 0x35, 0x64 }, new byte[] { 0 });
            AddCharacteristic("DelayTime", new byte[] { 0xa1, 0x2b, 0xce, 0xaa, 0x47, 0x97, 0x47, 0x10, 0xb8, 0xb9, 0x82, 0xd4, 0xbd, 0x34, 0x81, 0xb1 }, new byte[] { 0, 0 });
            AddCharacteristic("PromptCharacter", new byte[] { 0x24, 0x93, 0x3b, 0xb5, 0x89, 0xa0, 0x4a, 0x48, 0xbf, 0x59, 0x84, 0xa4, 0x78, 0xd4, 0x8b, 0xe9 }, new byte[] { 0x0D });
            AddCharacteristic("ReadData", new byte[] { 0xdd, 0x13, 0xd7, 0x62, 0x66, 0x34, 0x4a, 0x8b, 0xad, 0x19, 0xd5, 0xa8, 0x7b, 0x2c, 0x3f, 0x36 }, new byte[0]);
            Attributes.Add(new Attribute { Handle = NextHandle, Type = 0x2902, Name = "ReadData configuration", Value = new byte[] { 0, 0 } });
            AddCharacteristic("RequestData", new byte[] { 0x4c, 0x58, 0xbf, 0x95, 0xbf, 0xaf, 0x44, 0x13, 0x92, 0x4d, 0x50, 0x43, 0x56, 0xa9, 0x0e, 0x6e }, new byte[0]);
            AddCharacteristic("AcknowledgeData", new byte[] { 0xfc, 0x29, 0x51, 0xd8, 0x4d, 0x90, 0x4c, 0x2d, 0xa3, 0xfc, 0x2b, 0x26, 0xc3, 0xc9, 0xe9, 0x2d }, new byte[0]);
            AddCharacteristic("WriteData", new byte[] { 0xf1, 0xe0, 0x5f, 0x0e, 0xe2, 0x34, 0x4e, 0x5d, 0xb1, 0x04, 0x6b, 0xf6, 0x42, 0x80, 0xc2, 0xf7 }, new byte[0]);
        }

        /// <summary>
        /// 12 hex digits, most significant first, to the bytes as on the air.
        /// </summary>
        public static byte[] ParseAddress(string text)
        {
            return Enumerable.Range(0, 6).Select(i => Convert.ToByte(text.Substring(10 - 2 * i, 2), 16)).ToArray();
        }

        private ushort NextHandle
        {
            get { return (ushort)(Attributes.Count + 1); }
        }

        private void AddService(byte[] uuid)
        {
            Attributes.Add(new Attribute { Handle = NextHandle, Type = 0x2800, Value = uuid });
        }

        /// <summary>
        /// A declaration (properties, value handle, UUID least significant byte first), then the
        /// value. The UUIDs are given as the plug-in writes them, most significant byte first.
        /// </summary>
        private void AddCharacteristic(string name, byte[] uuid, byte[] value)
        {
            var valueHandle = (ushort)(NextHandle + 1);
            var declaration = new List<byte> { 0x0A, (byte)valueHandle, (byte)(valueHandle >> 8) };
            declaration.AddRange(uuid.Reverse());
            Attributes.Add(new Attribute { Handle = NextHandle, Type = 0x2803, Value = declaration.ToArray() });
            Attributes.Add(new Attribute { Handle = valueHandle, Name = name, Value = value });
            Attributes.Last(a => a.Type == 0x2800).GroupEnd = valueHandle;
        }

        public Attribute Value(string name)
        {
            return Attributes.First(a => a.Name == name);
        }

        /// <summary>
        /// Flags, for request transmitters the request service and, at bytes 25-26, the request
        /// number; for measurement transmitters their name.
        /// </summary>
        public byte[] Advertisement()
        {
            var data = new List<byte> { 0x02, 0x01, 0x06 };
            if (IsRequest)
            {
                data.Add(0x11);
                data.Add(0x07);
                data.AddRange(RequestService);
                data.AddRange(new byte[] { 0x05, 0xFF, 0x47, 0x00 });
                data.AddRange(BitConverter.GetBytes(RequestNumber));
            }
            else
            {
                data.AddRange(new byte[] { 0x09, 0x09 });
                data.AddRange(Encoding.ASCII.GetBytes("blue-DAT"));
            }
            return data.ToArray();
        }
    }
}
