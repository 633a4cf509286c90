using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml.XPath;
using Telvatec.Common.Logging;
using System.Collections;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Base interface for the inputs. All inputs need to implement this interface. 
    /// Provides functionality to the output plugins as well as to the console application.
    /// </summary>
    public interface IInputBase
    {

        /// <summary>
        /// List of stored devices. Modifying the IDictonary will throw an exception.
        /// </summary>
        IDictionary<string, DeviceBase> StoredDevices { get; }

        /// <summary>
        /// List of devices currently in the input Plugin.
        /// </summary>
        IDictionary<string, DeviceBase> NewDevices { get; }

        /// <summary>
        /// Event that occures when an Config Parameter in this input changes.
        /// </summary>
        event EventHandler<EventUpdatedConfig> UpdatedConfigEvent;

        /// <summary>
        /// Event that occures when a new measurement is received form one of the devices that are
        /// connected to this input.
        /// </summary>
        event EventHandler<EventMeasureData> NewMeasureDataEvent;

        /// <summary>
        /// Event that occures when a device parameter changed.
        /// </summary>
        event EventHandler<EventUpdatedConfig> UpdatedDeviceConfigEvent;

        /// <summary>
        /// Event that occures when the search mode changed.
        /// </summary>
        event EventHandler<EventSearchModeChanged> SearchModeChangedEvent;

        /// <summary>
        /// Raised when a configuration client connects or disconnects.
        /// </summary>
        event EventHandler<EventClientConnected> ClientConnectedEvent;

        /// <summary>
        /// Gets the ID of this input. Needs to be set in the constructor of the derivative class.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Get the parent input Plugin.
        /// </summary>
        /// <returns>Parent input Plugin.</returns>
        IInputPlugin ParentPlugin { get; }

        /// <summary>
        /// Gets/Sets the name for this input. Function is provided by the DeviceBase Class.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets/Sets if the input is active. Function is provided by the DeviceBase Class.
        /// </summary>
        bool IsActive { get; set; }

        /// <summary>
        /// Gets/Sets if the input has an error. Function is provided by the DeviceBase Class.
        /// </summary>
        bool HasError { get; set; }

        /// <summary>
        /// Sets or gets the config state of a connected client.
        /// </summary>
        bool ConfigClientConnected { get; set; }

        /// <summary>
        /// Gets/Sets if the input is in search mode.
        /// </summary>
        bool IsInSearchMode { get; set; }

        /// <summary>
        /// Flag if the device list is editable. Needs to be implemented in the derivative class.
        /// </summary>
        bool DeviceListEditable { get; }

        /// <summary>
        /// Removes a device from the input Plugin.
        /// </summary>
        /// <param name="device">Device to remove.</param>
        void RemoveDevice(DeviceBase device);

        /// <summary>
        /// Adds a device to the input plugin.
        /// </summary>
        /// <param name="serialNumber">Serial Number to add.</param>
        void AddDevice(string serialNumber);

        /// <summary>
		/// Adds a device to the stored devices and triggers the UpdatedConfigEvent and the DeviceWasConnectedEvent
		/// </summary>
		/// <param name="device"></param>
        void AddDeviceToStored(DeviceBase device);

        /// <summary>
        /// Gets a list of devices with the specified param.
        /// </summary>
        /// <param name="parameter">Parameter to search</param>
        /// <returns></returns>
        IList<DeviceWcfBase> GetDeviceList(string parameter);

        /// <summary>
        /// Recives the answer for the LED request.
        /// </summary>
        /// <param name="e">EventArgs</param>
        void ResponseData(EventResponseData e);

        /// <summary>
        /// Fires the updateDeviceConfigDataEvent.
        /// </summary>
        /// <param name="serialNumber">Serialnumber of the device.</param>
        /// <param name="parameter">Name of the changed parameter.</param>
        /// <param name="value">The changed value.</param>
        void FireupdatedDeviceConfigDataEvent(String serialNumber, String parameter, String[] value);


        /// <summary>
        /// This method is called when the input is shut down. Needs to be implemented in the derivative class.
        /// </summary>
        void ShutDownInput();

        /// <summary>
        /// This method initializes the plugin after it is unloaded. Needs to be implemented in the derivative class.
        /// </summary>
        void InitializeInput();

        /// <summary>
        /// This method is called if a request sequence was started on one of the outputs.
        /// </summary>
        /// <param name="ledStatus">Requested LEDStatus</param>
        void RequestMeasurements(EventResponseData.responseMode ledStatus);

        /// <summary>
        /// Passes text typed by hand into the input as a measurement parameter.
        /// </summary>
        void SendManualInput(string parameter);

        /// <summary>
        /// Fires the NewMeasureDataEvent.
        /// </summary>
        /// <param name="serialNumber">Serialnumber of the device.</param>
        /// <param name="measurementData">Measurement results.</param>
        void FireNewMeasureDataEvent(String serialNumber, String measurementData);

        /// <summary>
        /// Saves the setting after a few seconds. Usefull if multiple times saveSettings is called. SetParameter Methode of 
        /// the BaseClasses (DeviceBase and InputBase) calls this methode.
        /// </summary>
        void SaveSettings();

        #region Config Methods
        /// <summary>
        /// This methode sets an input parameter.
        /// Common input parameters are:
        /// isActive - <p>*Name of the input plugin.*</p>
        /// name - <p> *Name of the device.* </p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). 
        /// To set the error value, SetHasError from the DeviceBase.* </p>                
        /// </summary>
        /// <param name="parameter">Name of the parameter to set.</param>
        /// <param name="value">Value to set.</param>
        void SetInputConfigParameter(String parameter, String[] value);

        /// <summary>
        /// Gets an input parameter.
        /// Common input parameters are:
        /// isActive - <p>*Name of the input plugin.*</p>
        /// name - <p> *Name of the device.* </p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). 
        /// To set the error value, SetHasError from the DeviceBase.* </p>                
        /// </summary>
        /// <param name="parameter">Name of the parameter to get.</param>
        /// <returns>Parameter in string format.</returns>
        String[] GetInputConfigParameter(String parameter);

        /// <summary>
        /// This methode sets a device parameter.
        /// Common device parameters are:
        /// name - <p>*Name of the device.*</p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). 
        /// To set the error value, SetHasError from the DeviceBase.* </p>
        /// 
        /// additional device specific parameter can be found in the derivati√ve classes documentation.
        /// </summary>
        /// <param name="parameter">Name of the parameter to set.</param>
        /// <param name="value">Value to set.</param>
        void SetDeviceConfigParameter(String serialNumber, String parameter, String[] value);

        /// <summary>
        /// This methode gets a device parameter.
        /// Common device parameters are:
        /// name - <p>*Name of the device.*</p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). 
        /// To set the error value, SetHasError from the DeviceBase.* </p>
        /// 
        /// additional device specific parameter can be found in the derivati√ve classes documentation.
        /// </summary>
        /// <param name="parameter">Name of the parameter to get.</param>
        /// <returns>Parameter in string format.</returns>
        String[] GetDeviceConfigParameter(String serialNumber, String parameter);
        #endregion
    }
}
