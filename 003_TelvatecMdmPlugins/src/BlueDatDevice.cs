/*
 * Models one Bluetooth Low Energy device that is reached through the BgDongle of a
 * BlueDatReceiver, and mirrors its readable characteristics into the base class's parameterList as
 * [handle text, value text] pairs. Each Characteristic keeps that mirror current and raises the
 * receiver's config-data event when its value changes. Every dongle command first takes
 * WaitAnswerHandle, an AutoResetEvent, so only one request is in flight; failure paths hand it
 * back with Set. Setting ConnectionHandle drives connect and disconnect, starting or stopping a
 * self-rearming battery-level read timer. Characteristic handles must be known (non-zero) before
 * ReadNextCharacteristic or SetValueInDevice can reach them.
 */
using System;
using System.IO.Ports;
using System.Text;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using Telvatec.Mdm.BgApiDriver;
using System.Xml;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Device object whose characteristics, measurement handles and connection state are all fed
    /// from outside by the receiver through the setters and SetCharacteristicValue.
    /// </summary>
    public class BlueDatDevice : DeviceBase
    {
        /// <summary>
        /// One GATT characteristic of the device, with its name, UUID bytes, value encoding,
        /// attribute handle and last known value as text.
        /// </summary>
        public class Characteristic
        {
            /// <summary>
            /// Owning device; used for its parameterList mirror, its connection state and its
            /// shared wait handle.
            /// </summary>
            BlueDatDevice ParentClass;
            byte _handle;//Characteristics Abfrage-Handle
            string _value;
            /// <summary>
            /// Registers the characteristic with its parent only when the name is new, so a
            /// duplicate name leaves the first instance in CharacteristicList and this one only
            /// shares its parameterList entry. Either way the entry is reset to handle "0" and an
            /// empty value.
            /// </summary>
            public Characteristic(BlueDatDevice parentClass, string name, byte[] uuid, CharacteristicType type) 
            {
                Name = name;
                UUID = uuid;
                CharType = type;
                ParentClass = parentClass;
                if (!parentClass.parameterList.ContainsKey(Name))
                {
                    parentClass.parameterList.Add(Name, new string[] { "0" , ""});
                    parentClass.CharacteristicList.Add(this);
                }
                _handle = 0;
                ParentClass.parameterList[Name][0] = _handle.ToString();
                _value = "";
                ParentClass.parameterList[Name][1] = _value;
            }
            public string Name { get; private set; }
            public byte[] UUID { get; private set; }
            public CharacteristicType CharType { get; private set; }
            /// <summary>
            /// A handle of 0 means not yet discovered, and ReadNextCharacteristic skips such
            /// entries; a change is copied into parameterList slot 0 as decimal text.
            /// </summary>
            public byte Handle
            {
                get { return _handle; }
                set 
                {
                    if(value.Equals(_handle))
                        return;
                    _handle= value;
                    ParentClass.parameterList[Name][0] = _handle.ToString();
                }
            }
            /// <summary>
            /// Only a real change is stored, mirrored into slot 1 and announced through
            /// FireupdatedDeviceConfigDataEvent, so assigning the same text twice raises no event.
            /// </summary>
            public string Value
            {
                get { return _value; }
                set 
                {
                    if(value.Equals(_value))
                        return;
                    _value = value;
                    _logger.Trace("Characteristic Value {0} set to {1}", Name, value);
                    ParentClass.parameterList[Name][1] = _value;
                    ParentClass.InputBase.FireupdatedDeviceConfigDataEvent(ParentClass.Seriennummer, Name, ParentClass.parameterList[Name]);
                }
            }
            /// <summary>
            /// Encodes the text by CharType, writes it to the device under the shared wait handle,
            /// and stores it as Value only after the dongle reports result 0. Every failure path
            /// re-announces the stored pair so listeners fall back to the last known value.
            /// </summary>
            public bool SetValueInDevice(string value)
            {
                _logger.Trace("SetValueInDevice {0} {1}", Name, value);
                if (ParentClass.State != BLEDeviceStateEnum.DISCONNECTED)
                {
                    BlueDatReceiver myReceiver = (ParentClass.InputBase as BlueDatReceiver);
                    byte[] data = new byte[1];
                    // BOOL gives one byte, HEX is Base64 text, INT is sent as 2 or 4 bytes in
                    // BitConverter order, and STRING goes through the receiver's converter.
                    switch (CharType)
                    {
                        case CharacteristicType.BOOL:
                            // Any text other than "True" in any case, for example "yes", is
                            // written as false.
                            bool tempBool = value.Equals("True", StringComparison.OrdinalIgnoreCase);
                            data = BitConverter.GetBytes(tempBool);
                            break;
                        case CharacteristicType.HEX:
                            try
                            {
                                // Base64 text such as "Kg==" becomes the single byte 0x2A; text
                                // that is not Base64 falls to the default rejection.
                                data = Convert.FromBase64String(value);
                            }
                            catch (FormatException)
                            {
                                goto default;
                            }
                            break;
                        case CharacteristicType.INT:
                            int tempInt;
                            if (!Int32.TryParse(value, out tempInt))
                                goto default;
                            // Numbers up to 32767 are sent as two bytes; for example 300 becomes
                            // 0x2C 0x01 on a little-endian machine, while 40000 needs four bytes.
                            if (tempInt <= 32767)
                                data = BitConverter.GetBytes((Int16)tempInt);
                            else
                                data = BitConverter.GetBytes(tempInt);
                            break;
                        case CharacteristicType.STRING:
                            data = BlueDatReceiver.StringToByteArray(value);
                            break;
                        default:
                            // Unknown types and unparsable input end here, re-announcing the
                            // unchanged stored pair and returning false without talking to the
                            // device.
                            ParentClass.InputBase.FireupdatedDeviceConfigDataEvent(ParentClass.Seriennummer, Name, ParentClass.parameterList[Name]);
                            return false;
                    }
                    // Taking the AutoResetEvent blocks other commands; after one second without it
                    // the write is abandoned.
                    if (ParentClass.WaitAnswerHandle.WaitOne(1000))
                    {
                        BgApi.ble_msg_attclient_attribute_write_rsp_t rsp = myReceiver.BgDongle.ble_cmd_attclient_attribute_write(ParentClass.ConnectionHandle, Handle, data);
                        if (rsp.result == 0)
                        {
                            Value = value; //Eigentlich bekommt parameterList[Name][1]=value nur hier den Wert, da man ihn im Falle eines Fehlers aus dem Device holen soll;
                            return true;
                        }
                        else
                        {
                            // A rejected write frees the wait handle again so later commands are
                            // not blocked until their timeout.
                            ParentClass.WaitAnswerHandle.Set();
                            _logger.Warn("Error while writing characteristic to device: {0}", BgApi.Ble_Error2String[(ble_error)rsp.result]);
                            ParentClass.InputBase.FireupdatedDeviceConfigDataEvent(ParentClass.Seriennummer, Name, ParentClass.parameterList[Name]);
                            return false;
                        }
                    }
                    else
                    {
                        _logger.Warn("Cannot write to characteristic. Timeout Wait Handle is not set!");
                        ParentClass.InputBase.FireupdatedDeviceConfigDataEvent(ParentClass.Seriennummer, Name, ParentClass.parameterList[Name]);
                        return false;
                    }
                }
                else
                {
                    _logger.Warn("Cannot write characteristic {0} to {1}. It\'s disconnected", Name, value);
                    ParentClass.InputBase.FireupdatedDeviceConfigDataEvent(ParentClass.Seriennummer, Name, ParentClass.parameterList[Name]);
                    return false;
                }
            }
        }
        private byte[] _bdAdressByte;//Bluetooth Adresse
        private string _bdAdressString = "";
        private int _connectionHandle=-1;//von BGAPI zugewiesener Verbindungshandle
        private byte _serviceHandle;//Measurement Service handle
        private System.Timers.Timer _batteryLevelTimer;//Batterielevel Abfrage
        /// <summary>
        /// Shared by the timer callback and the ConnectionHandle setter so a disconnect cannot
        /// interleave with a battery read that is re-arming the timer.
        /// </summary>
        private object _lockTimer = new object();

        public Characteristic DeviceName { get; set; }
        public Characteristic ManufacturerName { get; set; }
        public Characteristic ModelNumber { get; set; }
        public Characteristic SerialNumberS { get; set; }
        public Characteristic HardwareRevision { get; set; }
        public Characteristic FirmwareRevision { get; set; }
        public Characteristic OrderNumber { get; set; }
        public Characteristic AdapterType { get; set; }
        public Characteristic ChannelNumber { get; set; }
        public Characteristic Distributor { get; set; }
        public Characteristic MeasurementDeviceSN { get; set; }

        public Characteristic BatteryLevel { get; set; }
        public Characteristic DataFormat { get; set; }
        public Characteristic EnableSwitchOff { get; set; }
        public Characteristic SwitchOffTime	{ get; set; }
        public Characteristic EnableDelay { get; set; }
        public Characteristic DelayTime { get; set; }
        public Characteristic PromptCharacter { get; set; }
        public Characteristic WriteData { get; set; }

        public BLEDeviceStateEnum State { get; set; }

        /// <summary>
        /// Filled by the Characteristic constructors in the order of the constructor below, which
        /// is the order ReadNextCharacteristic walks.
        /// </summary>
        public List<Characteristic> CharacteristicList;
        /// <summary>
        /// Starts signalled so the first command can go out; each command consumes the signal, and
        /// failures, disconnects or other code must set it again.
        /// </summary>
        public AutoResetEvent WaitAnswerHandle { get; private set; }

        /// <summary>
        /// Cursor into CharacteristicList for ReadNextCharacteristic; returns to 0 after the last
        /// entry or on disconnect.
        /// </summary>
        private int _characteristicCount;


        public string usartRXBuffer = "";
        public string usartTXBuffer = "";

        /// <summary>
        /// One logger shared by all devices and by the nested Characteristic class.
        /// </summary>
        static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Builds all characteristics with handle 0, takes the serial number from the hex text of
        /// the Bluetooth address, and leaves the device disconnected with the battery timer created
        /// but stopped.
        /// </summary>
        public BlueDatDevice(byte[] bdaddr, string name, InputBase inputReceiver):base(inputReceiver)
        {
            CharacteristicList = new List<Characteristic>();
            DeviceName = new Characteristic(this, "DeviceName", new byte[2] { 0x2a, 0x00 }, CharacteristicType.STRING);
            ManufacturerName =  new Characteristic(this, "ManufacturerName", new byte[2] { 0x2a, 0x29 },CharacteristicType.STRING);
            ModelNumber= new Characteristic(this, "ModelNumber", new byte[2] { 0x2a, 0x24 }, CharacteristicType.STRING);
            SerialNumberS = new Characteristic(this, "SerialNumberS", new byte[2] { 0x2a, 0x25 }, CharacteristicType.STRING);
            HardwareRevision = new Characteristic(this, "HardwareRevision", new byte[2] { 0x2a, 0x27 }, CharacteristicType.STRING);
            FirmwareRevision = new Characteristic(this, "FirmwareRevision", new byte[2] { 0x2a, 0x26 }, CharacteristicType.STRING);
            OrderNumber = new Characteristic(this, "OrderNumber", new byte[16] { 0xc5, 0xeb, 0x04, 0x17, 
                                                                    0xa2, 0x63, 0x45, 0x9a, 0xa0, 0x95, 
                                                                    0xa3, 0xc9, 0x4b, 0x9b, 0xd4, 0x4c }, CharacteristicType.STRING);
            AdapterType = new Characteristic(this, "AdapterType", new byte[2] { 0xff, 0xfe }, CharacteristicType.STRING);
            ChannelNumber = new Characteristic(this, "ChannelNumber", new byte[2] { 0xff, 0xff }, CharacteristicType.STRING);
            Distributor = new Characteristic(this, "Distributor", new byte[16] { 0x83, 0x0a, 0xcd, 0x9c, 
                                                                    0x72, 0x0f, 0x40, 0xa1, 0xbc, 0x25, 
                                                                    0x61, 0x91, 0x90, 0x01, 0xcd, 0xb6 }, CharacteristicType.STRING);
            MeasurementDeviceSN = new Characteristic(this, "MeasurementDeviceSN", new byte[16] { 0xe7, 0x11, 0xe1, 0x56, 
                                                                    0x9e, 0xb0, 0x4b, 0x70, 0x8a, 0x0f, 
                                                                    0x7f, 0x59, 0xf5, 0xe2, 0x47, 0xa1 }, CharacteristicType.STRING);
            BatteryLevel = new Characteristic(this, "BatteryLevel", new byte[2] { 0x2a, 0x19 }, CharacteristicType.INT);
            DataFormat = new Characteristic(this, "DataFormat", new byte[16] { 0x75, 0xcb, 0x98, 0x45,
                                                                0x2e, 0xf2, 0x47, 0xfa, 0x9e, 0xf2,
                                                                0x92, 0x3e, 0xa6, 0x1d, 0xa7, 0x1b }, CharacteristicType.INT);
            EnableSwitchOff = new Characteristic(this, "EnableSwitchOff", new byte[16] { 0xf3, 0xb3, 0x9f, 0x25,
                                                                    0xa7, 0x97, 0x43, 0x70, 0x9b, 0x8a,
                                                                    0x9e, 0xb9, 0x06, 0xc5, 0x45, 0x3d }, CharacteristicType.BOOL);
            SwitchOffTime = new Characteristic(this, "SwitchOffTime", new byte[16] { 0xa6, 0x54, 0x7f, 0x01,
                                                                    0x30, 0x36, 0x41, 0x71, 0xb1, 0x9a,
                                                                    0x6d, 0x4e, 0xc9, 0x8e, 0xe3, 0x64 }, CharacteristicType.INT);
            EnableDelay = new Characteristic(this, "EnableDelay", new byte[16] { 0x64, 0x78, 0x01, 0x56,
                                                                    0x4b, 0x57, 0x4a, 0xfc, 0x92, 0x93,
                                                                    0x2e, 0x92, 0xb4, 0xe4, 0x35, 0x64 }, CharacteristicType.BOOL);
            DelayTime = new Characteristic(this, "DelayTime", new byte[16] { 0xa1, 0x2b, 0xce, 0xaa,
                                                                0x47, 0x97, 0x47, 0x10, 0xb8, 0xb9,
                                                                0x82, 0xd4, 0xbd, 0x34, 0x81, 0xb1 }, CharacteristicType.INT);
            PromptCharacter = new Characteristic(this, "PromptCharacter", new byte[16] { 0x24, 0x93, 0x3b, 0xb5,
                                                                0x89, 0xa0, 0x4a, 0x48, 0xbf, 0x59,
                                                                0x84, 0xa4, 0x78, 0xd4, 0x8b, 0xe9 }, CharacteristicType.HEX);
            WriteData = new Characteristic(this, "WriteData", new byte[16] { 0xf1, 0xe0, 0x5f, 0x0e,
                                                                0xe2, 0x34, 0x4e, 0x5d, 0xb1, 0x04,
                                                                0x6b, 0xf6, 0x42, 0x80, 0xc2, 0xf7 }, CharacteristicType.STRING);

            _characteristicCount = 0;

            _bdAdressByte = bdaddr;
            _bdAdressString = BlueDatReceiver.ByteArrayToHexString(bdaddr);
            Seriennummer = _bdAdressString;

            Name = name;
            DeviceType = "blue-DAT";
            // This runs the Value setter, so the receiver already gets a config-data event for
            // AdapterType during construction.
            AdapterType.Value = "UNKNOWN";

            // Assigned through the property so ReadHandle, RequestHandle and AcknowledgeHandle are
            // derived from this start value.
            MeasurementServiceHandle = 0x29;
            
            State = BLEDeviceStateEnum.DISCONNECTED;
            WaitAnswerHandle = new AutoResetEvent(true);

            _batteryLevelTimer = new System.Timers.Timer(5000);
            _batteryLevelTimer.Elapsed += new System.Timers.ElapsedEventHandler(BatteryLevelTimer_Elapsed);
            // With AutoReset off, each tick fires once and BatteryLevelTimer_Elapsed re-arms the
            // timer itself, so ticks never overlap.
            _batteryLevelTimer.AutoReset = false;

            IsActive=true;
        }

        /// <summary>
        /// Requests a battery-level read while connected and schedules the next tick; the answer is
        /// not read here, and on success the wait handle stays taken.
        /// </summary>
        private void BatteryLevelTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {

            lock (_lockTimer)
            {
                if (ConnectionHandle >= 0)
                {
                    // Waits at most half a second for the shared command slot; on timeout the read
                    // is skipped but the timer is still re-armed below.
                    if (WaitAnswerHandle.WaitOne(500))
                    {
                        BgApiResponse rsp = (InputBase as BlueDatReceiver).BgDongle.ble_cmd_attclient_read_by_handle(ConnectionHandle, BatteryLevel.Handle);
                        if (rsp.result != 0)
                        {
                            // A rejected read gives the command slot back immediately.
                            WaitAnswerHandle.Set();
                            _logger.Warn("Cannot Read Batterylevel from Device: {0}", BgApi.Ble_Error2String[(ble_error)rsp.result]);
                        }
                    }
                    else
                    {
                        _logger.Info("Cannot Read Batterylevel from Device Timeout");
                    }
                    double ival;
                    // The next interval is SwitchOffTime in milliseconds; for example "3000" gives
                    // a tick after 3 seconds, while empty, non-numeric or "0" gives 10000 ms.
                    if (!double.TryParse(SwitchOffTime.Value, out ival) || ival == 0)
                        ival = 10000;
                    _batteryLevelTimer.Interval = ival;
                    _batteryLevelTimer.Enabled = true;
                }
                else _logger.Info("Batterylevel cannot be read when Device not connected");
            }   
        }

        /// <summary>
        /// Same as the main constructor, but overrides the IsActive value that it sets to true.
        /// </summary>
        public BlueDatDevice(byte[] bdaddr, string name, InputBase inputReceiver, bool active) : this(bdaddr, name, inputReceiver)
        {
            IsActive = active;
        }

        /// <summary>
        /// A negative value marks the link as gone; any other value is a live handle assigned by
        /// the dongle.
        /// </summary>
        public int ConnectionHandle
        {
            get { return _connectionHandle; }
            set 
            {
                _connectionHandle = value;
                lock (_lockTimer)
                {
                    // On disconnect the timer is stopped and the wait handle released so a command
                    // blocked waiting for an answer that will never come can proceed.
                    if (_connectionHandle < 0)
                    {
                        _batteryLevelTimer.Stop();
                        State = BLEDeviceStateEnum.DISCONNECTED;
                        WaitAnswerHandle.Set();
                        FireDeviceConfigUpdatedEvent("CONNECTED", new string[] { "False" });
                    }
                    else
                    {
                        // Battery polling only starts once the BatteryLevel handle is known, first
                        // after 5 seconds; State is not changed on connect here.
                        if (BatteryLevel.Handle > 0)
                        {
                            _batteryLevelTimer.Interval = 5000;
                            _batteryLevelTimer.Enabled = true;
                        }
                        FireDeviceConfigUpdatedEvent("CONNECTED", new string[] { "True" });
                    }
                }
            }
        }

        public byte[] ByteAdress 
        {
            get { return _bdAdressByte; }
        }
        public string StringAdress
        {
            get { return _bdAdressString; }
        }
        /// <summary>
        /// This handle and the two below are written only by the MeasurementServiceHandle setter.
        /// </summary>
        public byte RequestHandle
        {
            get;
            private set;
        }
        public byte AcknowledgeHandle
        {
            get;
            private set;
        }
        public byte ReadHandle
        {
            get;
            private set;
        }
        /// <summary>
        /// Base handle of the measurement service; the other three measurement handles are fixed
        /// offsets from it.
        /// </summary>
        public byte MeasurementServiceHandle
        {
            get 
            { 
                return _serviceHandle; 
            }
            set
            {
                if(value==_serviceHandle)
                    return;
                _logger.Trace("MeasurementServiceHandle: {0}", value);
                _serviceHandle = value;
                // With the start value 0x29 this gives ReadHandle 0x2E, RequestHandle 0x32 and
                // AcknowledgeHandle 0x35.
                ReadHandle = (byte)(_serviceHandle + 5);
                RequestHandle = (byte)(_serviceHandle + 9);
                AcknowledgeHandle = (byte)(_serviceHandle + 12);
            }
        }

        /// <summary>
        /// Sends one read request for the next characteristic with a known handle and returns true
        /// if the dongle accepted it. For example, with handles [0, 5, 0, 7] the first call reads
        /// 5, the second reads 7, and the third returns false and resets the cursor. Rejected or
        /// timed-out reads move on to the next entry recursively.
        /// </summary>
        public bool ReadNextCharacteristic()
        {
            // Skips characteristics whose handle is still 0.
            while(_characteristicCount<CharacteristicList.Count)
            {
                if (CharacteristicList[_characteristicCount].Handle > 0)
                    break;
                _characteristicCount++;
            }
            if (_characteristicCount < CharacteristicList.Count)
            {
                if(ConnectionHandle >= 0)
                {
                    if (WaitAnswerHandle.WaitOne(1000))
                    {
                        BgApi.ble_msg_attclient_read_by_handle_rsp_t rsp = (InputBase as BlueDatReceiver).BgDongle.ble_cmd_attclient_read_by_handle((byte)ConnectionHandle, (int)CharacteristicList[_characteristicCount].Handle);
                        // The cursor moves past this entry before the result is checked, so a
                        // failed entry is not retried.
                        _characteristicCount++;
                        if (rsp.result == 0)
                            return true;
                        else
                        {
                            // Frees the command slot before moving to the next characteristic;
                            // recursion depth is bounded by the list length.
                            WaitAnswerHandle.Set();
                            _logger.Warn("Error while reading characteristic: {0}", BgApi.Ble_Error2String[(ble_error)rsp.result]);
                            return ReadNextCharacteristic();
                        }
                    }
                    else
                    {
                        _logger.Warn("Error while reading characteristic Timeout");
                        // On timeout no request was sent, so the cursor is advanced here instead.
                        _characteristicCount++;
                        return ReadNextCharacteristic();
                    }
                }
                else
                {
                    // Without a connection the walk is abandoned and the next call starts again
                    // from the first characteristic.
                    _characteristicCount = 0;
                    return false;
                }
            }
            else
            {
                _characteristicCount = 0;
                return false;
            }
        }

        /// <summary>
        /// Finds the first characteristic whose name matches case-insensitively and writes only
        /// value[0] to it. The result reports only that a name matched, not whether the write
        /// succeeded; an empty array or an unknown name gives false.
        /// </summary>
        public override bool SetConfigParameter(string parameter, string[] value)
        {
            if (value.Length > 0)
            {
                foreach (Characteristic ch in CharacteristicList)
                {
                    if (ch.Name.Equals(parameter, StringComparison.OrdinalIgnoreCase))
                    {
                        ch.SetValueInDevice(value[0]);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Routes a value received for an attribute handle to the first characteristic with that
        /// handle, then returns. FirmwareRevision and WriteData get special handling, and all
        /// others are decoded by CharType. Characteristics whose handle is still 0 match an
        /// incoming handle of 0, and an unknown handle is ignored.
        /// </summary>
        public void SetCharacteristicValue(byte handle, byte properties, int valueLen, byte[] value)
        {
            foreach (Characteristic ch in CharacteristicList)
            {
                if (ch.Handle == handle)
                {
                    if (ch == FirmwareRevision)
                    {
                        // NULs and characters not allowed in XML are stripped before comparing, so
                        // padding bytes do not count as a change.
                        string temp = RemoveAllUnwritableChars(ByteArrayToString(value));
                        if (temp.Equals(ch.Value, StringComparison.OrdinalIgnoreCase) || temp.Equals(string.Empty))//Das Event TornerelEvent.FIRMWARE_VERSION sollte für die Referenzierung auf das Device beinhalten. Dies wird aber im CDF13-Dongle nicht unterstützt. 
                            break; //Das Event selbst braucht man aber garnicht, da echt FirmwareReversion alle in der selben Connection wie AdapterType gelesen wird. Dieser wird zuerst gelesen.
                        else 
                        {
                            // The first firmware text is just stored; a later different text also
                            // asks the receiver to refresh the handles, unless characteristics are
                            // being read.
                            if (ch.Value == "")
                            {
                                ch.Value = temp;
                                break;
                            }
                            else
                            {
                                ch.Value = temp;
                                if (State == BLEDeviceStateEnum.READINGCHARACTERISTICS)
                                {
                                    break;
                                }
                                else 
                                {
                                    (InputBase as BlueDatReceiver).RefreshCharacteristicHandles(this);
                                    break;
                                }   
                            }    
                        }
                    }
                    else if (ch == WriteData)
                    {
                        // WriteData's handle minus one is taken as the measurement service base;
                        // for example handle 0x2A gives base 0x29, ReadHandle 0x2E and a write to
                        // 0x30. An unchanged base skips the write, and WriteData's own Value is
                        // never set here.
                        if (MeasurementServiceHandle == (byte)(handle - 1))
                            break;
                        MeasurementServiceHandle = (byte)(handle - 1);
                        if (WaitAnswerHandle.WaitOne(1000))
                        {
                            BgApi.ble_msg_attclient_attribute_write_rsp_t rsp = (InputBase as BlueDatReceiver).BgDongle.ble_cmd_attclient_attribute_write(ConnectionHandle, ReadHandle + 2, new byte[1] { 0x02 });//Indication für Messwert-Kanal anschalten
                            if (rsp.result == 0)
                                break;
                            else
                            {
                                // A rejected write frees the command slot; on success it stays
                                // taken.
                                WaitAnswerHandle.Set();
                                _logger.Warn("Cannot turn on indication for measurement on transmitter: {0}", BgApi.Ble_Error2String[(ble_error)rsp.result]);
                                break;
                            }
                        }
                        else 
                        {
                            _logger.Warn("Cannot turn on indication for measurement on transmitter Timeout!");
                            break;
                        }
                    }
                    else
                    {
                        switch (ch.CharType)
                        {
                            case CharacteristicType.STRING:
                                ch.Value = RemoveAllUnwritableChars(ByteArrayToString(value));
                                break;
                            case CharacteristicType.INT:
                                // Bytes are little-endian; [0x2C, 0x01] folds from the last byte
                                // to (0x01 << 8) + 0x2C = 300. Bytes beyond the fourth shift
                                // earlier ones out of the int.
                                int temp = 0;
                                for (int i = value.Length - 1; i >= 0; i--)
                                    temp = (temp << 8) + value[i];
                                ch.Value = temp.ToString();
                                break;
                            case CharacteristicType.BOOL:
                                // Only a first byte of exactly 0x01 reads as "True"; 0x00 or 0x02
                                // read as "False".
                                ch.Value = (value[0] == 0x01).ToString();
                                break;
                            case CharacteristicType.HEX:
                                // Stored as Base64 so it round-trips through SetValueInDevice's
                                // HEX branch.
                                ch.Value = Convert.ToBase64String(value);
                                break;
                            default:
                                break;
                        }
                        switch (ch.Name)
                        {
                            case "BatteryLevel":
                                break;
                            case "ModelNumber":
                                // An empty name is replaced by the model text plus the serial
                                // number from its seventh character on.
                                if (Name.Equals(string.Empty))
                                    Name = ch.Value + " " + Seriennummer.Substring(6);
                                break;
                            case "AdapterType":
                                DeviceType = ch.Value;
                                break;

                        }
                    }
                    // Stops at the first matching characteristic, so a second characteristic with
                    // the same handle is never updated.
                    return;
                }
            }
        }

        /// <summary>
        /// Uses a default UTF8Encoding, which replaces invalid byte sequences instead of throwing.
        /// </summary>
        public string ByteArrayToString(byte[] arrayToConvert)
        {
            UTF8Encoding enc = new UTF8Encoding();
            return enc.GetString(arrayToConvert);
        }

        private string RemoveAllUnwritableChars(string value)
        {
            // NULs are removed first, so trailing zero padding from fixed-length fields
            // disappears.
            string temp = value.Replace("\0", string.Empty);
            string temp2 = string.Empty;
            foreach(char x in temp)
            {
                if (XmlConvert.IsXmlChar(x))
                    temp2 += x;
            }
            return temp2;
        }

    }

    /// <summary>
    /// Connection and workflow phases of a device. Within this class only DISCONNECTED is set, on
    /// disconnect and at construction, and only DISCONNECTED and READINGCHARACTERISTICS are tested.
    /// </summary>
    public enum BLEDeviceStateEnum
    {
        MEASUREMENT,
        CHECKINGBATTERY,
        CHECKINGVERSION,
        DISCONNECTED,
        SENDINGTXBUFFER,
        FINDINGSERVICE,
        FOUNDELIASSERVICE,
        FINDINGCHARACTERISTICS,
        READINGCHARACTERISTICS,
        SETTINGCHARACTERISTICS
    }
}
