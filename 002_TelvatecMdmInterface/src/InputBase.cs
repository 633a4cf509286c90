using System;
using System.Collections.Generic;
using Telvatec.Common.Collections;
using Telvatec.Common.Logging;
using System.Timers;
using Telvatec.Common;


namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Basisklasse, um Input Plugins zu schreiben
    /// </summary>
    public abstract class InputBase : IInputBase
    {
        /// <summary>
        /// One logger is shared by every input instance, because the field is static.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// This count is static, so it is shared by all inputs and not kept per instance.
        /// AddDeviceToStored compares it against the licensed device limit.
        /// </summary>
        private static Int32 _numberOfAllDevices = 0;

        /// <summary>  Konfigurationeinstellungen.  </summary>
        protected IDictionary<string, string[]> parameterList;

        /// <summary> Liste der gespeicherten MessInstrumente </summary>
        private IOrderedDictionary<string, DeviceBase> _storedDevices;

        /// <summary> Liste der gespeicherten unbekannten Seriennummern</summary>
        public IDictionary<string, DeviceBase> NewDevices { get; private set; }

        /// <summary> Liste der gespeicherten MessInstrumente</summary>
        public IDictionary<string, DeviceBase> StoredDevices
        {
            get { return _storedDevices; }
        }

        /// <summary> Nutzername des Inputs</summary>
        private string _name;

        /// <summary> ID des Inputs</summary>
        private String _id;

        /// <summary> Gibt an ob das Plugin aktiv ist. </summary>
        private bool _active;

        /// <summary> Gibt an ob das Plugin einen Fehler gemeldet hat. </summary>
        private bool _hasError;

        /// <summary> Gibt an ob eine Konfigurationsoberfläche verbunden ist. </summary>
        private bool _clientConnected;

        /// <summary> Gibt an ob gerade nach neue Geräten gesucht wird. </summary>
        private bool _searchMode;

        /// <summary> Übergeordnete Plugin-Klasse.  </summary>
        private IInputPlugin _inputPlugin;

        /// <summary> für update stuff.  </summary>
        private Timer _saveSettingsTimer;

        /// <summary>
        /// Each event here is raised synchronously on the calling thread, after a null check. With
        /// no subscriber, raising it does nothing.
        /// </summary>
        public event EventHandler<EventUpdatedConfig> UpdatedConfigEvent;
        public event EventHandler<EventMeasureData> LastMeasureDataEvent;
        public event EventHandler<EventMeasureData> NewMeasureDataEvent;
        public event EventHandler<EventUpdatedConfig> UpdatedDeviceConfigEvent;
        public event EventHandler<EventSearchModeChanged> SearchModeChangedEvent;
        public event EventHandler<EventClientConnected> ClientConnectedEvent;

        /// <summary> Fährt den Input herunter. </summary>
        public abstract void ShutDownInput();

        /// <summary> Initialisiert den Input. </summary>
        public abstract void InitializeInput();

        /// <summary> Sendet eine manuelle Eingabe. </summary>
        /// <param name="parameter">Eingabe</param>
        public abstract void SendManualInput(string parameter);

        /// <summary> Fordert Messungen an. </summary>
        /// <param name="ledStatus">Angefragter Antwortmodus</param>
        public abstract void RequestMeasurements(EventResponseData.responseMode ledStatus);

        /// <summary> Setzt pluginspezifische Parameter. </summary>
        /// <param name="parameter">Parameter</param>
        /// <param name="value">Wert des Parameters</param>
        /// <returns>true, wenn der Parameter vom Plugin verarbeitet wurde</returns>
        protected internal abstract bool SetConfigParameter(string parameter, string[] value);

        /// <summary> Wird aufgerufen, wenn ein Gerät entfernt wurde. </summary>
        /// <param name="device">Entferntes Gerät</param>
        protected internal abstract void RemovedDevice(DeviceBase device);

        /// <summary> Wird aufgerufen, wenn ein Gerät hinzugefügt wurde. </summary>
        /// <param name="seriennummer">Seriennummer des Geräts</param>
        protected internal abstract void AddedDevice(string seriennummer);

        /// <summary>
        /// Gibt an ob das Plugin aktiv ist. lass oder handle.
        /// </summary>
        public bool IsActive
        {
            get { return _active; }
            set
            {
                
                _logger.Trace("setIsActive(Value: {0})", value);
                // Setting the current value returns early, so no event fires and InitializeInput
                // or ShutDownInput is not called a second time.
                if (value == _active)
                {
                    return;
                }
               
                // The parameter list is updated and the event fired before InitializeInput or
                // ShutDownInput runs. Listeners therefore see the new state even if that call
                // throws.
                _active = value;
                // update parameter
                parameterList["isActive"][0] = _active.ToString();
                FireupdatedConfigDataEvent("isActive", parameterList["isActive"]);
                
                if (_active)
                {
                    InitializeInput();
                }
                else
                {
                    ShutDownInput();
                }
            }
        }

        /// <summary>
        /// Gibt an ob das Plugin einen Fehler gemeldet hat.
        /// </summary>
        public bool HasError
        {
            get { return _hasError; }
            set
            {
                _logger.Trace("setHasError(Value: {0})", value);
                // Setting the current value fires no event.
                if (value == _hasError)
                {
                    return;
                }
                _hasError = value;
                // update parameter
                parameterList["hasError"][0] = _hasError.ToString();
                FireupdatedConfigDataEvent("hasError", parameterList["hasError"]);
            }
        }

        /// <summary>
        /// Gibt an ob die Plugin GUI angeschlossen ist.
        /// </summary>
        public bool ConfigClientConnected
        {
            get { return _clientConnected; }
            set
            {
                _logger.Trace("setConfigClientConnected(Value: {0})", value);
                if (_clientConnected == value)
                {
                    return;
                }

                // This flag is not stored in parameterList. It is only reported through
                // ClientConnectedEvent.
                _clientConnected = value;

                if (ClientConnectedEvent != null)
                {
                    ClientConnectedEvent(this, new EventClientConnected(_clientConnected));
                }
            }
        }

        /// <summary>
        /// Gibt an ob gerade nach neuen Geräten gesucht wird.
        /// </summary>
        public bool IsInSearchMode
        {
            get { return _searchMode; }
            set
            {
                _logger.Trace("SetSearchMode(Value: {0})", value);
                if (_searchMode == value)
                {
                    return;
                }

                _searchMode = value;

                if (SearchModeChangedEvent != null)
                {
                    SearchModeChangedEvent(this, new EventSearchModeChanged(_searchMode));
                }

                // Leaving search mode discards every device found so far. The empty array only
                // tells listeners that the new-device list changed.
                if (_searchMode == false)
                {
                    NewDevices.Clear();
                    FireupdatedConfigDataEvent("newDevices", new string[0]);
                }
            }
        }

        /// <summary>
        /// Liste geräte editierbar?
        /// </summary>
        public bool DeviceListEditable { get; private set; }

        /// <summary>
        /// Input unterstützt CanRequestMeasurement.
        /// </summary>
        private bool _canRequestMeasurement;

        /// <summary>
        /// Gibt an ob Plugin unterstützt anfragen zu senden
        /// </summary>
        public bool CanRequestMeasurement
        {
            get { return _canRequestMeasurement; }
            set
            {
                
                // The constructor calls this setter while the backing field is still false.
                // Passing false there returns early and adds no "CanRequestMeasurement" entry.
                // Reads of that key then fall through to GetConfigParameter.
                if (_canRequestMeasurement == value)
                {
                    return;
                }
                // A fresh array replaces any earlier entry, so arrays handed out before keep their
                // old value.
                _canRequestMeasurement = value;
                // update parameter
                string[] tempString = { _canRequestMeasurement.ToString() };
                if (!parameterList.ContainsKey("CanRequestMeasurement"))
                {
                    parameterList.Add("CanRequestMeasurement", tempString);    
                }
                else
                {
                    parameterList["CanRequestMeasurement"] = tempString;    
                }
                FireupdatedConfigDataEvent("CanRequestMeasurement", tempString);
            }
        }


        /// <summary> Bekommt die Liste angeschlossener Geräte.  </summary>
        /// <param name="parameter">"new" für gefunden Geräte und "stored" für gespeicherte Geräte</param>
        /// <returns>Gibt die Geräteliste zurück</returns>
        public IList<DeviceWcfBase> GetDeviceList(string parameter)
        {
            _logger.Trace("GetDeviceList(Parameter: {0})", parameter);
            if (parameter == null)
            {
                _logger.Error("GetDeviceList Null Exception( Parameter: {0})", parameter);
                throw new ArgumentNullException("parameter");
            }


            // The comparison ignores case, so "Stored" and "NEW" are accepted. Any other value
            // throws.
            if (parameter.Equals("stored", StringComparison.OrdinalIgnoreCase))
            {
                return CreateListFromDictionary(StoredDevices);
            }
            if (parameter.Equals("new", StringComparison.OrdinalIgnoreCase))
            {
                return CreateListFromDictionary(NewDevices);
            }
            _logger.Error("GetDeviceList InvalidConfigParameter Exception( Parameter: {0})", parameter);
            throw new InvalidConfigParameterException(this.Id, parameter);
        }

        /// <summary>
        /// Each device is copied into a new DeviceWcfBase. Changes to the returned list or its
        /// items do not reach the stored devices.
        /// </summary>
        private IList<DeviceWcfBase> CreateListFromDictionary(IDictionary<string, DeviceBase> dictionary)
        {
            IList<DeviceWcfBase> list = new List<DeviceWcfBase>();
            foreach (DeviceBase device in dictionary.Values)
            {
                DeviceWcfBase tempDevice = new DeviceWcfBase();
                tempDevice.Name = device.Name;
                tempDevice.IsActive = device.IsActive;
                tempDevice.InputId = device.InputId;
                tempDevice.SerialNumber = device.SerialNumber;
                tempDevice.DeviceType = device.DeviceType;
                tempDevice.DeviceCatagory = device.DeviceCatagory;
                list.Add(tempDevice);
            }
            return list;
        }

        /// <summary>
        ///  entferne gerät aus gespeicherter Liste.  
        /// </summary>
        /// <param name="device">Zu enfernendes gerät</param>
        public void RemoveDevice(DeviceBase device)
        {
            _logger.Trace("RemoveDevice(Device: {0})", device);
            if (device == null)
            {
                _logger.Error("RemoveDevice Null Exception(Device: {0})", device);
                throw new ArgumentNullException("device");
            }

            // For an unknown serial number nothing is removed and RemovedDevice is not called.
            // Both list events still fire.
            if (this.StoredDevices.ContainsKey(device.SerialNumber))
            {
                this.StoredDevices.Remove(device.SerialNumber);
                this.RemovedDevice(device);
            }
            FireupdatedConfigDataEvent("newDevices", new string[0]);
            FireupdatedConfigDataEvent("deviceList", new string[0]);
        }

        /// <summary>
        ///  verschiebt gerät von neu -> gespeichert  
        /// </summary>
        /// <param name="serialNumber">Seriennummer des Gerätes</param>
        /// <exception cref="ArgumentNullException">serialNumber darf nicht null sein.</exception>
        public void AddDevice(string serialNumber)
        {
            // A serial number that is already stored makes this a no-op: no callback and no
            // events. A serial found in neither list still gets AddedDevice and both events.
            _logger.Trace("AddDevice(Device: {0})", serialNumber);
            if (serialNumber == null)
            {
                _logger.Error("AddDevice Null Exception(Device: {0})", serialNumber);
                throw new ArgumentNullException("serialNumber");
            }

            //bereits vorhanden?
            if (!this.StoredDevices.ContainsKey(serialNumber))
            {
                // in stored umändern. also new löschen und stored hinzufügen
                if (this.NewDevices.ContainsKey(serialNumber))
                {
                    DeviceBase newDevice = this.NewDevices[serialNumber];
                    // The device is added to the stored list before it is removed from the new
                    // list. If the license check throws, the device stays in NewDevices.
                    AddDeviceToStored(newDevice);
                    this.NewDevices.Remove(serialNumber);
                    MeasurementDevice temp = newDevice as MeasurementDevice;
                    // wenn messgerät braucht es noch output setzten
                    if (temp != null)
                    {
                        // The preset output comes from the shared parameter list. If no output
                        // with that id exists, the device keeps its current output settings.
                        string presetOutput = Database.Instance.ParameterList["PresetOutput"][0];
                        if (Database.Instance.OutputList.ContainsKey(presetOutput))
                        {

                            temp.ReactOutputId = presetOutput;
                            // This check avoids adding the same output key twice.
                            if (!temp.ConnectedOutputPlugins.ContainsKey(presetOutput))
                            {
                                temp.ConnectedOutputPlugins.Add(presetOutput, Database.Instance.OutputList[presetOutput]);
                            }
                        }
                    }
                }

                AddedDevice(serialNumber);
                FireupdatedConfigDataEvent("newDevices", new string[0]);
                FireupdatedConfigDataEvent("deviceList", new string[0]);
            }
        }

        /// <summary>
        ///  Fügt gerät direkt hinzu -> kein event / kein callback 
        /// </summary>
        /// <param name="device">hinzuzufügendes neues gerät</param>
        /// <exception cref="ArgumentNullException">device darf nicht null sein.</exception>
        public void AddDeviceToStored(DeviceBase device)
        {
            _logger.Trace("AddDeviceToStored(Device: {0})", device);
            if (device == null)
            {
                _logger.Error("AddDeviceToStored Null Exception(Device: {0})", device);
                throw new ArgumentNullException("device");
            }

            // A negative limit means no limit. Otherwise a device is added only while the shared
            // count is below the limit. Example: with a limit of 3, a count of 2 adds the device
            // and a count of 3 throws. Keys ignore case, so "ab1" and "AB1" are the same device.
            if (Database.Instance.LicenseChecker.NumberOfAllowedDevices < 0 ||
                Database.Instance.LicenseChecker.NumberOfAllowedDevices > _numberOfAllDevices)
            {
                _storedDevices.Add(device.SerialNumber, device);
            }
            else
            {
                _logger.Error("AddDeviceToStored InvalidLicenseException(Device: {0})", device);
                throw new InvalidLicenseException(InvalidLicenseException.LimitEnum.LimitedDevicesOnly, string.Format("Only {0} devices are allowed in demo mode", Database.Instance.LicenseChecker.NumberOfAllowedDevices));
            }
        }

        /// <summary>
        ///  Reagiert auf Anfrage nach Messung. Wird aber nur an Geräte weitergeleitet die sich auch angesprochen fühlen.
        /// </summary>
        /// <param name="e">Event</param>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        public void ResponseData(EventResponseData e)
        {
            _logger.Trace("ResponseData(Event: {0})", e);
            if (e == null)
            {
                _logger.Error("ResponseData Null Exception(Event: {0})", e);
                throw new ArgumentNullException("parameter");
            }

            DeviceBase device;
            // Unknown serial numbers and devices that are not MeasurementDevice are ignored
            // without an error.
            if (this.StoredDevices.TryGetValue(e.SerialNumber, out device))
            {
                MeasurementDevice temp = device as MeasurementDevice;
                if (temp != null)
                {
                    // so do not go around enless from transmitter to transmitter
                    if (e.RequestData == false)
                    {
                        // only react on response data from the connected output plugin or this input
                        if (e.Sender != temp.ReactOutputId && e.Sender != this.Id)
                        {
                            return;
                        }
                        // This line is only reached when the sender is the device's configured
                        // output or this input itself. That check keeps responses from being
                        // passed back and forth between inputs.
                        temp.OnResponseData(e);
                    }
                        // else ask for mesurement
                    else
                    {
                        // Shutdown...
                        if (e.Answer == EventResponseData.responseMode.Shutdown)
                        {
                            // Shutdown is only acted on when RequestData is true. A plain response
                            // carrying Shutdown goes to OnResponseData like any other answer.
                            device.ShutDown();
                            return;
                        }
                        // else do requested measurement
                        temp.RequestMeasurementFromDevice();
                    }
                }
            }
        }

        /// <summary>
        /// Fire Event für änderungen der Config Data eines Gerätes.
        /// </summary>
        /// <param name="serialNumber">Seriennumber des betroffenenen Gerätes</param>
        /// <param name="parameter">An welchem parameter wurde sich geändert</param>
        /// <param name="value">Was wurde geändert</param>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        public void FireupdatedDeviceConfigDataEvent(string serialNumber, string parameter, string[] value)
        {
            _logger.Trace("FireupdatedDeviceConfigDataEvent(SerialNumber:{0}, Parameter: {1}, Value: {2})", serialNumber, parameter, value);
            if (parameter == null || serialNumber == null || value == null)
            {
                _logger.Error("FireupdatedDeviceConfigDataEvent Null Exception(SerialNumber:{0}, Parameter: {1}, Value: {2})", serialNumber, parameter, value);
                throw new ArgumentNullException("parameter");
            }
            // Empty serial numbers or parameter names are rejected. An empty value array is
            // allowed.
            if (serialNumber.Equals(string.Empty) || parameter.Equals(string.Empty))
            {
                _logger.Error("FireupdatedDeviceConfigDataEvent Argument Exception(SerialNumber:{0}, Parameter: {1}, Value: {2})", serialNumber, parameter, value);
                throw new ArgumentException();
            }

            if (this.UpdatedDeviceConfigEvent != null)
            {
                EventUpdatedConfig info = new EventUpdatedConfig(this.Id, serialNumber, parameter, value);
                this.UpdatedDeviceConfigEvent(this, info);
            }
        }

        /// <summary>
        /// Fire Event für änderungen der Config Daten.
        /// </summary>
        /// <param name="parameter">welcher parameter wurde geändert</param>
        /// <param name="value">Wert des Parameters</param>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        protected void FireupdatedConfigDataEvent(string parameter, string[] value)
        {
            // A null value is allowed here. Only the parameter name must be set.
            _logger.Trace("FireupdatedConfigDataEvent(Parameter: {0}, Value: {1})", parameter, value);
            if (parameter == null)
            {
                _logger.Error("FireupdatedConfigDataEvent Null Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new ArgumentNullException("parameter");
            }

            if (this.UpdatedConfigEvent != null)
            {
                EventUpdatedConfig info = new EventUpdatedConfig(this.Id, parameter, value);
                this.UpdatedConfigEvent(this, info);
            }
        }

        internal void NewMeasureData(MeasurementDevice device, string measurementData)
        {
            if (device != null && measurementData != null)
            {
                EventMeasureData info = new EventMeasureData(device, measurementData);
                // The last transmitter is recorded for every measurement, including ones that are
                // blanked below.
                Database.Instance.LastTransmitter = device;
                // if this was a request, save and delete later
                Boolean request = device.RequestIsRunning;
                // bearbeite Nachricht weiter
                device.SendData(info);
                // nur NMD feuern wenn
                // 1. nicht RO oder      
                // 2. RO aber Anfrage gestellt oder
                // 3. angefragte Messung
                if (!Database.Instance.OnlyRequestedMeasurements)
                {
                    // When OnlyRequestedMeasurements is off, every measurement is passed on.
                    if (NewMeasureDataEvent != null)
                    {
                        NewMeasureDataEvent(this, info);
                    }
                }
                else if (request)
                {
                    if (NewMeasureDataEvent != null)
                    {
                        NewMeasureDataEvent(this, info);
                    }
                }
                else
                {
                    // Unrequested data is blanked on the same event object. LastMeasureDataEvent
                    // still fires, but with an empty string.
                    info.RemoveMeasureData();
                }

                if (LastMeasureDataEvent != null)
                {
                    LastMeasureDataEvent(this, info);
                }
            }
            else
            {
                _logger.Error("FireNewMeasureDataEvent Null Exception(SerialNumber: {0}, MeasurementData: {1})", device, measurementData);
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Fire ein Event mit den neuen Daten.
        /// </summary>
        /// <param name="serialNumber">Seriennummer des Geräts</param>
        /// <param name="measurementData">Neue Daten</param>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        public void FireNewMeasureDataEvent(string serialNumber, string measurementData)
        {
            _logger.Trace("FireNewMeasureDataEvent(SerialNumber: {0}, MeasurementData: {1})", serialNumber, measurementData);
            if (serialNumber != null && measurementData != null)
            {
                if (serialNumber.Equals(string.Empty))
                {
                    _logger.Error("FireNewMeasureDataEvent Argument Exception(SerialNumber: {0}, MeasurementData: {1})", serialNumber, measurementData);
                    throw new ArgumentException();
                }

                // Search Device
                DeviceBase tempDevice;
                // Data is only accepted for stored devices that are MeasurementDevice. Devices
                // that are new or of another type throw.
                if (this.StoredDevices.TryGetValue(serialNumber, out tempDevice))
                {
                    MeasurementDevice tempMeasurementDevice = tempDevice as MeasurementDevice;
                    if (tempMeasurementDevice != null)
                    {
                        tempMeasurementDevice.NewData(measurementData);
                    }
                    else
                    {
                        _logger.Error("FireNewMeasureDataEvent InvalidSerialNumber Exception(SerialNumber: {0}, MeasurementData: {1})", serialNumber, measurementData);
                        throw new InvalidSerialNumberException(this.Id, serialNumber);
                    }
                }
                else
                {
                    //Nur Messgeräte vorhanden?
                    _logger.Error("FireNewMeasureDataEvent InvalidSerialNumber Exception(SerialNumber: {0}, MeasurementData: {1})", serialNumber, measurementData);
                    throw new InvalidSerialNumberException(this.Id, serialNumber);
                }
            }
            else
            {
                _logger.Error("FireNewMeasureDataEvent Null Exception(SerialNumber: {0}, MeasurementData: {1})", serialNumber, measurementData);
                throw new ArgumentNullException();
            }
        }

        /// <summary> Savetimer event.  </summary>
        /// <param name="sender">Allgemeine Information zur Sende</param>
        /// <param name="e">Allgemeine Information zum Event</param>
        private void SaveSettingsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("SaveSettingsTimerElapsed (Sender: {0}, Event: {1})", sender, e);
            if (sender != null && e != null)
            {
                // The lock is static, so saves from different inputs never run at the same time.
                // The timer raises Elapsed on a thread-pool thread.
                lock (_saveSettingsLock)
                {
                    ParentPlugin.SavePluginSettings();
                }
            }
            else
            {
                _logger.Error("SaveSettingsTimerElapsed Null Exception(Sender: {0}, Event: {1})", sender, e);
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Speichert die Einstellung alle paar sekunden in die Datenbank.
        /// </summary>
        public void SaveSettings()
        {
            _logger.Trace("SaveSettings");
            // Stop followed by Start restarts the 2-second countdown, and AutoReset is off. A
            // burst of changes therefore leads to one save. Example: calls at 0 s and 1.5 s give a
            // single save at 3.5 s.
            this._saveSettingsTimer.Stop();
            this._saveSettingsTimer.Start();
        }

        /// <summary>
        ///    Setzt die Config Daten des Plugin. 
        /// </summary>
        /// <param name="parameter">Welcher Parameter</param>
        /// <param name="value">Wert des Parameters</param>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        /// <exception cref="InvalidValueException">Wert falsch zugewiesen.</exception>
        /// <exception cref="ArgumentException">parameter dürfen nicht empty sein.</exception>
        public void SetInputConfigParameter(string parameter, string[] value)
        {
            bool found = true;
            _logger.Trace("SetInputConfigParameter(Parameter: {0}, Value: {1})", parameter, value);
            if (parameter == null || value == null)
            {
                _logger.Error("SetInputConfigParameter Null Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new ArgumentNullException("parameter");
            }
            if (parameter.Equals(string.Empty))
            {
                _logger.Error("SetInputConfigParameter Argument Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new ArgumentException();
            }

            // Setzte is Active des Plugins
            if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                // An empty array or a value that does not parse as a boolean throws. Nothing is
                // changed in that case.
                if (value.Length > 0)
                {
                    bool tempValue;
                    if (Boolean.TryParse(value[0], out tempValue))
                    {
                        IsActive = tempValue;
                    }
                    else
                    {
                        _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                        throw new InvalidValueException(this.Id, parameter, value);
                    }
                }
                else
                {
                    _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                    throw new InvalidValueException(this.Id, parameter, value);
                }
            }
                // Setzte Suchmodus des Plugins
            else if (parameter.Equals("SearchMode", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Length > 0)
                {
                    bool tempValue;
                    if (Boolean.TryParse(value[0], out tempValue))
                    {
                        IsInSearchMode = tempValue;
                    }
                    else
                    {
                        _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                        throw new InvalidValueException(this.Id, parameter, value);
                    }
                }
                else
                {
                    _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                    throw new InvalidValueException(this.Id, parameter, value);
                }
            }
                // Setz Namen des Plugins
            else if (parameter.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Length > 0)
                {
                    // ReSharper disable once HeuristicUnreachableCode
                    if (value[0] != null)
                    {
                        Name = value[0];
                    }
                    else
                    {
                        _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                        throw new InvalidValueException(this.Id, parameter, value);
                    }
                }
                else
                {
                    _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                    throw new InvalidValueException(this.Id, parameter, value);
                }

            }
            // Manual Input
            else if (parameter.Equals("ManualInput", StringComparison.OrdinalIgnoreCase))
            {
                // An empty array is silently ignored here. The name still goes on to the parameter
                // list and to SetConfigParameter below.
                if (value.Length > 0)
                {
                    SendManualInput(value[0]);
                }
            }
            // DatenAnfrage
            else if (parameter.Equals("Request", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Length > 0)
                {
                    int tempValue;
                    if (Int32.TryParse(value[0], out tempValue))
                    {
                        EventResponseData.responseMode tempResponseMode;
                        // Only defined enum numbers pass: 0 to 3 and 5. The value 4 is rejected.
                        if (Enum.IsDefined(typeof (EventResponseData.responseMode), tempValue))
                        {
                            tempResponseMode = (EventResponseData.responseMode) tempValue;
                        }
                        else
                        {
                            _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                            throw new InvalidValueException(this.Id, parameter, value);
                        }
                        RequestMeasurements(tempResponseMode);   
                    }
                    else
                    {
                        _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                        throw new InvalidValueException(this.Id, parameter, value);
                    }
                    // A request returns here. It does not touch parameterList, does not reach
                    // SetConfigParameter and does not trigger a save.
                    return;
                }
                _logger.Error("SetInputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new InvalidValueException(this.Id, parameter, value);
            }
            else
            {
                // Names not handled above can still be accepted by the parameter list or by the
                // plugin.
                found = false; // not found in local vars
            }


            // update parameterlist; the parameters above are stored by their setters, and hasError
            // is only set by the plugin. The list keeps a copy of the caller's array.
            if (!found && this.parameterList.ContainsKey(parameter) && !parameter.Equals("hasError", StringComparison.OrdinalIgnoreCase))
            {
                this.parameterList[parameter] = (string[])value.Clone();
                found = true;
            }

            // set the rest aka maybe implemented by the plugin
            found = SetConfigParameter(parameter, value) || found;
            //not found by local script, or plugin
            if (!found)
            {
                _logger.Error("SetInputConfigParameter InvalidConfigParameter Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new InvalidConfigParameterException(this.Id, parameter);
            }

            // A save is only scheduled when no exception was thrown.
            this.SaveSettings();

        }

        /// <summary> Gets the Config information of this plugin.  </summary>
        /// <param name="parameter">Welcher Parameter</param>
        /// <returns>Gibt die Einstellungen des Parmeters wieder</returns>
        /// <exception cref="ArgumentNullException">keine parameter dürfen null sein.</exception>
        /// <exception cref="ArgumentException">parameter dürfen nicht empty sein.</exception>
        public string[] GetInputConfigParameter(string parameter)
        {
            _logger.Trace("GetInputConfigParameter(Parameter: {0}", parameter);
            if (parameter == null)
            {
                _logger.Error("GetInputConfigParameter Null Exception(Parameter: {0}", parameter);
                throw new ArgumentNullException("parameter");
            }
            if (parameter.Equals(string.Empty))
            {
                _logger.Error("GetInputConfigParameter Argument Exception(Parameter: {0}", parameter);
                throw new ArgumentException();
            }

            string[] value;
            // EInstllungen dieses Plugins
             if (parameterList.ContainsKey(parameter))
            {
                value = parameterList[parameter];
            }
            else
            {
                value = GetConfigParameter(parameter);
            }
            return value;
        }

        /// <summary>
        /// Virtuelle Methode um Informationen zum Plugin zusätzliche einem Client zu geben.
        /// </summary>
        /// <param name="parameter">Parameter</param>
        /// <returns>Rückgabe der Information.</returns>
        protected virtual string[] GetConfigParameter(string parameter)
        {
            // By default an unknown parameter returns an empty array instead of throwing.
            return new string[0];
        }

        /// <summary>
        ///    Setzt die Config Informationen eines Gerätes.
        /// </summary>
        /// <param name="serialNumber">Seriennummer des Geräts</param>
        /// <param name="parameter">Zu setzender Parameter des Geräts</param>
        /// <param name="value">Wert des Parameters</param>
        /// <exception cref="ArgumentNullException">Kein Wert darf null sein.</exception>
        /// <exception cref="ArgumentException">Kein Wert darf leer sein.</exception>
        /// <exception cref="InvalidSerialNumberException">Ungültige Seriennummer.</exception>
        public void SetDeviceConfigParameter(string serialNumber, string parameter, string[] value)
        {
            _logger.Trace("SetDeviceConfigParameter(SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
            bool foundSN = false;
            bool foundParameter = false;
            bool valueOk = false;
            if (parameter == null || serialNumber == null || value == null)
            {
                _logger.Error("SetDeviceConfigParameter Null Exception(SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
                throw new ArgumentNullException("parameter");
            }
            if (serialNumber.Equals(string.Empty) || parameter.Equals(string.Empty))
            {
                _logger.Error("SetDeviceConfigParameter Argument Exception(SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
                throw new ArgumentException();
            }
           
            //search device
            if (this.StoredDevices.ContainsKey(serialNumber))
            {
                foundSN = true;
                DeviceBase device = this.StoredDevices[serialNumber];
                // get info
                ParameterValueUpdate tempValueUpdate = new ParameterValueUpdate(parameter, value);
                device.SetParameter(tempValueUpdate);
                foundParameter = tempValueUpdate.ParameterValid;
                valueOk = tempValueUpdate.ValueValid;
            } 
            else if (parameter.Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                if (DeviceListEditable)
                {
                    foundSN = true;
                    foundParameter = true;
                    valueOk = true;
                    // All flags are set before AddDevice runs. A license exception from AddDevice
                    // propagates, and no save is scheduled.
                    AddDevice(serialNumber);
                }
                else
                {
                    throw new InvalidConfigParameterException(this.Id, serialNumber, parameter);
                }
            }
            else
            {
                foundSN = false;
            }

            if (!foundSN)
            {
                _logger.Error("SetDeviceConfigParameter InvalidSerialNumberException (SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
                throw new InvalidSerialNumberException(this.Id, serialNumber);
            }
            if (!foundParameter)
            {
                _logger.Error("SetDeviceConfigParameter InvalidSerialNumberException (SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
                throw new InvalidConfigParameterException(this.Id, serialNumber, parameter);
            }
            if (!valueOk)
            {
                _logger.Error("SetDeviceConfigParameter InvalidSerialNumberException (SerialNumber: {0}, Parameter: {1}, Value: {2}", serialNumber, parameter, value);
                throw new InvalidValueException(this.Id, serialNumber, parameter, value);
            }
        
            this.SaveSettings();
        }
            
        /// <summary> Bekommt Config parameter des Geräts.
        ///
        /// </summary>
        /// <param name="serialNumber">Seriennummmer des Geräts.</param>
        /// <param name="parameter">Abzufragender Parameter</param>
        /// <returns>Rückgabe des Parameters.</returns>
        public string[] GetDeviceConfigParameter(string serialNumber, string parameter)
        {

            if (parameter == null || serialNumber == null)
            {
                _logger.Error("GetDeviceConfigParameter Null Exception(SerialNumber: {0}, Parameter: {1}", serialNumber, parameter);
                throw new ArgumentNullException("parameter");
            }
            if (parameter.Equals(string.Empty) || serialNumber.Equals(string.Empty))
            {
                _logger.Error("GetDeviceConfigParameter Argument Exception(SerialNumber: {0}, Parameter: {1}", serialNumber, parameter);
                throw new ArgumentException("Parameter/Serial dürfen nicht leer sein.");
            }

            // Stored devices are searched before new ones. A serial number found in neither
            // throws.
            if (this.StoredDevices.ContainsKey(serialNumber))
            {
                return this.StoredDevices[serialNumber].GetParameter(parameter);
            }
            if (this.NewDevices.ContainsKey(serialNumber))
            {
                return this.NewDevices[serialNumber].GetParameter(parameter);
            }
            throw new InvalidSerialNumberException(this.Id, serialNumber);
        }

        /// <summary>  ID des Inputs.  </summary>
        public string Id
        {
            get { return _id; }
            private set
            {
               _logger.Trace("setId(Value: {0})", value);
              if(value == null)
                {
                   _logger.Error("setId Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }
                _id = value;
            }
        }

        /// <summary>  Übergeordnete Plugin-Klasse.  </summary>
        public IInputPlugin ParentPlugin
        {
            get { return _inputPlugin; }
        }

        /// <summary>  Name des Inputs.  </summary>
        public string Name
        {
            get { return _name; }
            set{
                 _logger.Trace("setName(Value: {0})", value);
                if (value == null)
                {
                    _logger.Error("setName Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                } 
                _name = value;
                // update parameter
                parameterList["Name"] = new string[] { value};
            }
        }

        /// <summary>
        /// The lock is shared by all instances. See SaveSettingsTimerElapsed.
        /// </summary>
        private static object _saveSettingsLock = new object();

        /// <summary>
        /// Initialized den Klasse Input.
        /// </summary>
        /// <param name="deviceListEditable">Z.B. LAN</param>
        /// <param name="inputPlugin">Übergeordnete Plugin Klasse</param>
        /// <param name="id">Normalerweise der Typname plus eine laufende ID</param>
        /// <param name="canRequestMeasurement">Gibt an ob der Input unterstützt anfragen zu stellen</param>
        /// <exception cref="ArgumentNullException">Input und Id dürfen nicht null sein.</exception>
        /// <exception cref="ArgumentException">Die Id des Inputs darf nicht empty sein.</exception>
        public InputBase(IInputPlugin inputPlugin, string id, bool deviceListEditable, bool canRequestMeasurement)
        {
            if (inputPlugin != null && id != null)
            {
                _logger.Trace("InputBase Construktor(InputPlugin: {0}, ID:{1})", inputPlugin, id);
                if (!id.Equals(string.Empty))
                {
                    // Für Speicherung
                    _saveSettingsTimer = new Timer(2000) {AutoReset = false};
                    _saveSettingsTimer.Elapsed += SaveSettingsTimerElapsed;

                    Id = id;
                    _inputPlugin = inputPlugin;

                    // Standard Parameters for every device
                    this.parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    this._name = "Base";  
                    this.parameterList.Add("Name", new string[] { this._name });

                    this._active = false;  
                    this.parameterList.Add("isActive", new string[] { this._active.ToString() });
                    // Both flags start as "False".
                    this.parameterList.Add("hasError", new string[] { this._active.ToString() });

                    this._clientConnected = false;
                    this.DeviceListEditable = deviceListEditable;
                    this.parameterList.Add("deviceListEditable", new string[] { deviceListEditable.ToString() });

                    // This goes through the property setter. See that setter for when the
                    // "CanRequestMeasurement" entry is created.
                    this.CanRequestMeasurement = canRequestMeasurement;

                    // Both device lists ignore case in serial numbers, matching the parameter
                    // lookups.
                    this._storedDevices = new OrderedDictionary<string, DeviceBase>(StringComparer.OrdinalIgnoreCase);
                    this.NewDevices = new OrderedDictionary<string, DeviceBase>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    _logger.Error("InputBase Construktor Argument Exception(InputPlugin: {0}, ID:{1})", inputPlugin, id);
                    throw new ArgumentException("id"); 
                }
            }
            else
            {
                _logger.Error("InputBase Construktor Null Exception(InputPlugin: {0}, ID:{1})", inputPlugin, id);
                throw new ArgumentNullException();
            }
        }


        /// <summary>
        /// Initialized den Klasse Input.
        /// </summary>
        /// <param name="deviceListEditable">Z.B. LAN</param>
        /// <param name="inputPlugin">Übergeordnete Plugin Klasse</param>
        /// <param name="id">Normalerweise der Typname plus eine laufende ID</param>
        /// <exception cref="ArgumentNullException">Input und Id dürfen nicht null sein.</exception>
        /// <exception cref="ArgumentException">Die Id des Inputs darf nicht empty sein.</exception>
        public InputBase(IInputPlugin inputPlugin, string id, bool deviceListEditable)
            : this(inputPlugin, id, deviceListEditable, true)
        {

        }

        /// <summary>
        /// Initialized den Klasse Input.
        /// </summary>
        /// <param name="inputPlugin">Übergeordnete Plugin Klasse</param>
        /// <param name="id">Normalerweise der Typname plus eine laufende ID</param>
        /// <exception cref="ArgumentNullException">Input und Id dürfen nicht null sein.</exception>
        /// <exception cref="ArgumentException">Die Id des Inputs darf nicht empty sein.</exception>
        public InputBase(IInputPlugin inputPlugin, string id)
            : this(inputPlugin,id,false, true)
        {
            
        }
      
    }
}
