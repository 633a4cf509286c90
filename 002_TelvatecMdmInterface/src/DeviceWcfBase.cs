/*
 * Data-contract base that exposes a device's identity to WCF clients: active flag, name, type,
 * category, serial number and owning input id. The string setters log each assignment and reject
 * null with ArgumentNullException, and the string fields start empty, so for an object created
 * through its constructor these properties never return null. Only code in this assembly can set
 * SerialNumber.
 */
using System;
using System.Runtime.Serialization;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    [DataContract(Namespace = "http://Telvatec.Mdm")]
    public class DeviceWcfBase
    {
        static private Logger _logger = LogManager.GetLogger();

        public DeviceWcfBase()
        {
            _logger.Trace("DeviceBase Construktor");

        }

        // Flag ob aktiv oder nicht
        bool _active = false;

        /// <summary>
        /// Accepts any value; DeviceBase sets it from a parsed isActive parameter.
        /// </summary>
        [DataMember]
        public bool IsActive
        {
            get { return _active; }
            set
            {
                _logger.Trace("SetIsActive(Value : {0}", value);
                _active = value;
            }
        }

        // Name des Devices
        private string _name = "";

        /// <summary>
        /// DeviceBase.SetParameter also mirrors a new name under the name parameter.
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                _logger.Trace("SetName(Value : {0}", value);
                if (value == null)
                {
                    _logger.Error("SetName Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }

                _name = value;
            }
        }


        // DeviceType
        private string _deviceType = "";

        [DataMember]
        public string DeviceType
        {
            get { return _deviceType; }
            set
            {
                _logger.Trace("SetDeviceType(Value : {0}", value);
                if (value == null)
                {
                    _logger.Error("SetDeviceType Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }

                _deviceType = value;
            }
        }

        // Device Kategrie z.B. Messgerät / Node
        DeviceCatagoryEnum _deviceCategory;

        /// <summary>
        /// Unlike the string properties, no validation or logging.
        /// </summary>
        [DataMember]
        public DeviceCatagoryEnum DeviceCatagory {
            get { return _deviceCategory; }
            set { _deviceCategory = value; }
        }

        // Seriennummer
        private string _serialNumber = "";

        [DataMember]
        public string SerialNumber
        {
            get { return _serialNumber; }
            // internal, so only code in this assembly, such as the DeviceBase constructor, assigns
            // the serial number.
            internal set
            {
                _logger.Trace("SetSerialNumber(Value : {0}", value);
                if (value == null)
                {
                    _logger.Error("SetSerialNumber Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }

                _serialNumber = value;
            }
        }

        // Einganges ID für die das geräte abhängig ist
        private string _inputId = "";

        [DataMember]
        public string InputId
        {
            get { return _inputId; }
            // Normally set through DeviceBase.InputBase, which copies the input's Id here.
            set {
                _logger.Trace("SetInputId(Value : {0}", value);
                if (value == null)
                {
                    _logger.Error("SetInputId Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }

                _inputId = value;
            }
        }

    }
}
