using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;
using Telvatec.Mdm.BgApiDriver;
using System.Timers;

namespace Telvatec.Mdm.Plugins
{   
    /// <summary>
    /// Request transmitter over Bluetooth Low Energy. It counts as connected only for one second
    /// after each advertisement that carries a new request number, and otherwise while a connection
    /// handle of zero or more is set.
    /// </summary>
    public class BlueDatRequestDevice : RequestDevice, IBluetoothDevice
    {
        public Characteristic DeviceName { get; set; }
        public Characteristic ManufacturerName { get; set; }
        public Characteristic ModelNumber { get; set; }
        public Characteristic SerialNumberS { get; set; }
        public Characteristic HardwareRevision { get; set; }
        public Characteristic FirmwareRevision { get; set; }
        public Characteristic OrderNumber { get; set; }
        public Characteristic Distributor { get; set; }
        public Characteristic Type { get; set; }

        // Logger instance
        private static Logger _logger = LogManager.GetLogger();

        // Variables
        private BlueDatReceiver _receiver;
        /// <summary>
        /// A negative value means no link. The ConnectionHandle setter maps it to the DISCONNECTED
        /// state.
        /// </summary>
        private int _connectionHandle;
        /// <summary>
        /// Cursor into CharacteristicList used by ReadNextCharacteristic. It survives between calls
        /// and is reset to 0 only when a pass finishes.
        /// </summary>
        private int _characteristicCount;
        private byte[] _bdAdressByte;
        private System.Timers.Timer _connectedTimer;
        /// <summary>
        /// Starts at 0, so the first advertisement whose request number is 0 raises no request
        /// event.
        /// </summary>
        private int _lastRequestNumber;

        public BlueDatRequestDevice(byte[] bdaddr, string serialNumber, string name, IInputBase inputBase)
            : base(inputBase, serialNumber)
        {
            // AutoReset stays true, so without SetConnected turning it off, Elapsed would repeat.
            // The handler disables it on the first tick.
            _connectedTimer = new System.Timers.Timer(1000); // 1 sec
            _connectedTimer.Elapsed += ConnectedTimer_Elapsed;

            _logger.Trace("BlueDatRequestDevice Constructor");

            _receiver = inputBase as BlueDatReceiver;
            _bdAdressByte = bdaddr;

            Name = name;
            DeviceType = "blue-DAT Request Device";

            // create Characteristics
            CharacteristicList = new List<Characteristic>();
            // CharacteristicList must exist before this call, because the Characteristic
            // constructor adds itself to the list. The order of these constructions is the order
            // in which they are read.
            DeviceName = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "DeviceName",
                                            new byte[2] { 0x2A, 0x00 }, // Device Name
                                            CharacteristicType.STRING);

            ManufacturerName = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "ManufacturerName",
                                            new byte[2] { 0x2A, 0x29 }, // Manufacturer Name
                                            CharacteristicType.STRING);

            ModelNumber = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "ModelNumber",
                                            new byte[2] { 0x2A, 0x24 }, // Model Number
                                            CharacteristicType.STRING);

            SerialNumberS = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "SerialNumberS",
                                            new byte[2] { 0x2A, 0x25 }, // Serial Number
                                            CharacteristicType.STRING);

            HardwareRevision = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "HardwareRevision",
                                            new byte[2] { 0x2A, 0x27 }, // Hardware Revision
                                            CharacteristicType.STRING);

            FirmwareRevision = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "FirmwareRevision",
                                            new byte[2] { 0x2A, 0x26 }, // Firmware Revision
                                            CharacteristicType.STRING);

            // These 16-byte entries are full UUIDs. The two-byte entries above are short UUIDs.
            OrderNumber = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "OrderNumber",
                                            new byte[16] { 0xC5, 0xEB, 0x04, 0x17, 
                                                           0xA2, 0x63, 0x45, 0x9A, 
                                                           0xA0, 0x95, 0xA3, 0xC9, 
                                                           0x4B, 0x9B, 0xD4, 0x4C },
                                            CharacteristicType.STRING);

            Distributor = new Characteristic(this as DeviceBase, this as IBluetoothDevice,
                                            parameterList, "Distributor",
                                            new byte[16] { 0x83, 0x0A, 0xCD, 0x9C, 
                                                           0x72, 0x0F, 0x40, 0xA1, 
                                                           0xBC, 0x25, 0x61, 0x91,
                                                           0x90, 0x01, 0xCD, 0xB6 }, 
                                            CharacteristicType.STRING);

            Type = new Characteristic(this as DeviceBase, this as IBluetoothDevice, 
                                            parameterList, "Type",
                                            new byte[16] { 0x20, 0x13, 0xFD, 0x32, // 2013FD32-1A1C-4995-BD64-87A0E2974A24
                                                           0x1A, 0x1C, 0x49, 0x95, // Model Number: (Device Type)
                                                           0xBD, 0x64, 0x87, 0xA0, // Die Aufstellung bezieht sich auf die interne Darstellung bzw. die Berechnung 
                                                           0xE2, 0x97, 0x4A, 0x24 // im Speicher und steht somit umgedreht (gespiegelt).
                                            }, CharacteristicType.STRING);

            State = BleDeviceStateEnum.DISCONNECTED; // Device is offline
            // The handle starts signalled, so the first read or write can go ahead without waiting
            // for an earlier answer.
            WaitAnswerHandle = new AutoResetEvent(true); // Set waitAnswerHandle - use this handle in all are with aSync calls
            IsActive = true; // Allways TRUE, not configurable
        }

        // Properties
        /// <summary>
        /// List from all Characteristics ob this Service of Device
        /// </summary>
        public List<Characteristic> CharacteristicList { get; private set; }

        /// <summary>
        /// Connection Handle from this Device
        /// </summary>
        public int ConnectionHandle
        {
            get
            {
                _logger.Trace("BlueDatDevice GetConnectionHandle.");
                return _connectionHandle;
            }
            // Any negative value, not only -1, counts as disconnected. Zero counts as a valid
            // connection.
            set
            {
                _logger.Trace("BlueDatDevice SetConnectionHandle.(Value: {0})", value);
                _connectionHandle = value;

                // Check if handle = -1 then device is not connected, but the DEVICE is offline
                // In all other cases the device is online
                if (_connectionHandle < 0)
                {
                    State = BleDeviceStateEnum.DISCONNECTED; // Device is offline
                    // Releases any reader or writer blocked on WaitAnswerHandle so it does not
                    // wait out its timeout after the link drops.
                    WaitAnswerHandle.Set(); // Set waitAnswerHandle to free 
                    Connected = false;
                }
                else
                {
                    Connected = true;
                }
            }
        }

        /// <summary>
        /// Adress from the Device
        /// -get adress as byte array
        /// </summary>
        public byte[] ByteAdress
        {
            get
            {
                _logger.Trace("BlueDatDevice GetByteAdress.");
                return _bdAdressByte;
            }
        }

        /// <summary>
        /// Current Connect State from the Device
        /// </summary>
        public BleDeviceStateEnum State { get; set; }

        /// <summary>
        /// Handle thats waits for the reaction from the Device
        /// </summary>
        public AutoResetEvent WaitAnswerHandle { get; private set; }

        // Methods
        /// <summary>
        /// Read the next not read Characteristic
        /// </summary>
        /// <returns></returns>
        public bool ReadNextCharacteristic()
        {
            _logger.Trace("BlueDatRequestDevice ReadNextCharacteristic.");

            // searching for not read Characteristics (Parameter <> -1)
            while (_characteristicCount < CharacteristicList.Count)
            {
                // A handle of 0 means the handle was never resolved. Such entries, and entries
                // that are not readable, are skipped.
                if (CharacteristicList[_characteristicCount].Handle > 0 && CharacteristicList[_characteristicCount].IsReadable)
                {
                    break; // finding a Characteristic with no Parameter (-1)
                }
                else
                {
                    _characteristicCount++;
                }
            }

            // if no Parameter == -1 is found, break this method
            if (_characteristicCount < CharacteristicList.Count)
            {
                // make sure device is connected
                if (ConnectionHandle >= 0)
                {
                    // wait for a signal on the event handle before we read the next attribute from the client
                    if (WaitAnswerHandle.WaitOne(1000))
                    {
                        try
                        {
                            // read until parameter is empty
                            BgApi.ble_msg_attclient_read_by_handle_rsp_t response;
                            response = ((BlueDatReceiver)InputBase).BgDongle.ble_cmd_attclient_read_by_handle(
                                            (byte)ConnectionHandle,
                                            CharacteristicList[_characteristicCount].Handle);

                            _logger.Debug("Read Next Characteristic {0}", CharacteristicList[_characteristicCount].Name);

                            // Advances before the result is checked, so a failed characteristic is
                            // skipped rather than retried.
                            _characteristicCount++;

                            if (response.result != 0)
                            {
                                WaitAnswerHandle.Set();
                                _logger.Warn("Error while reading characteristic: {0}", BgApi.Ble_Error2String[(ble_error)response.result]);
                                // The recursion depth is at most the number of remaining
                                // characteristics, because the cursor grows on every path.
                                return ReadNextCharacteristic();
                            }

                            return true;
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
                        // On timeout the handle is not set again. Each later attempt waits a
                        // further second unless the answer arrives.
                        _logger.Warn("Error while reading characteristic Timeout");
                        _characteristicCount++;
                        return ReadNextCharacteristic();
                    }
                }
            }

            // Also reached while disconnected, which abandons the current pass without reading
            // anything.
            _characteristicCount = 0;
            return false;
        }

        /// <summary>
        /// Search all Handles of these Device Characteristics and set these Handles
        /// </summary>
        public void RefreshCharacteristicHandles()
        {
            _logger.Trace("BlueDatReceiver RefreshCharacteristicHandles ib {0}", this);
            BlueDatHelper.RefreshCharacteristicHandles(this, _receiver);
        }

        /// <summary>
        /// Update changed Parameter from device (No Change request)
        /// </summary>
        /// <param name="handle">Value Handle</param>
        /// <param name="properties">Characteristic Properties</param>
        /// <param name="valueLen">Byte Value length</param>
        /// <param name="value">Value</param>
        public void SetCharacteristicValue(byte handle, byte properties, int valueLen, byte[] value)
        {
            // Linear search by handle. Only the first characteristic with a matching handle is
            // updated, so duplicate handles leave the later ones stale.
            _logger.Trace("BlueDatDevice SetCharacteristicValue.(Handle: {0}, Properties: {1}, ValueLen: {2}, Value: {3})", handle, properties, valueLen, value);

            // get Characteristic with the right handle and update the value
            foreach(Characteristic ch in CharacteristicList)
            {
                if (ch.Handle == handle)
                {
                    if (ch == FirmwareRevision)
                    {
                        // Firmware have \r\n on the end and sometimes " " on the front
                        string firmwareStr = BlueDatHelper.RemoveAllUnwritableChars(BlueDatHelper.ByteArrayToString(value));
                        // An unchanged version, compared without regard to case, or an empty reply
                        // is ignored.
                        if (firmwareStr.Equals(ch.Value, StringComparison.OrdinalIgnoreCase) || firmwareStr.Equals(String.Empty))
                            break;

                        // The first value read is just stored. A later change to the firmware text
                        // means the device layout may have changed, so handles are looked up again
                        // unless a full read pass is running.
                        if (ch.Value == "")
                        {
                            ch.Value = firmwareStr;
                        }
                        else
                        {
                            ch.Value = firmwareStr;
                            if (State != BleDeviceStateEnum.READINGCHARACTERISTICS)
                            {
                                RefreshCharacteristicHandles();
                            }
                        }
                    }
                    else
                    {
                        // Cast or Convert values
                        switch (ch.CharType)
                        {
                            case CharacteristicType.STRING:
                                ch.Value = BlueDatHelper.RemoveAllUnwritableChars(BlueDatHelper.ByteArrayToString(value));
                                break;
                            // Little-endian. For example bytes {0x34, 0x12} give 0x1234 = 4660.
                            // More than four bytes shift the upper bytes out of the int.
                            case CharacteristicType.INT: // Get Int from Low Endian byte[]
                                int intValue = 0;
                                for (int i = value.Length - 1; i >= 0; i--)
                                {
                                    intValue = (intValue << 8) + value[i];
                                }
                                ch.Value = intValue.ToString();
                                break;
                            case CharacteristicType.BOOL:
                                // Only exactly 0x01 is true. An empty array throws here.
                                ch.Value = (value[0] == 0x01).ToString();
                                break;
                            case CharacteristicType.HEX:
                                // HEX values are held as Base64, matching the decoding in
                                // SetValueInDevice.
                                ch.Value = Convert.ToBase64String(value);
                                break;
                        }

                        // Update trigger value for events
                        switch (ch.Name)
                        {
                            case "ModelNumber":
                                // A name is built only when none was given. SerialNumber needs
                                // more than six characters, for example "ABCDEF1234" gives
                                // "<model> 1234".
                                if (Name.Equals(String.Empty))
                                    Name = ch.Value + " " + SerialNumber.Substring(6);
                                break;
                            case "Type":
                                DeviceType = ch.Value;
                                break;
                            case "BatteryLevel":
                                break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Timer fires after 1000ms to give availability
        /// </summary>
        private void ConnectedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _connectedTimer.Enabled = false;
            Connected = false;
        }

        /// <summary>
        /// Set Connected State for 1s
        /// </summary>
        private void SetConnected()
        {
            // Each new request restarts the one-second window.
            _connectedTimer.Interval = 1000; // give connection for 1000ms
            _connectedTimer.Enabled = true;
            Connected = true;
        }

        /// <summary>
        /// No common parameter implemented
        /// </summary>
        protected override bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate)
        {
            return false;
        }

        /// <summary>
        /// Only 27-byte advertisements carry a request number. It is a little-endian Int16 at
        /// offsets 25 to 26, so values above 32767 read as negative numbers.
        /// </summary>
        internal void CheckAdvertiseData(BgApi.ble_msg_gap_scan_response_evt_t e)
        {
            if (e.data.Length == 27)
            {
                int currentRequestNumber = BitConverter.ToInt16(e.data, 25);

                // update only if we have a new request number
                if (_lastRequestNumber != currentRequestNumber)
                {
                    _lastRequestNumber = currentRequestNumber;
                    SetConnected();
                    base.NewRequestMeasurementEvent(new EventRequestData());
                }
            }
        }
    }
}
