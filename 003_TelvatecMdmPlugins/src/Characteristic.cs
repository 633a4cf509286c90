using System;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.BgApiDriver;
using System.Collections.Generic;

namespace Telvatec.Mdm.Plugins
{
    public enum CharacteristicType { STRING, INT, BOOL, HEX }

    /// <summary>
    /// One GATT characteristic of a device. Handle and Value are mirrored into the shared
    /// parameterList entry under Name, as {handle, value}.
    /// </summary>
    public class Characteristic
    {
        // Logger instance
        private static Logger _logger = LogManager.GetLogger();

        // Variables
        private DeviceBase _parentClass;
        private IBluetoothDevice _bluetoothDevice;
        private Dictionary<string,string[]> _parameterList;
        private byte _handle;
        private string _value;
        private bool _readable;

        /// <summary>
        /// This Constructor builds a new Characteristic which holds a value of different types
        /// </summary>
        /// <param name="parentClass">Instance of the ParentClass like DeviceInstance</param>
        /// <param name="bluetoothDevice">Instance of the DeviceInstance</param>
        /// <param name="name">Name of the Characteristic (for Config Events)</param>
        /// <param name="uuid">UUID of the Characteristic on the device</param>
        /// <param name="type">Type of the Characteristic (is value of this UUID).</param>
        public Characteristic(DeviceBase parentClass, IBluetoothDevice bluetoothDevice,Dictionary<string, string[]> parameterList,
                                string name, Byte[] uuid, CharacteristicType type, bool readable = true)
        {
            // update variables on construction
            _logger.Trace("Characteristic Construktor. Parameter: ( ParentClass: {0}, Name: {1}, UUID: {2}, CharacteristicType: {3})", parentClass, name, uuid, type);
            Name = name; // Update Config Name
            UUID = uuid; // UUID from this Characteristic
            CharType = type; // Type of the Characteristic

            _parentClass = parentClass; // Parent Class
            _bluetoothDevice = bluetoothDevice; // Instance to parentClass
            _parameterList = parameterList; // Instance to the ParameterList
            _readable = readable; // is this Characteristic readable?

            //add parameter to list
            if (!parameterList.ContainsKey(Name))
            {
                string[] paramDesc = new string[2] { "0", "" };
                parameterList.Add(Name, paramDesc);
                _bluetoothDevice.CharacteristicList.Add(this);
            }
            _handle = (byte)0;
            parameterList[Name][0] = _handle.ToString();
            _value = "";
            parameterList[Name][1] = _value;
        }

        // Properties:
        /// <summary>
        /// Name of the Characteristic
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// UUID of the Characteristic
        /// </summary>
        public byte[] UUID { get; private set; }

        /// <summary>
        /// Current Type of the Characteristic
        /// </summary>
        public CharacteristicType CharType { get; private set; }

        /// <summary>
        /// Current Handle of the Characteristic
        /// </summary>
        public byte Handle
        {
            get { return _handle; }
            set 
            {
                _logger.Trace("Characteristic {0} SetHandle. Parameter: ( Value: {1})", Name, value);
                // An unchanged handle skips the write to parameterList.
                if (value.Equals(_handle))
                    return;

                _handle = value;
                _parameterList[Name][0] = _handle.ToString();
            }
        }

        /// <summary>
        /// Current Value of the Characteristic
        /// </summary>
        public string Value
        {
            get { return _value; }
            set
            {
                _logger.Trace("Characteristic {0} SetValue. Parameter: ( Value: {1})", Name, value);
                // The config event fires only on a real change. A null value throws here.
                if (value.Equals(_value))
                    return;

                _value = value;
                _parameterList[Name][1] = _value;
                _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
            }
        }

        /// <summary>
        /// Flag for set enable (true) or disable (false) of this Characteristic for ReadNextCharacteristic
        /// </summary>
        public bool IsReadable
        {
            get
            {
                return _readable;
            }
        }

        // Methods
        /// <summary>
        /// Write this Characteristic to the Device
        /// </summary>
        /// <param name="value">New Value for this Characteristic</param>
        /// <returns>Write Success</returns>
        public bool SetValueInDevice(String value)
        {
            _logger.Trace("Characteristic SetValueInDevice. Parameter: ( Value: {0})", value);

            // DeviceBase.SetParameter has stored the requested value under Name; the entry keeps
            // {handle, value} and takes the new value only once the device has it.
            _parameterList[Name] = new string[] { _handle.ToString(), _value };

            // Check if Device is connected
            if (_bluetoothDevice.State != BleDeviceStateEnum.DISCONNECTED)
            {
                // Cast Inputbase
                BlueDatReceiver inputBase = _parentClass.InputBase as BlueDatReceiver;

                // Cast Generic Value to special Type
                byte[] data = new byte[1];
                switch (CharType)
                {
                    case CharacteristicType.BOOL:
                        // Sends one byte, 1 or 0. Any text other than "True" in any case gives
                        // false.
                        data = BitConverter.GetBytes(value.Equals("True", StringComparison.OrdinalIgnoreCase));
                        break;
                    case CharacteristicType.HEX:
                        try
                        {
                            data = Convert.FromBase64String(value);
                        }
                        catch (FormatException)
                        {
                            goto default;
                        }
                        break;
                    case CharacteristicType.INT: // get Low Endian byte array
                        int intValue;
                        if (!Int32.TryParse(value, out intValue))
                            goto default;
                        // Values up to 32767, negative ones included, are sent as two
                        // little-endian bytes, larger ones as four. For example 100 becomes {0x64,
                        // 0x00}.
                        if (intValue <= Int16.MaxValue)
                        {
                            data =  BitConverter.GetBytes((Int16)intValue);
                        }
                        else
                        {
                            data = BitConverter.GetBytes(intValue);
                        }
                        break;
                    case CharacteristicType.STRING:
                        data = BlueDatHelper.StringToByteArray(value);
                        break;
                    default:
                        // Also reached for a value that does not convert. The config event with
                        // the old stored value tells listeners that the write did not take effect.
                        _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
                        return false;
                }

                // Wait for AnswerHandle + 1s
                if (_bluetoothDevice.WaitAnswerHandle.WaitOne(1000))
                {
                    try
                    {
                        BgApi.ble_msg_attclient_attribute_write_rsp_t response;

                        // sends GATT attribute write command to the remote device 
                        response = inputBase.BgDongle.ble_cmd_attclient_attribute_write(_bluetoothDevice.ConnectionHandle, Handle, data);

                        // Check for Error
                        if (response.result != 0)
                        {
                            _bluetoothDevice.WaitAnswerHandle.Set(); //unblock
                            _logger.Warn("Error while writing characteristic to device: {0}", BgApi.Ble_Error2String[(ble_error)response.result]);
                            _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
                            return false;
                        }

                        // The local value is updated only after the dongle accepts the command,
                        // which also raises the config event when the value changed.
                        Value = value;
                        return true;
                    }
                    catch (BgApiException ex)
                    {
                        _bluetoothDevice.WaitAnswerHandle.Set(); //unblock
                        _logger.WarningException(ex, "Error while writing characteristic to device");
                        _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
                        return false;
                    }
                }
                else
                {
                    _logger.Warn("Cannot write to characteristic. Timeout Wait Handle is not set!");
                    _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
                    return false;
                }
            }
            else
            {
                _logger.Warn("Cannot write characteristic {0} to {1}. It's disconnected", Name, value);
                _parentClass.InputBase.FireupdatedDeviceConfigDataEvent(_parentClass.SerialNumber, Name, _parameterList[Name]);
                return false;
            }
        }
    }
}
