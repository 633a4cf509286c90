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
    public abstract partial class DeviceBase:IDeviceBase
    {
        private bool _hasError;

        #region Properties.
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
        #endregion

        
    }
}
