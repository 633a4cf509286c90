/*
 * Wraps a BlueDAT receiver plugin behind a COM-visible object so outside clients can manage
 * transmitters and receive their data. The constructor loads the plugin, takes its first input as
 * the receiver and subscribes to the receiver's events. Each event is turned into a numeric state
 * code or a measurement string and passed to every listener registered through AddListener. The
 * public commands upper-case the serial number, check the receiver and the stored device, then act
 * on the receiver or device. Failures are reported as BlueDATException with an error code. Dispose
 * unloads the plugin once, and the finalizer does the same if Dispose was never called.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Telvatec.Mdm.Plugins;
using Telvatec.Mdm.Interface;
using System.IO;
using System.Linq;
using Telvatec.Common.Logging;


namespace Telvatec.Mdm.BlueDatInterface
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface, so COM clients reach this
    /// object only through the interfaces it implements, such as IBlueDAT.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("77C7C9B9-4398-444B-A654-AA5B2337A970")]
    [ComVisible(true)]
    public class BlueDAT : IBlueDAT, IDisposable
    {
        /// <summary>
        /// The plugin owns the receiver; it is kept so Dispose can unload it.
        /// </summary>
        private BlueDatPlugin _blueDatPlugin;
        /// <summary>
        /// Every command and query goes through this receiver, which is taken from the plugin's
        /// inputs in the constructor.
        /// </summary>
        private BlueDatReceiver _blueDatReceiver;
        /// <summary>
        /// Set after the first unload so that Dispose and the finalizer together unload the plugin
        /// only once.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Callbacks run in the order listeners were added. The list has no removal method.
        /// </summary>
        public List<IBlueDATEvents> m_listeners = new List<IBlueDATEvents>();

        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// The steps run in order: set the configuration path, create the plugin, mark it as an
        /// external DLL, load it, pick the receiver, then subscribe. Any exception in these steps
        /// escapes the constructor, so no instance is created.
        /// </summary>
        public BlueDAT()
        {
            // The path is the folder holding this assembly, with a trailing backslash (see
            // AssemblyDirectory), and it is set before the plugin is created or loaded.
            Database.Instance.ConfigPath = AssemblyDirectory;
            _blueDatPlugin = new BlueDatPlugin();

            // Interface nutzt ein eigenes Appdomain
            _blueDatPlugin.RunAsExternalDll = true;

            _blueDatPlugin.LoadPlugin();
            // First() throws InvalidOperationException if the plugin has no inputs. If the first
            // input is not a BlueDatReceiver, the `as` cast yields null and the event subscription
            // below throws NullReferenceException.
            _blueDatReceiver = _blueDatPlugin.Inputs.Values.First() as BlueDatReceiver;

            _blueDatPlugin.LoadPlugin();

            // The listener notifications depend on these subscriptions; without them no receiver
            // event reaches a listener.
            _blueDatReceiver.NewMeasureDataEvent += BlueDatReceiver_NewMeasureData;
            _blueDatReceiver.UpdatedConfigEvent += BlueDatReceiver_UpdatedConfig;
            _blueDatReceiver.UpdatedDeviceConfigEvent += BlueDatReceiver_UpdatedDeviceConfig;
        }

        /// <summary>
        /// Forwards the raw measurement string together with the serial number of the device that
        /// sent it.
        /// </summary>
        void BlueDatReceiver_NewMeasureData(object sender, EventMeasureData e)
        {
            string measurement = e.MeasureData;
            string serialnumber = e.Sender.SerialNumber;

            OnNewMeasurementValue(serialnumber, measurement);
        }

        /// <summary>
        /// Only the "hasError" parameter is handled; other receiver parameters are ignored. A first
        /// value of "True", in any case, gives receiver state 1 and any other value gives 0. An
        /// empty Value array would throw at value[0].
        /// </summary>
        void BlueDatReceiver_UpdatedConfig(object sender, EventArgs e)
        {
            string parameter = ((EventUpdatedConfig)e).Parameter;
            string[] value = ((EventUpdatedConfig)e).Value;

            if (parameter.Equals("hasError", StringComparison.OrdinalIgnoreCase))
            {
                if (value[0].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    OnReceiverStateChanged(1);
                }
                else
                {
                    OnReceiverStateChanged(0);
                }
            }
        }

        /// <summary>
        /// Only serial numbers known to the receiver, in StoredDevices or NewDevices, are reported.
        /// For "CONNECTED", "True" maps to state 0 and anything else to 1, so 0 means connected
        /// here. "SettingsAssigned" maps to state 2, and other parameters produce no callback.
        /// Example: CONNECTED=false for a stored serial gives TransmitterStateChanged(serial, 1).
        /// </summary>
        void BlueDatReceiver_UpdatedDeviceConfig(object sender, EventArgs e)
        {
            if (_blueDatReceiver != null)
            {
                string parameter = ((EventUpdatedConfig)e).Parameter;
                string serialnumber = ((EventUpdatedConfig)e).SerialNumber;
                string[] value = ((EventUpdatedConfig)e).Value;

                if (_blueDatReceiver.StoredDevices.ContainsKey(serialnumber) || _blueDatReceiver.NewDevices.ContainsKey(serialnumber))
                {
                    if (parameter.Equals("CONNECTED", StringComparison.OrdinalIgnoreCase))
                    {
                        if (value[0].Equals("True", StringComparison.OrdinalIgnoreCase))
                        {
                            OnTransmitterStateChanged(serialnumber, 0);
                        }
                        else
                        {
                            OnTransmitterStateChanged(serialnumber, 1);
                        }
                    }
                    else if (parameter.Equals("SettingsAssigned", StringComparison.OrdinalIgnoreCase))
                    {
                        OnTransmitterStateChanged(serialnumber, 2);
                    }
                }
            }

        }

        /// <summary>
        /// Logs, then calls each listener in turn. An exception from one listener ends the loop, so
        /// later listeners miss that value. Adding a listener while the loop runs makes the
        /// enumerator throw InvalidOperationException.
        /// </summary>
        public void OnNewMeasurementValue(string serialnumber, string measurmentValue)
        {
            _logger.Debug("New MeasurementValue {0} {1}",serialnumber, measurmentValue);
            foreach (IBlueDATEvents evt in m_listeners)
            {
                evt.NewMeasurementValue(serialnumber, measurmentValue);
            }
        }

        /// <summary>
        /// Same pattern as OnNewMeasurementValue, passing the state codes 0, 1 or 2 produced by the
        /// device-config handler.
        /// </summary>
        public void OnTransmitterStateChanged(string serialnumber, int state)
        {
            _logger.Debug("Transmitter {0} state to {1}", serialnumber, state);
            foreach (IBlueDATEvents evt in m_listeners)
            {
                evt.TransmitterStateChanged(serialnumber, state);
            }
        }

        /// <summary>
        /// Passes the receiver state 1 (error) or 0 (no error) from the "hasError" handler.
        /// </summary>
        public void OnReceiverStateChanged(int state)
        {
            _logger.Debug("Receiver state to {0}", state);
            foreach (IBlueDATEvents evt in m_listeners)
            {
                evt.ReceiverStateChanged(state);
            }
        }

        /// <summary>
        /// No duplicate check is made, so a listener added twice gets every notification twice.
        /// </summary>
        public void AddListener(IBlueDATEvents evt)
        {
            m_listeners.Add(evt);
        }

        /// <summary>
        /// CodeBase is a file URI. Taking its path and unescaping it turns sequences such as %20
        /// back into spaces, GetDirectoryName drops the file name, and a backslash is appended so
        /// file names can be joined directly.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + "\\";
            }
        }

        /// <summary>
        /// The getter and setter pass straight through to the receiver. The setter returns early
        /// when the requested mode equals the current one, so the receiver's setter runs only on a
        /// real change.
        /// </summary>
        public bool SearchMode
        {
            get
            {
                return _blueDatReceiver.IsInSearchMode;
            }
            set
            {
                if (value == _blueDatReceiver.IsInSearchMode)
                {
                    return;
                }
                _blueDatReceiver.IsInSearchMode = value;
            }
        }

        public int GetNewTransmitterCount()
        {
            return _blueDatReceiver.NewDevices.Count;
        }

        /// <summary>
        /// Valid indexes run from 0 to GetNewTransmitterCount() - 1. ElementAt walks the collection
        /// in its enumeration order, so an index refers to the same serial number only while the
        /// set of new devices stays unchanged.
        /// </summary>
        public string GetNewTransmitterSerialnumber(int index)
        {
            if (index < 0 || index >= _blueDatReceiver.NewDevices.Count)
            {
                string error = "Parameter index has to be between 0 and GetNewTransmitterCount()";
                throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, error);
            }

            return _blueDatReceiver.NewDevices.ElementAt(index).Key;
        }

        /// <summary>
        /// Only null and the length are checked. For example, "ab12cd34ef56" passes and is handed
        /// to the receiver as "AB12CD34EF56", matching the upper-casing that the lookups in the
        /// other commands apply.
        /// </summary>
        public void AddTransmitter(string serialNumber)
        {
            if (serialNumber == null || serialNumber.Length != 12)
            {
                string error = "Parameter has to be a 12 character serialnumber (hex string)";
                throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, error);
            }
            serialNumber = serialNumber.ToUpper();
            _blueDatReceiver.AddDevice(serialNumber);
        }

        /// <summary>
        /// Removal is sent as the device-config parameter "remove" with an empty value array. A
        /// null serial number throws NullReferenceException at ToUpper.
        /// </summary>
        public void RemoveTransmitter(string serialNumber)
        {
            serialNumber = serialNumber.ToUpper();
            _blueDatReceiver.SetDeviceConfigParameter(serialNumber, "remove", new string[0]);
        }

        /// <summary>
        /// The checks run in order: led range, receiver present and without error, stored device
        /// that is a BlueDatMeasurementDevice, device not disconnected. The flag b stays true when
        /// the serial number is missing from StoredDevices or belongs to another device type, and
        /// both cases report "not in list". Devices only in NewDevices count as not in list.
        /// </summary>
        public void SendAcknowledge(string serialNumber, int led)
        {
            serialNumber = serialNumber.ToUpper();
            if (led > 3 || led < 0)
            {
                string error = "Parameter led has to be between 0 and 3";
                throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, error);
            }
            if (_blueDatReceiver == null || _blueDatReceiver.HasError)
            {
                string error = "Receiver is not connected";
                throw new BlueDATException(ErrorCodes.RECEIVER_NOT_CONNECTED, error);
            }
            bool b = true;
            DeviceBase dev;
            if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    if (bDev.State != BleDeviceStateEnum.DISCONNECTED)
                    {
                        // The led value 0–3 is cast straight to the response mode, so each number
                        // selects the enum member with that numeric value.
                        EventResponseData.responseMode mode = (EventResponseData.responseMode)led;

                        // The final false is the only difference from RequestMeasurementValue,
                        // which passes true with the same mode.
                        _blueDatReceiver.ResponseData(new EventResponseData(_blueDatReceiver.Id, serialNumber, mode, false));
                    }
                    else
                    {
                        string error = "Transmitter is offline";
                        throw new BlueDATException(ErrorCodes.TRANSMITTER_OFFLINE, error);
                    }
                }
            }
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
        }

        /// <summary>
        /// Same checks and response path as SendAcknowledge, but the response is sent with its last
        /// argument set to true.
        /// </summary>
        public void RequestMeasurementValue(string serialNumber, int led)
        {
            serialNumber = serialNumber.ToUpper();
            if (led > 3 || led < 0)
            {
                string error = "Parameter led has to be between 0 and 3";
                throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, error);
            }
            if (_blueDatReceiver == null || _blueDatReceiver.HasError)
            {
                string error = "Receiver is not connected";
                throw new BlueDATException(ErrorCodes.RECEIVER_NOT_CONNECTED, error);
            }
            bool b = true;
            DeviceBase dev;
            if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    if (bDev.State != BleDeviceStateEnum.DISCONNECTED)
                    {
                        EventResponseData.responseMode mode = (EventResponseData.responseMode)led;

                        _blueDatReceiver.ResponseData(new EventResponseData(_blueDatReceiver.Id, serialNumber, mode, true));
                    }
                    else
                    {
                        string error = "Transmitter is offline";
                        throw new BlueDATException(ErrorCodes.TRANSMITTER_OFFLINE, error);
                    }
                }
            }
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }

        }

        /// <summary>
        /// Follows the same lookup and state checks as SendAcknowledge, without any led parameter.
        /// </summary>
        public void ShutDownTransmitter(string serialNumber)
        {
            serialNumber = serialNumber.ToUpper();
            if (_blueDatReceiver == null || _blueDatReceiver.HasError)
            {
                string error = "Receiver is not connected";
                throw new BlueDATException(ErrorCodes.RECEIVER_NOT_CONNECTED, error);
            }
            bool b = true;
            DeviceBase dev;
            if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    if (bDev.State != BleDeviceStateEnum.DISCONNECTED)
                    {
                        // Shutdown reuses the response path with the Shutdown mode, so no led value
                        // applies.
                        _blueDatReceiver.ResponseData(new EventResponseData(_blueDatReceiver.Id, serialNumber, EventResponseData.responseMode.Shutdown, true));
                    }
                    else
                    {
                        string error = "Transmitter is offline";
                        throw new BlueDATException(ErrorCodes.TRANSMITTER_OFFLINE, error);
                    }
                }
            }
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
        }

        /// <summary>
        /// The time is given in seconds and written to the device in milliseconds. For example, 30
        /// becomes "30000". The switch-off characteristic needs a positive handle, otherwise a
        /// plain Exception is thrown instead of a BlueDATException.
        /// </summary>
        public void SetSwitchOffTime(string serialNumber, int time)
        {
            serialNumber = serialNumber.ToUpper();
            if (_blueDatReceiver == null || _blueDatReceiver.HasError)
            {
                string error = "Receiver is not connected";
                throw new BlueDATException(ErrorCodes.RECEIVER_NOT_CONNECTED, error);
            }
            bool b = true;
            DeviceBase dev;
            if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    if (bDev.SwitchOffTime.Handle > 0)
                    {
                        if (bDev.State != BleDeviceStateEnum.DISCONNECTED)
                        {
                            // In the default unchecked context, values above 2147483 seconds
                            // overflow when multiplied by 1000.
                            time = (time * 1000);
                            bDev.SwitchOffTime.SetValueInDevice(time.ToString());
                        }
                        else
                        {
                            string error = "Transmitter is offline";
                            throw new BlueDATException(ErrorCodes.TRANSMITTER_OFFLINE, error);
                        }
                    }
                    else
                    {
                        throw new Exception("Transmitter SwitchOff charateristic handle error");
                    }
                }
            }
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
        }

        /// <summary>
        /// Reads the stored characteristic value, not a fresh device read, and needs no connected
        /// device. The stored value is in milliseconds.
        /// </summary>
        public int GetSwitchOffTime(string serialNumber)
        {
            serialNumber = serialNumber.ToUpper();
            if (_blueDatReceiver == null || _blueDatReceiver.HasError)
            {
                string error = "Receiver is not connected";
                throw new BlueDATException(ErrorCodes.RECEIVER_NOT_CONNECTED, error);
            }
            bool b = true;
            DeviceBase dev;
            if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    if (bDev.SwitchOffTime.Handle > 0)
                    {
                        int time;
                        if (Int32.TryParse(bDev.SwitchOffTime.Value, out time))
                        {
                            // Adding 0.5 before truncation rounds half up for positive values. For
                            // example, 30499 ms becomes 30 s and 30500 ms becomes 31 s. An
                            // unparseable value returns 0.
                            time = (int)((time / 1000.0) + 0.5);
                            return time;
                        }
                        return 0;
                    }
                    else
                    {
                        string error = "Transmitter SwitchOff charateristic handle error";
                        throw new BlueDATException(ErrorCodes.TRANSMITTER_OFFLINE, error);
                    }
                }
            }
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
            return 0;
        }

        /// <summary>
        /// BlueDAT Version 1.0.5.6 needed
        /// </summary>
        public string GetTransmitterType(string serialNumber)
        {
            // Searches StoredDevices first, then NewDevices, so a transmitter can be queried
            // before it is added. Unlike the commands above, it does not check HasError. A null
            // receiver, an unknown serial number or a non-measurement device all end in "not in
            // list".
            if (_blueDatReceiver != null)
            {
                serialNumber = serialNumber.ToUpper();
                DeviceBase dev;

                if (_blueDatReceiver.StoredDevices.TryGetValue(serialNumber, out dev))
                {
                    BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                    if (bDev != null)
                    {
                        return bDev.AdapterType.Value;
                    }
                }
                if (_blueDatReceiver.NewDevices.TryGetValue(serialNumber, out dev))
                {
                    BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                    if (bDev != null)
                    {
                        return bDev.AdapterType.Value;
                    }
                }

            }
            string error = "Transmitter not in list";
            throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
        }

        /// <summary>
        /// The value is wrapped in a one-element array. SetParameter records on the update object
        /// whether the parameter name and the value were accepted, and either being rejected turns
        /// into PARAMETER_OUT_OFF_BOUNDS after the call.
        /// </summary>
        public void SetState(string serialnumber, string parameter, string value)
        {
            serialnumber = serialnumber.ToUpper();
            bool b = true;
            DeviceBase dev;

            if (_blueDatReceiver.StoredDevices.TryGetValue(serialnumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;
                    ParameterValueUpdate pUpd = new ParameterValueUpdate(parameter, new string[] { value });

                    bDev.SetParameter(pUpd);
                    if (!pUpd.ParameterValid || !pUpd.ValueValid)
                    {
                        throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS);
                    }
                }
            }
            //Falls der TSB nicht in der Liste ist -> rausschmeißen aus der Methode, Fehler werfen
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
        }

        /// <summary>
        /// Only StoredDevices is searched. Any exception from GetParameter or from indexing its
        /// result, such as an unknown parameter name, is reported as PARAMETER_OUT_OFF_BOUNDS.
        /// </summary>
        public string GetState(string serialnumber, string parameter)
        {
            serialnumber = serialnumber.ToUpper();
            bool b = true;
            DeviceBase dev;
            string temp = String.Empty;

            if (_blueDatReceiver.StoredDevices.TryGetValue(serialnumber, out dev))
            {
                BlueDatMeasurementDevice bDev = dev as BlueDatMeasurementDevice;
                if (bDev != null)
                {
                    b = false;

                    try
                    {
                        // For a parameter that names a characteristic, the value is at index 1.
                        // For any other parameter, index 0 holds the value itself.
                        string[] s = bDev.GetParameter(parameter);
                        // A characteristic's entry holds {handle, value}.
                        temp = bDev.CharacteristicList.Any(c => c.Name.Equals(parameter, StringComparison.OrdinalIgnoreCase)) ? s[1] : s[0];
                    }
                    catch (Exception)
                    {
                        throw new BlueDATException(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS);
                    }

                }
            }
            //Falls der TSB nicht in der Liste ist -> rausschmeißen aus der Methode, Fehler werfen
            if (b)
            {
                string error = "Transmitter not in list";
                throw new BlueDATException(ErrorCodes.TRANSMITTER_NOT_IN_LIST, error);
            }
            return temp;
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from running after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, and unloads the plugin through the same guarded
        /// path.
        /// </summary>
        ~BlueDAT()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both the disposing and the finalizer paths unload the plugin. The m_disposed flag makes
        /// every call after the first do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                _blueDatPlugin.UnloadPlugin();
                m_disposed = true;
            }
        }
    }
}
