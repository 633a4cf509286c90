using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Timers;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Base class for all devices. All devices sould be derived from this class. The two derrived usefull device 
    /// classes are MeasurementDevice and RequestDevice.
    /// </summary>
    public interface IDeviceBase
    {
        IInputBase InputBase { get; set; }

        /// <summary>
        /// Sets a device Parameter. May be called from the GUI.
        /// </summary>
        /// <param name="parameterValueUpdate">ParameterValueMap that holds the parameter and its value.</param>
        void SetParameter(ParameterValueUpdate parameterValueUpdate);
        /// <summary>
        /// Gets a device parameter. May be called from the GUI.
        /// </summary>
        /// <param name="parameter">Parameter name.</param>
        /// <returns>String-fied parameter.</returns>
        String[] GetParameter(String parameter);

        bool Connected { get; set; }
    }

    /// <summary>
    /// Declares the DeviceBase class to be a datacontract for WCF.
    /// </summary>
    [KnownType(typeof(DeviceBase))]
    [DataContract(Namespace = "http://Telvatec.Mdm")]
    public abstract class DeviceBase:IDeviceBase
    {
        private static Logger _logger = LogManager.GetLogger();
        private object _lockInputBase = new object();
        private IInputBase _inputBase;
        private string _serialNumber;
        private string _deviceType;
        private bool _connected;
        // Configparameter

        protected Dictionary<string, string[]> parameterList;

        private string _name;
        private bool _hasError;

        /// <summary>
        /// Constructor for the DeviceBase class. The class is needed if you create your own input plugin.
        /// The class must be the base class for all devices.
        /// </summary>
        /// <param name="inputBase">Inputbase that the device belongs to.</param>
        /// <param name="serialNumber">Serialnumber of the device.</param>
        protected DeviceBase(IInputBase inputBase, string serialNumber)
        {
            // InputBase must be set before parameterList is built, because the "Id" entry reads
            // InputBase.Id.
            if (inputBase == null) throw new ArgumentNullException("inputBase");
            _inputBase = inputBase;
            Connected = false;
            
            if((serialNumber == null) || (serialNumber.Length == 0))
            {
                // Empty serial numbers also throw ArgumentNullException, not ArgumentException.
                throw new ArgumentNullException("Serial number must not be null and not empty.");
            }
            _serialNumber = serialNumber;
            _name = "";
            _hasError = false;
            DeviceCatagory = DeviceCatagoryEnum.MeasurementDevice;
            // Defaults to the runtime type name of the derived class.
            DeviceType = this.GetType().Name;
            // The "Id" entry holds the owning input's id at construction time. It is not updated
            // if InputBase is changed later.
            parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                {"name", new String[]{ _name } },
                {"hasError", new String[]{ _hasError.ToString() } },
                { "Id", new string[]{InputBase.Id} }
             };
        }
        

        /// <summary>
        /// Gets or sets the category of the device.
        /// </summary>
        #region Properties.
        [DataMember(Name = "DeviceCatagory", IsRequired = true, Order = 1001)]
        public DeviceCatagoryEnum DeviceCatagory { get; set; }

        [DataMember(Name = "DeviceType", IsRequired = true, Order = 1002)]
        public string DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                _deviceType = value;
            }
        }

        /// <summary>
        /// Gets the device serial number.
        /// </summary>       
        public String SerialNumber
        {
            get
            {
                _logger.Trace("GetSerialNumber");
                return _serialNumber;
            }
        }

        /// <summary>
        /// Gets or sets the input the device belongs to.
        /// </summary>       
        [DataMember(Name = "SerialNumber", IsRequired = false, Order = 1003)]
        public IInputBase InputBase
        {
            get
            {
                lock (_lockInputBase)
                {
                    return _inputBase;
                }
            }
            set
            {
                lock (_lockInputBase)
                {
                    _inputBase = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the devices name.
        /// </summary>
        [DataMember(Name = "Name", IsRequired = false, Order = 1004)]
        public String Name
        {
            get
            {
                _logger.Trace("GetName");
                return _name;
            }
            // Does not update parameterList; SetParameter writes both.
            set
            {
                _logger.Trace("Set_Name");
                _name = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating wether the device has an error.
        /// </summary>
        [DataMember(Name = "HasError", IsRequired = false, Order = 1005)]
        public bool HasError
        {
            get
            {
                _logger.Trace("GetHasError");
                return _hasError;
            }
            // Not mirrored into parameterList, so the "hasError" entry keeps its constructor
            // value.
            set
            {
                _logger.Trace("SetHasError(Value: {0})", value);
                _hasError = value;
            }
        }

        /// <summary>
        /// Gets or sets if the device is connected or not.
        /// </summary>
        public bool Connected
        {
            get
            {
                _logger.Trace("GetConnected");
                return _connected;
            }
            set
            {
                _logger.Trace("SetConnected(Value: {0})", value);
                _connected = value;
            }
        }
        #endregion

        #region Methods

        public void NewResponseEvent(EventResponseData e)
        {
            _logger.Trace("NewResponseEvent(Event: {0}", e);
            if (e != null)
            {
            }
            else
            {
                _logger.Error("NewResponseEvent Null Execption(Event: {0}", e);
                throw new ArgumentNullException("e");
            }
        }

        /// <summary>
        /// This methode tries to set device parameter.
        /// Standard device parameters are:
        /// name - <p> *Name of the device.* </p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). The true value is set from the derivative class of DeviceBase .
        /// To set the error value, SetHasError from the derivative class.* </p>
        /// 
        /// additional device specific parameter can be found in the derivati√ve classes documentation.
        /// </summary>
        /// <param name="parameterValueUpdate"></param>
        public virtual void SetParameter(ParameterValueUpdate parameterValueUpdate)
        {
            _logger.Trace("DeviceBase SetParameter:" + parameterValueUpdate);
            if (parameterValueUpdate != null)
            {
                // Has no effect because ParameterValid never goes back to false. A true set by a
                // derived class before this base call stays true.
                parameterValueUpdate.ParameterValid = false;
                if (parameterValueUpdate.Parameter.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    parameterValueUpdate.ParameterValid = true;
                    if (parameterValueUpdate.Value.Length > 0)
                    {
                        if (parameterValueUpdate.Value[0] != null)
                        {
                            Name = parameterValueUpdate.Value[0];
                            // Kept in step with Name so GetParameter("name") returns the new
                            // value.
                            parameterList["name"] = new string[] { Name };
                            parameterValueUpdate.ValueValid = true;
                        }
                        else
                        {
                            _logger.Error("DeviceBase SetParameter - Value Exception:" + parameterValueUpdate);
                            throw new InvalidValueException(SerialNumber, parameterValueUpdate.Parameter, parameterValueUpdate.Value);
                        }
                    }
                    else
                    {
                        _logger.Error("DeviceBase SetParameter - Value Exception:" + parameterValueUpdate);
                        throw new InvalidValueException(SerialNumber, parameterValueUpdate.Parameter, parameterValueUpdate.Value);
                    }
                }
                else if (parameterValueUpdate.Parameter.Equals("requestRestart", StringComparison.OrdinalIgnoreCase))
                {

                }
                else
                {
                    //in derived classes check if one of those checks could apply
                    _logger.Trace("DeviceBase SetParameter: " + parameterValueUpdate.Parameter);
                }
            }
            else
            {
                _logger.Error("DeviceBase SetParameter - Null Exception:" + parameterValueUpdate);
                throw new ArgumentNullException("parameterValueUpdate");
            }
        }

        /// <summary>
        /// This methode tries to get parameter from the device.
        /// Common device parameters are;
        /// name - <p>*Name of the device.*</p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). The true value is set from the derivative class of DeviceBase .
        /// To set the error value, SetHasError from the derivative class.* </p>
        /// 
        /// additional device specific parameter can be found in the derivati√ve classes documentation.
        /// </summary>
        public virtual String[] GetParameter(string parameter)
        {
            _logger.Trace("GetParameter. Parameter = {0}", parameter);
            // Keys ignore case. A null parameter makes ContainsKey throw ArgumentNullException.
            if (parameterList.ContainsKey(parameter))
            {
                return parameterList[parameter];
            }
            else
            {
                _logger.Error("GetParameter - Invalid Parameter:" + parameter);
                throw new InvalidConfigParameterException(parameter);
            }
        }
        #endregion

        
    }
}
