using Telvatec.Common.Logging;
using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Device that triggers measurements on other devices, named by serial number, when it receives
    /// a request.
    /// </summary>
    public abstract class RequestDevice:DeviceBase
    {
        private static Logger _logger = LogManager.GetLogger();
        private object _lockRequestedDevices = new object();

        /// <summary>
        /// Constructor for the RequestDevice class. Sets the device category to RequestDevice
        /// and starts with no requested devices.
        /// </summary>
        /// <param name="inputBase">Inputbase that the device belongs to.</param>
        /// <param name="serialNumber">Serialnumber of the device.</param>
        public RequestDevice(IInputBase inputBase, string serialNumber):base(inputBase, serialNumber)
        {
            DeviceCatagory = DeviceCatagoryEnum.RequestDevice;
            RequestedDevices = new string[0];
        }


        public String[] RequestedDevices { get; set; }
        

        /// <summary>
        /// Triggers the requests for the requested devices.
        /// </summary>
        public void NewRequestMeasurementEvent(EventRequestData e)
        {
            triggerRequests();
        }


        /// <summary>
        /// Convenience method for triggering a request event for a given measurement device.
        /// </summary>
        /// <param name="serialNumber"></param>
        private void Request(String serialNumber)
        {
            MeasurementDevice device = (Database.Instance.GetDevice(serialNumber) as MeasurementDevice);
            if (device != null)
            {
                device.RequestMeasurementFromDevice();
            }
        }

        /// <summary>
        /// Triggers the devices that are requested. If no devices are requested, the last measure device that has 
        /// on air will be triggered. 
        /// </summary>
        public void triggerRequests()
        {
            // Locked so RequestedDevices cannot be replaced in SetParameter while this loop runs.
            lock (_lockRequestedDevices)
            {
                // With no targets configured, the device that last transmitted is asked instead.
                if (RequestedDevices == null || RequestedDevices.Length == 0)
                {
                    if (Database.Instance.LastTransmitter != null)
                    {
                        Database.Instance.LastTransmitter.RequestMeasurementFromDevice();
                    }
                }
                else
                {
                    foreach (String device in RequestedDevices)
                    {
                        // Serials that are unknown or that do not belong to a MeasurementDevice
                        // are skipped silently.
                        Request(device);
                    }
                }
            }
        }


        public override string[] GetParameter(string parameter)
        {
            _logger.Trace("RequestDevice GetParameter. Parameter = {0}", parameter);
            // Returns the live array, not a copy.
            if (parameter.Equals("RequestedDevices", StringComparison.OrdinalIgnoreCase))
            {
                return RequestedDevices;
            }
            else
            {
                return base.GetParameter(parameter);
            }
        }

        public override void SetParameter(ParameterValueUpdate parameterValueUpdate)
        {
            if (parameterValueUpdate.Parameter.Equals("RequestedDevices", StringComparison.OrdinalIgnoreCase))
            {
                // The value is accepted without checks; an empty array switches back to the
                // last-transmitter fallback.
                parameterValueUpdate.ParameterValid = true;
                parameterValueUpdate.ValueValid = true;
                lock (_lockRequestedDevices)
                {

                    // The caller's array is stored, not a copy. This value is not mirrored into
                    // parameterList.
                    RequestedDevices = parameterValueUpdate.Value;
                }
            }
            else
            {
                base.SetParameter(parameterValueUpdate);
            }
        }
    }
}
