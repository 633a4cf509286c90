namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Interface for configure input and connecting devices.
    /// </summary>
    public interface InputConfigInterface
    {
        /// <summary>
        /// Configure an input module.
        /// </summary>
        /// <param name="parameter">parameter name</param>
        /// <param name="value">parameter value(s)</param>
        void SetInputConfigParameter(string parameter, string[] value);
        
        /// <summary>
        /// Read configuration of an input module.
        /// </summary>
        /// <param name="parameter">parameter name</param>
        /// <returns>value(s) of parameter</returns>
        string[] GetInputConfigParameter(string parameter);

        /// <summary>
        /// Configure device connection
        /// </summary>
        /// <param name="serialnumber">serial number of device</param>
        /// <param name="parameter">patameter name</param>
        /// <param name="value">value(s) of parameter</param>
        void SetDeviceConfigParameter(string serialnumber, string parameter, string[] value);

        /// <summary>
        /// Read configuration of device.
        /// </summary>
        /// <param name="serialnumber">serial number of device</param>
        /// <param name="parameter">patameter name</param>
        /// <returns>value(s) of parameter</returns>
        string[] GetDeviceConfigParameter(string serialnumber, string parameter);
    }
}
