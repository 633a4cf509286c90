using System;
using System.Runtime.Serialization;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// WCF Base Class for Device
    /// </summary>
    [DataContract(Namespace = "http://TELVATEC.DeviceManager")]
    public class DeviceWCFBase
    {
        /// <summary>
        /// Defaults to false, so a new device is inactive until IsActive is set.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Strings start as "" so a fresh instance never returns null from any getter, matching the
        /// setters that reject null.
        /// </summary>
        private string _name = "";
        private string _deviceType = "";
        private string _seriennummer = "";
        private string _inputID = "";
        /// <summary>
        /// Defaults to "", so a device has no output ID until one is assigned.
        /// </summary>
        private string _reactOutputID = "";

        /// <summary>
        /// Active, if device is enabled
        /// </summary>
        [DataMember]
        public bool IsActive
        {
            get { return _active; }
            set { _active = value; }
        }

        /// <summary>
        /// unique name
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                // Null is rejected so every string member stays non-null; callers must pass "" to
                // clear a value.
                if (value == null)
                    throw new ArgumentNullException("value");
                _name = value;
            }
        }

        /// <summary>
        /// Device type (S32M2, Ral2W, etc.)
        /// </summary>
        [DataMember]
        public string DeviceType
        {
            get { return _deviceType; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _deviceType = value;
            }
        }

        /// <summary>
        /// Serial number of device.
        /// </summary>
        [DataMember]
        public string Seriennummer
        {
            get { return _seriennummer; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _seriennummer = value;
            }
        }

        /// <summary>
        /// ID of input, which contains received telegrams.
        /// </summary>
        [DataMember]
        public string InputID
        {
            get { return _inputID; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _inputID = value;
            }
        }

        /// <summary>
        /// ID of output, which transmit outgoing telegrams.
        /// </summary>
        [DataMember]
        public string ReactOutputID
        {
            // Returns "" rather than null when no output ID was set.
            get { return _reactOutputID; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _reactOutputID = value;
            }
        }
    }
}
