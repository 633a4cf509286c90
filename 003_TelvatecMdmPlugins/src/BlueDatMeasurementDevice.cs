/*
 * Drives one BLE measurement device through the dongle of its BlueDatReceiver. It holds the
 * device's characteristics, reads them one at a time, decodes incoming values, polls the battery
 * level, sends outgoing text in chunks, and writes measurement requests and acknowledgements. Each
 * read or write to the dongle first waits on WaitAnswerHandle, an auto-reset event used as a gate
 * so only one command is outstanding. A failed result or BgApiException sets it again at once,
 * while a successful command leaves it taken until it is set elsewhere. The ConnectionHandle
 * setter starts or stops battery polling, and on disconnect it releases the gate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvatec.Mdm.BgApiDriver;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;
using System.Timers;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Implements IBluetoothDevice on top of the MeasurementDevice base, so
    /// BlueDatHelper.RefreshCharacteristicHandles can drive it through that interface.
    /// </summary>
    public class BlueDatMeasurementDevice : Telvatec.Mdm.Interface.MeasurementDevice, IBluetoothDevice
    {
        private byte[] _bdAdressByte;
        /// <summary>
        /// -1 means no connection; the ConnectionHandle setter reacts to the sign of each new
        /// value.
        /// </summary>
        private int _connectionHandle = -1;
        private byte _serviceHandle;
        private static Logger _logger = LogManager.GetLogger();
        private System.Timers.Timer _batteryLevelTimer;
        /// <summary>
        /// Cursor into CharacteristicList used by ReadNextCharacteristic. It is reset to 0 when a
        /// pass ends or the device is not connected.
        /// </summary>
        private int _characteristicCount;
        private BlueDatReceiver _receiver;
        public string usartRXBuffer = "";
        /// <summary>
        /// Outgoing text for the device; SendUsartOutBuffer removes and sends at most 20 characters
        /// of it per call.
        /// </summary>
        public string usartTXBuffer = "";
        /// <summary>
        /// Added to ReadData.Handle to find the handle that SetIndication writes to;
        /// RefreshCharacteristicHandles resets it to 1.
        /// </summary>
        public byte _readHandleOffset = 1;
        /// <summary>
        /// Serializes the ConnectionHandle setter with the battery timer callback, so a disconnect
        /// cannot interleave with the callback's check and re-arm of the timer.
        /// </summary>
        private object _lockTimer = new object();

        /// <summary>
        /// Each characteristic exposes a Handle used for reads and writes and a text Value that
        /// SetCharacteristicValue fills from device data.
        /// </summary>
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
        public Characteristic SwitchOffTime { get; set; }
        public Characteristic EnableDelay { get; set; }
        public Characteristic DelayTime { get; set; }
        public Characteristic PromptCharacter { get; set; }
        public Characteristic RequestData { get; set; }
        public Characteristic AcknowledgeData { get; set; }
        public Characteristic ReadData { get; set; }
        public Characteristic WriteData { get; set; }

        /// <summary>
        /// Several senders act only in MEASUREMENT or CHECKINGVERSION, and SetCharacteristicValue
        /// checks for READINGCHARACTERISTICS.
        /// </summary>
        public BleDeviceStateEnum State { get; set; }

        /// <summary>
        /// Waiting on this auto-reset event consumes its signal, so it must be set again before the
        /// next sender can proceed.
        /// </summary>
        public System.Threading.AutoResetEvent WaitAnswerHandle { get; private set; }

        public System.Collections.Generic.List<Characteristic> CharacteristicList { get; set; }

        //------------------------------------------------------------------------------------------ 

        public BlueDatMeasurementDevice(byte[] bdaddr, string serialNumber, string name, Telvatec.Mdm.Interface.IInputBase inputReceiver)
            : base(inputReceiver, serialNumber)
        {
            _logger.Trace("BlueDatDevice Construktor. Parameter: ( ByteAdress: {0}, Name: {1}, Receiver: {2})", bdaddr, name, inputReceiver);

            _receiver = inputReceiver as BlueDatReceiver;
            CharacteristicList = new List<Characteristic>();

            // Every characteristic is bound to this device and to the base parameterList. Only the
            // four data-channel characteristics at the end pass false as the last argument.
            DeviceName = new Characteristic(this, this, parameterList, "DeviceName", new byte[] { 0x2A, 0x00 }, CharacteristicType.STRING, true);
            ManufacturerName = new Characteristic(this, this, parameterList, "ManufacturerName", new byte[] { 0x2A, 0x29 }, CharacteristicType.STRING, true);
            ModelNumber = new Characteristic(this, this, parameterList, "ModelNumber", new byte[] { 0x2A, 0x24 }, CharacteristicType.STRING, true);
            SerialNumberS = new Characteristic(this, this, parameterList, "SerialNumberS", new byte[] { 0x2A, 0x25 }, CharacteristicType.STRING, true);
            HardwareRevision = new Characteristic(this, this, parameterList, "HardwareRevision", new byte[] { 0x2A, 0x27 }, CharacteristicType.STRING, true);
            FirmwareRevision = new Characteristic(this, this, parameterList, "FirmwareRevision", new byte[] { 0x2A, 0x26 }, CharacteristicType.STRING, true);
            OrderNumber = new Characteristic(this, this, parameterList, "OrderNumber", new byte[] { 0xc5, 0xeb, 0x04, 0x17, 0xa2, 0x63, 0x45, 0x9a, 0xa0, 0x95, 0xa3, 0xc9, 0x4b, 0x9b, 0xd4, 0x4c }, CharacteristicType.STRING, true);
            AdapterType = new Characteristic(this, this, parameterList, "AdapterType", new byte[] { 0xff, 0xfe }, CharacteristicType.STRING, true);
            ChannelNumber = new Characteristic(this, this, parameterList, "ChannelNumber", new byte[] { 0xff, 0xff }, CharacteristicType.STRING, true);
            Distributor = new Characteristic(this, this, parameterList, "Distributor", new byte[] { 0x83, 0x0a, 0xcd, 0x9c, 0x72, 0x0f, 0x40, 0xa1, 0xbc, 0x25, 0x61, 0x91, 0x90, 0x01, 0xcd, 0xb6 }, CharacteristicType.STRING, true);
            MeasurementDeviceSN = new Characteristic(this, this, parameterList, "MeasurementDeviceSN", new byte[] { 0xe7, 0x11, 0xe1, 0x56, 0x9e, 0xb0, 0x4b, 0x70, 0x8a, 0x0f, 0x7f, 0x59, 0xf5, 0xe2, 0x47, 0xa1 }, CharacteristicType.STRING, true);

            BatteryLevel = new Characteristic(this, this, parameterList, "BatteryLevel", new byte[] { 0x2A, 0x19 }, CharacteristicType.INT, true);

            DataFormat = new Characteristic(this, this, parameterList, "DataFormat", new byte[] { 0x75, 0xCB, 0x98, 0x45, 0x2E, 0xF2, 0x47, 0xFA, 0x9E, 0xF2, 0x92, 0x3E, 0xA6, 0x1D, 0xA7, 0x1B }, CharacteristicType.INT, true);
            EnableSwitchOff = new Characteristic(this, this, parameterList, "EnableSwitchOff", new byte[] { 0xf3, 0xb3, 0x9f, 0x25, 0xa7, 0x97, 0x43, 0x70, 0x9B, 0x8A, 0x9E, 0xB9, 0x06, 0xC5, 0x45, 0x3D }, CharacteristicType.BOOL, true);
            SwitchOffTime = new Characteristic(this, this, parameterList, "SwitchOffTime", new byte[] { 0xa6, 0x54, 0x7f, 0x01, 0x30, 0x36, 0x41, 0x71, 0xb1, 0x9a, 0x6d, 0x4e, 0xc9, 0x8e, 0xe3, 0x64 }, CharacteristicType.INT, true);
            EnableDelay = new Characteristic(this, this, parameterList, "EnableDelay", new byte[] { 0x64, 0x78, 0x01, 0x56, 0x4b, 0x57, 0x4a, 0xfc, 0x92, 0x93, 0x2e, 0x92, 0xb4, 0xe4, 0x35, 0x64 }, CharacteristicType.BOOL, true);
            DelayTime = new Characteristic(this, this, parameterList, "DelayTime", new byte[] { 0xa1, 0x2b, 0xce, 0xaa, 0x47, 0x97, 0x47, 0x10, 0xb8, 0xb9, 0x82, 0xd4, 0xbd, 0x34, 0x81, 0xb1 }, CharacteristicType.INT, true);
            PromptCharacter = new Characteristic(this, this, parameterList, "PromptCharacter", new byte[] { 0x24, 0x93, 0x3b, 0xb5, 0x89, 0xa0, 0x4a, 0x48, 0xbf, 0x59, 0x84, 0xa4, 0x78, 0xd4, 0x8b, 0xe9 }, CharacteristicType.HEX, true);
            RequestData = new Characteristic(this, this, parameterList, "RequestData", new byte[] { 0x4c, 0x58, 0xbf, 0x95, 0xbf, 0xaf, 0x44, 0x13, 0x92, 0x4d, 0x50, 0x43, 0x56, 0xa9, 0x0e, 0x6e }, CharacteristicType.STRING, false);
            AcknowledgeData = new Characteristic(this, this, parameterList, "AcknowledgeData", new byte[] { 0xfc, 0x29, 0x51, 0xd8, 0x4d, 0x90, 0x4c, 0x2d, 0xa3, 0xfc, 0x2b, 0x26, 0xc3, 0xc9, 0xe9, 0x2d }, CharacteristicType.STRING, false);
            ReadData = new Characteristic(this, this, parameterList, "ReadData", new byte[] { 0xdd, 0x13, 0xd7, 0x62, 0x66, 0x34, 0x4a, 0x8b, 0xad, 0x19, 0xd5, 0xa8, 0x7b, 0x2c, 0x3f, 0x36 }, CharacteristicType.STRING, false);
            WriteData = new Characteristic(this, this, parameterList, "WriteData", new byte[] { 0xf1, 0xe0, 0x5f, 0x0e, 0xe2, 0x34, 0x4e, 0x5d, 0xb1, 0x04, 0x6b, 0xf6, 0x42, 0x80, 0xc2, 0xf7 }, CharacteristicType.STRING, false);

            _characteristicCount = 0;
            _bdAdressByte = bdaddr;
            Name = name;
            DeviceType = "blue-DAT";
            // AdapterType shows UNKNOWN until a read replaces it; SetCharacteristicValue then
            // copies the read value into DeviceType.
            AdapterType.Value = "UNKNOWN";
            MeasurementServiceHandle = 41;
            State = BleDeviceStateEnum.DISCONNECTED;
            // Created signaled, so the first command after construction does not have to wait.
            WaitAnswerHandle = new AutoResetEvent(true);
            // Because AutoReset is false, the timer fires once per enabling; the callback re-arms
            // it itself with a new interval.
            _batteryLevelTimer = new System.Timers.Timer(5000);
            _batteryLevelTimer.Elapsed += new System.Timers.ElapsedEventHandler(BatteryLevelTimer_Elapsed);
            _batteryLevelTimer.AutoReset = false;

            IsActive = true;
        }

        /// <summary>
        /// Same as the first constructor, except that IsActive is then overwritten with the given
        /// flag.
        /// </summary>
        public BlueDatMeasurementDevice(byte[] bdaddr, string serialNumber, string name, Telvatec.Mdm.Interface.IInputBase inputReceiver, bool active)
            : this(bdaddr, serialNumber, name, inputReceiver)
        {
            _logger.Trace("BlueDatDevice Construktor. Parameter: ( ByteAdress: {0}, Name: {1}, Receiver: {2}, Active: {3})", bdaddr, name, inputReceiver, active);
            IsActive = active;
        }

        public int ConnectionHandle
        {
            get 
            {
                _logger.Trace("BlueDatDevice GetConnectionHandle.");
                return _connectionHandle; 
            }  
            set
            {
                _logger.Trace("BlueDatDevice SetConnectionHandle.(Value: {0})", value);
                _connectionHandle = value;

                // A negative value stops the timer and sets the gate, so any sender waiting on
                // WaitAnswerHandle returns at once instead of timing out. A non-negative value
                // starts battery polling only when BatteryLevel.Handle is already positive.
                lock (_lockTimer)
                {
                    if (_connectionHandle < 0)
                    {
                        //Connection will be terminated
                        _batteryLevelTimer.Stop();
                        State = BleDeviceStateEnum.DISCONNECTED;
                        WaitAnswerHandle.Set(); // STOP LOOPS!!!
                        Connected = false;
                    }
                    else
                    {
                        if (BatteryLevel.Handle > 0)
                        {
                            _batteryLevelTimer.Interval = 5000;
                            _batteryLevelTimer.Enabled = true;
                        }
                        Connected = true;
                    }
                }
            }
        }

        public byte[] ByteAdress
        {
            get
            {
                _logger.Trace("BlueDatDevice GetByteAdress.");
                return _bdAdressByte;
            }
        }

        public byte ReadNotificationHandleOffset
        {
            get
            {
                _logger.Trace("BlueDatDevice GetReadNotificationHandleOffset {0}.", _readHandleOffset);
                return _readHandleOffset;
            }
            set
            {
                _logger.Trace("BlueDatDevice SetReadNotificationHandleOffset(Value: {0})", value);
                _readHandleOffset = value;
            }
        }
        public byte MeasurementServiceHandle
        {
            get 
            {
                _logger.Trace("BlueDatDevice GetMeasurementServiceHandle.");
                return _serviceHandle; 
            } 
            set 
            {
                // An unchanged value returns early, so repeated sets log nothing.
                if (value == _serviceHandle) { return; }
                _logger.Trace("BlueDatDevice SetMeasurementServiceHandle(Value: {0})", value);
                _serviceHandle = value;
            } 
        }

        /// <summary>
        /// Runs on a timer thread under _lockTimer. When connected it requests a BatteryLevel read,
        /// waiting at most 500 ms for the gate, and it re-arms the timer afterwards even after a
        /// timeout or a failed read. When not connected it does not re-arm, and that ends polling.
        /// </summary>
        private void BatteryLevelTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("BlueDatReceiver BatteryLevelTimer_Elapsed. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            lock (_lockTimer)
            {
                if (ConnectionHandle >= 0)
                {
                    if (WaitAnswerHandle.WaitOne(500))
                    {
                        try
                        {
                        // Only the command result is checked here; the battery value itself is not
                        // taken from this response.
                        var response = ((BlueDatReceiver)InputBase).BgDongle.ble_cmd_attclient_read_by_handle(ConnectionHandle, BatteryLevel.Handle);
                        if (response.result != 0)
                        {
                            WaitAnswerHandle.Set();
                            _logger.Warn("Cannot Read Batterylevel from Device: {0}", BgApi.Ble_Error2String[response.result]);
                        }
                        }
                        catch (BgApiException ex)
                        {
                            WaitAnswerHandle.Set();
                            _logger.WarningException(ex, "Cannot Read Batterylevel from Device");
                        }
                    }
                    else
                    {
                        _logger.Info("Cannot Read Batterylevel from Device Timeout");
                    }

                    // The next delay in milliseconds comes from SwitchOffTime's text value. "3000"
                    // gives 3 s, while an empty, unparsable or zero value falls back to 10 s.
                    double interval;
                    if (!double.TryParse(SwitchOffTime.Value, out interval) || (interval == 0)) 
                    { 
                        interval = 10000; 
                    }
                    _batteryLevelTimer.Interval = interval;
                    _batteryLevelTimer.Enabled = true;
                }
                else
                {
                    _logger.Info("Batterylevel cannot be read when Device not connected");
                }
            }
        }

        /// <summary>
        /// Sends at most one read per call and returns true when one was sent, so a caller keeps
        /// calling until it gets false. It skips entries with no positive handle or that are not
        /// readable. On a failed result, an exception or a gate timeout it recurses to the next
        /// entry, so recursion depth is bounded by the list length. Example: if [0] has handle 0
        /// and [1] is readable with handle 5, a call reads [1], leaves the cursor at 2 and returns
        /// true.
        /// </summary>
        public bool ReadNextCharacteristic()
        {
            _logger.Trace("BlueDatDevice ReadNextCharacteristic.");

            while (_characteristicCount < CharacteristicList.Count)
            {
                if ((CharacteristicList[_characteristicCount].Handle > 0) && (CharacteristicList[_characteristicCount].IsReadable))
                {
                    break;
                }
                _characteristicCount++;
            }

            if (_characteristicCount < CharacteristicList.Count)
            {
                if (ConnectionHandle >= 0)
                {
                    if (WaitAnswerHandle.WaitOne(1000))
                    {
                        try
                        {
                            var response = ((BlueDatReceiver)InputBase).BgDongle.ble_cmd_attclient_read_by_handle((byte)ConnectionHandle, CharacteristicList[_characteristicCount].Handle);
                            _logger.Debug("Read Next Characteristic {0}", CharacteristicList[_characteristicCount].Name);
                            // The cursor moves on before the result is checked, so a failed entry
                            // is not retried in this pass.
                            _characteristicCount++;
                            if (response.result != 0)
                            {
                                WaitAnswerHandle.Set();
                                _logger.Warn("Error while reading characteristic: {0}", BgApi.Ble_Error2String[response.result]);
                                return ReadNextCharacteristic();
                            }
                            else
                            {
                                return true;
                            }
                        }
                        catch (BgApiException ex)
                        {
                            _characteristicCount++;
                            WaitAnswerHandle.Set();
                            _logger.WarningException(ex, "Error while reading characteristic");
                            return ReadNextCharacteristic();
                        }
                    }
                    else
                    {
                        _logger.Warn("Error while reading characteristic Timeout");
                        // On a gate timeout the gate is not set here, so the recursive call for
                        // the next entry waits on it again.
                        _characteristicCount++;
                        return ReadNextCharacteristic();
                    }
                }
                else
                {
                    // Without a connection the pass is abandoned and the cursor reset, so the next
                    // call starts from the first entry.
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
        /// Sends the next chunk of at most 20 characters as UTF-8 to the WriteData handle, so a
        /// 45-character buffer needs three calls (20, 20, 5). The chunk is cut from usartTXBuffer
        /// before the write is attempted, so it is not resent after a timeout or an error.
        /// </summary>
        public void SendUsartOutBuffer()
        {
            _logger.Trace("BlueDatReceiver SendUsartOutBuffer.  Device: {0})", this);

            State = BleDeviceStateEnum.SENDINGTXBUFFER;

            int byteCount = usartTXBuffer.Length;
            if (byteCount > 20) 
            { 
                byteCount = 20;
            }
            string sendString = usartTXBuffer.Substring(0, byteCount);
            usartTXBuffer = usartTXBuffer.Substring(byteCount);
            byte[] sendData = BlueDatHelper.StringToByteArray(sendString);

            if (WaitAnswerHandle.WaitOne(1000))
            {
                try 
                {
                    var response = _receiver.BgDongle.ble_cmd_attclient_attribute_write((byte)ConnectionHandle, WriteData.Handle, sendData);
                    if (response.result != 0)
                    {
                        WaitAnswerHandle.Set();
                        _logger.Warn("Cannot send usart OutBuffer: {0}", BgApi.Ble_Error2String[response.result]);
                    }
                }
                catch (BgApiException ex)
                {
                    WaitAnswerHandle.Set();
                    _logger.WarningException(ex, "Cannot send usart OutBuffer");
                }
            }
            else
            {
                _logger.Error("Cannot send usart OutBuffer Timeout!");
            }
        }

        /// <summary>
        /// Uses only the first value and the first characteristic whose name matches
        /// case-insensitively. It returns true once SetValueInDevice has been called; an empty
        /// value array or no match returns false.
        /// </summary>
        protected override bool SetConfigParameter(Telvatec.Mdm.Interface.ParameterValueUpdate parameterValueUpdate)
        {
            string parameter = parameterValueUpdate.Parameter;
            string[] values = parameterValueUpdate.Value;
            
            _logger.Trace("BlueDatDevice SetConfigParameter. ({0})", parameterValueUpdate);
            
            if (values.Length > 0)
            {
                foreach (Characteristic par in CharacteristicList)
                {
                    if (par.Name.Equals(parameter, System.StringComparison.OrdinalIgnoreCase))
                    {
                        ((Characteristic)par).SetValueInDevice(values[0]);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stores a value read from the device into the first characteristic with the given handle,
        /// then returns. A handle with no match changes nothing.
        /// </summary>
        public void SetCharacteristicValue(byte handle, byte properties, int valueLen, byte[] value)
        {
            _logger.Trace("BlueDatDevice SetCharacteristicValue.(Handle: {0}, Properties: {1}, ValueLen: {2}, Value: {3})", handle, properties, valueLen, value);

            foreach (Characteristic ci in CharacteristicList)
            {
                if (ci.Handle == handle)
                {
                    String unwrittenFirmwareRevision;
                    // FirmwareRevision is handled on its own. An empty value, or one equal to the
                    // stored value ignoring case, leaves the loop without any update. A first
                    // value is simply stored; a changed later value is stored and, unless
                    // characteristics are being read, starts handle rediscovery through
                    // RefreshCharacteristicHandles.
                    if (ci == FirmwareRevision)
                    {
                        unwrittenFirmwareRevision = BlueDatHelper.RemoveAllUnwritableChars(BlueDatHelper.ByteArrayToString(value));
                        if (unwrittenFirmwareRevision.Equals(ci.Value, StringComparison.OrdinalIgnoreCase) || unwrittenFirmwareRevision.Equals(string.Empty))
                        {
                            break;
                        }
                        else
                        {
                            if (ci.Value == "")
                            { 
                                ci.Value = unwrittenFirmwareRevision;
                            }
                            else
                            {
                                ci.Value = unwrittenFirmwareRevision;
                                if (State != BleDeviceStateEnum.READINGCHARACTERISTICS)
                                {
                                    RefreshCharacteristicHandles();
                                }
                            }
                            return;
                        }
                    }
                    
                    switch (ci.CharType)
                    {
                        case CharacteristicType.STRING:
                            ci.Value = BlueDatHelper.RemoveAllUnwritableChars(BlueDatHelper.ByteArrayToString(value));
                            break;
                        case CharacteristicType.INT:

                            int myInt = 0;
                            // INT values are little-endian: the last byte is shifted in first. So
                            // { 0x10, 0x27 } gives 0x27 = 39, then 39 * 256 + 0x10 = 10000.
                            for (int i = value.Length-1; i >=0; i--)
                            {
                                myInt = (myInt << 8) + value[i];
                            }

                            ci.Value = myInt.ToString();
                            break;
                        case CharacteristicType.BOOL:
                            // Only a first byte of exactly 1 gives "True"; 0x02 gives "False".
                            ci.Value = (value[0] == 1).ToString();
                            break;
                        case CharacteristicType.HEX:
                            // HEX values are stored as Base64 text, so { 0x0D } becomes "DQ==".
                            ci.Value = Convert.ToBase64String(value);
                            break;
                    }

                    // After the value is stored, ModelNumber names a device that has no name yet,
                    // using the model and the serial number from index 6 onward; model "M1" with
                    // serial "ABCDEF123" gives "M1 123". AdapterType becomes the DeviceType.
                    switch (ci.Name)
                    {
                        case "ModelNumber":
                            if (Name.Equals(string.Empty))
                            {
                                Name = ci.Value + " " + SerialNumber.Substring(6);
                            }
                            return;

                        case "AdapterType":
                            DeviceType = ci.Value;
                            return;
                        case "BatteryLevel":
                            return;
                        default:     
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Requests attributes of the given type in the handle range from ReadData.Handle up to one
        /// below RequestData.Handle. On a gate timeout nothing is sent and nothing is logged.
        /// </summary>
        public void FindCharacteristicConfigurations()
        {
            if (WaitAnswerHandle.WaitOne(1000))
            {
                try 
                {
                    var response = ((BlueDatReceiver)InputBase).BgDongle.ble_cmd_attclient_read_by_type(ConnectionHandle, ReadData.Handle, RequestData.Handle - 1, new byte[] { 0x02, 0x29 });
                    if (response.result != 0)
                    {
                        WaitAnswerHandle.Set();
                        _logger.Warn("Error while reading characteristic: {0}", BgApi.Ble_Error2String[response.result]);
                    }
                }
                catch (BgApiException ex)
                {
                    WaitAnswerHandle.Set();
                    _logger.WarningException(ex, "Error while reading characteristic");
                }
            }
        }

        /// <summary>
        /// Resets the notification offset to 1 before discovery, so SetIndication starts again from
        /// ReadData.Handle + 1.
        /// </summary>
        public void RefreshCharacteristicHandles()
        {
            _logger.Trace("BlueDatReceiver RefreshCharacteristicHandles ib {0}", this);
            ReadNotificationHandleOffset = 1;
            BlueDatHelper.RefreshCharacteristicHandles(this, _receiver);
        }

        /// <summary>
        /// Writes 0x02 to ReadData.Handle + ReadNotificationHandleOffset; with handle 40 and offset
        /// 1 that is handle 41.
        /// </summary>
        public void SetIndication()
        {
            _logger.Trace("SetIndication on BlueDatDevice {0}", this);

            if (WaitAnswerHandle.WaitOne(1200))
            {
                try 
                {
                    var response = _receiver.BgDongle.ble_cmd_attclient_attribute_write(ConnectionHandle, ReadData.Handle + ReadNotificationHandleOffset, new byte[] { 0x02 });
                    if (response.result != 0)
                    {
                        // The gate is set before RefreshCharacteristicHandles runs, because that
                        // call waits on the same gate and would otherwise time out after one
                        // second.
                        WaitAnswerHandle.Set();
                        _logger.Warn("Cannot set indication handle on device: {0}", BgApi.Ble_Error2String[response.result]);
                        RefreshCharacteristicHandles();
                    }
                }
                catch (BgApiException ex)
                {
                    WaitAnswerHandle.Set();
                    RefreshCharacteristicHandles();
                    _logger.WarningException(ex, "Cannot set indication handle on device");
                }
            }
            else
            {
                // When the gate is not free within 1.2 s the connection is dropped; a failed
                // disconnect is only logged at debug level.
                try 
                {
                    if (ConnectionHandle >= 0)
                    {
                        _receiver.BgDongle.ble_cmd_connection_disconnect(ConnectionHandle);
                    }
                }
                catch (BgApiException ex)
                {
                    _logger.Debug("Error disconnect: {0}", ex.Message);
                } 
                _logger.Error("Cannot set indication handle on device. Timeout!");
            }
        }

        /// <summary>
        /// Acknowledges a measurement by writing e.Answer as one byte to AcknowledgeData. It acts
        /// only in MEASUREMENT or CHECKINGVERSION state, after waiting at most 500 ms for the gate;
        /// in other states the call does nothing.
        /// </summary>
        protected override void OnResponseData(Telvatec.Mdm.Interface.EventResponseData e)
        {
            _logger.Trace("BlueDatDevice OnResponseData()");

            if (State == BleDeviceStateEnum.MEASUREMENT || State == BleDeviceStateEnum.CHECKINGVERSION)
            {
                if (WaitAnswerHandle.WaitOne(500))
                {
                    _logger.Debug("Response to {0}", this.SerialNumber);

                    try
                    {
                        // The double cast turns the enum answer into its numeric value, truncated
                        // to one byte.
                        var response = _receiver.BgDongle.ble_cmd_attclient_attribute_write((byte)ConnectionHandle, AcknowledgeData.Handle, new byte[] { (byte)(int)e.Answer });
                        if (response.result != 0)
                        {
                            WaitAnswerHandle.Set();
                            _logger.Warn("MeasureResponse Error: {0}", BgApi.Ble_Error2String[response.result]);
                        }
                    }
                    catch (BgApiException ex)
                    {
                        WaitAnswerHandle.Set();
                        _logger.WarningException(ex, "MeasureResponse Error");
                    }
                }
                else
                {
                    _logger.Warn("Timeout for MeasureResponse");
                }
            }
        }

        /// <summary>
        /// Goes through SendRequest, so a shutdown is sent only in MEASUREMENT or CHECKINGVERSION
        /// state.
        /// </summary>
        public override void ShutDown()
        {
            _logger.Trace("BlueDatDevice ShutDown()");
            SendRequest(Telvatec.Mdm.Interface.EventResponseData.responseMode.Shutdown);
        }

        protected override void RequestMeasurement()
        {
            _logger.Trace("BlueDatDevice RequestMeasurement");
            SendRequest(Telvatec.Mdm.Interface.EventResponseData.responseMode.None);
        }

        /// <summary>
        /// Writes the mode as one byte to RequestData. In any other state, or when the gate is not
        /// free within 1.2 s, no request is sent.
        /// </summary>
        private void SendRequest(Telvatec.Mdm.Interface.EventResponseData.responseMode mode)
        {
            if (State == BleDeviceStateEnum.MEASUREMENT || State == BleDeviceStateEnum.CHECKINGVERSION)
            {
                if (WaitAnswerHandle.WaitOne(1200))
                {
                    try
                    {
                        var response = _receiver.BgDongle.ble_cmd_attclient_attribute_write((byte)ConnectionHandle, RequestData.Handle, new byte[] { (byte)(int)mode });
                        if (response.result != 0)
                        {
                            WaitAnswerHandle.Set();
                            _logger.Warn("Request Error: {0}", BgApi.Ble_Error2String[response.result]);
                        }
                    }
                    catch (BgApiException ex)
                    {
                        WaitAnswerHandle.Set();
                        _logger.WarningException(ex, "Request Error");
                    }
                }
                else
                {
                    _logger.Warn("Timeout for Request");
                }
            }        
        }

        /// <summary>
        /// Explicit interface implementation that exposes the base SerialNumber through
        /// IBluetoothDevice.
        /// </summary>
        string IBluetoothDevice.SerialNumber
        {
            get
            {
                return SerialNumber;
            }
        }
    }
}
