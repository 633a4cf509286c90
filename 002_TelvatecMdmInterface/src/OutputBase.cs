/*
 * Base for output plugins that keeps a case-insensitive table of string-array config parameters,
 * applies writes to it through SetOutputConfigParameter and reports changes through the
 * UpdatedConfig event. The base code handles four parameters itself (name, isActive, hasError,
 * AutoResponse), and every parameter is also offered to the derived class through
 * SetConfigParameter. Each accepted write restarts a 2-second one-shot timer, so a burst of writes
 * leads to a single SavePluginSettings call. Measurement data passed to MeasureData reaches the
 * derived class only while the output is active, optionally after an automatic response is sent
 * back to the input of the sending device.
 */
using Telvatec.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Telvatec.Mdm.Interface
{
    public abstract class OutputBase:OutputConfigInterface
    {
        /// <summary>
        /// Keyed with OrdinalIgnoreCase by the constructor, so "Name" and "name" hit the same
        /// entry; derived classes can add their own keys, which SetOutputConfigParameter then
        /// stores as well as passing them on.
        /// </summary>
        protected Dictionary<string, string[]> parameterList;
        private static Logger _logger = LogManager.GetLogger();

        private string _name;

        private string _id;

        /// <summary>
        /// A constructed output still starts inactive, because the constructor sets this to false.
        /// </summary>
        private bool _active = true;

        private bool _hasError;

        private bool _clientConnected;

        /// <summary>
        /// Raised by FireResponseEvent and FireResponseEventCommand, with an EventResponseData as
        /// the event argument.
        /// </summary>
        public event EventHandler NewResponseData;
        /// <summary>
        /// Raised through FireUpdatedConfigDataEvent with an EventUpdatedConfig argument whenever
        /// isActive, hasError or AutoResponse changes value.
        /// </summary>
        public event EventHandler UpdatedConfig;

        /// <summary>
        /// One-shot debounce timer: AutoReset is off, so it fires once, 2000 ms after the last
        /// restart by SaveSettings.
        /// </summary>
        private Timer _saveSettingsTimer;
        /// <summary>
        /// MeasureData casts these members to EventResponseData.responseMode by their numeric
        /// values 0 to 3, not by their names.
        /// </summary>
        public enum AutoResponseMode { OFF, GREEN, RED, REDGREEN };

        /// <summary>
        /// The constructor never assigns this, so it starts at OFF, the member with value 0.
        /// </summary>
        private AutoResponseMode _autoResponse;

        /// <summary>
        /// Constructor for the base class. Needs to be called from the derivative class. Sets the name of
        /// the Output to "Base" and sets the id property to argument id.
        /// </summary>
        /// <param name="id">ID of the Output.</param>
        public OutputBase(string id)
        {
            _logger.Trace("OutputBase Construktor(ID: {0}", id);
            // A null id gives ArgumentNullException and an empty one ArgumentException; only a
            // non-empty id builds the timer and the parameter table.
            if (id != null)
            {
                if (!id.Equals(String.Empty))
                {
                    // Created but not started here, so nothing is saved until the first accepted
                    // config write.
                    _saveSettingsTimer = new Timer(2000);
                    _saveSettingsTimer.AutoReset = false;
                    _saveSettingsTimer.Elapsed += SaveSettingsTimerElapsed;

                    // Goes through the protected Id setter, which repeats the null check made
                    // above.
                    Id = id;
                    parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

                    _name = "Base";
                    // Each base parameter is stored as a one-element array; the IsActive, HasError
                    // and AutoResponse setters later overwrite element 0 in place, so these arrays
                    // need at least one element.
                    parameterList.Add("name", new string[] { _name });

                    _active = false;
                    parameterList.Add("isActive", new string[] { _active.ToString() });

                    _hasError = false;
                    parameterList.Add("hasError", new string[] { _hasError.ToString() });

                    // Not stored in parameterList, so the client connection state cannot be read
                    // or written through the config methods.
                    _clientConnected = false;

                    // Stores "OFF", since _autoResponse still holds its default at this point.
                    parameterList.Add("AutoResponse", new string[] { _autoResponse.ToString() });
                }
                else
                {
                    _logger.Error("OutputBase Construktor Argument Exception(ID:{0})", id);
                    throw new ArgumentException("id");
                }
            }
            else
            {
                _logger.Error("OutputBase Construktor Null Exception(ID:{0})", id);
                throw new ArgumentNullException("id");
            }
        }

        #region Config Methods.
        /// <summary>
        /// Called by the IsActive setter after a change to false, once UpdatedConfig has been
        /// raised.
        /// </summary>
        public abstract void ShutDownOutput();

        /// <summary>
        /// Called by the IsActive setter after a change to true; the constructor does not call it.
        /// </summary>
        public abstract void InitializeOutput();
         
        /// <summary>
        /// Called by SetOutputConfigParameter for every parameter, base ones included, after the
        /// base handling; returning true marks the parameter as known, and if neither this nor the
        /// base handling accepts it the caller throws InvalidConfigParameterException.
        /// </summary>
        protected internal abstract bool SetConfigParameter(string parameter, string[] value);

        /// <summary>
        /// Only reached through MeasureData, so it sees only non-null events and only while
        /// IsActive is true.
        /// </summary>
        protected internal abstract void NewMeasureData(EventMeasureData e);

        /// <summary>
        /// Called by ConfigClientConnected only when the value actually changes.
        /// </summary>
        protected abstract void ClientConnected(bool connected);

        /// <summary>
        /// Runs on the timer's thread-pool thread when the debounce timer elapses, not on the
        /// thread that changed the setting.
        /// </summary>
        protected abstract void SavePluginSettings();
        #endregion

        #region Properties.
        /// <summary>
        /// Get the ID for the Output.
        /// </summary> 
        public string Id
        {
            get
            {
                _logger.Trace("getId");
                return _id;
            }
            // Protected, so only the class hierarchy can change the id; the value is not mirrored
            // into parameterList.
            protected set
            {
                _logger.Trace("setId(Value: {0})", value);
                if (value != null)
                {
                    _id = value;
                }
                else
                {
                    _logger.Error("setId Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }
            }
        }


        /// <summary>
        /// Gets or sets the devices name.
        /// </summary>
        public string Name
        {
            get
            {
                _logger.Trace("getName");
                return _name;
            }
            set
            {
                _logger.Trace("setName(Value: {0})", value);
                if (value != null)
                {
                    _name = value;
                    // Replaces the whole array instead of writing element 0, so an array returned
                    // earlier by GetOutputConfigParameter keeps the old name; unlike the other
                    // base parameters, a name change raises no UpdatedConfig event.
                    parameterList["name"] = new string[] { value };
                }
                else
                {
                    _logger.Error("setName Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }
            }
        }

        /// <summary>
        /// Gets or sets the value indicating if the device is active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                _logger.Trace("getIsActive");
                return _active;
            }
            set
            {
                _logger.Trace("setIsActive(Value: {0})", value);
                // Writing the current value does nothing: no event and no InitializeOutput or
                // ShutDownOutput call.
                if (value != _active)
                {
                    _active = value;
                    parameterList["isActive"][0] = _active.ToString();
                    // Listeners are notified before InitializeOutput or ShutDownOutput runs, so if
                    // either throws, the flag, the table and the event have already changed.
                    FireUpdatedConfigDataEvent("isActive", parameterList["isActive"]);
                    if (_active)
                    {
                        InitializeOutput();
                    }
                    else
                    {
                        ShutDownOutput();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the value indicating if the has an error.
        /// </summary>
        public bool HasError
        {
            get
            {
                _logger.Trace("getHasError");
                return _hasError;
            }
            set
            {
                _logger.Trace("setHasError(Value: {0})", value);
                // Only a change raises UpdatedConfig; SetOutputConfigParameter never writes
                // hasError itself, so it changes through this setter.
                if (value != _hasError)
                {
                    _hasError = value;
                    parameterList["hasError"][0] = _hasError.ToString();
                    FireUpdatedConfigDataEvent("hasError", parameterList["hasError"]);
                }

            }

        }

        public bool ConfigClientConnected
        {
            get
            {
                _logger.Trace("GetConfigClientConnected");
                return _clientConnected;
            }

            set
            {
                _logger.Trace("setConfigClientConnected(Value: {0})", value);
                // Only a change reaches ClientConnected; nothing is raised or saved for this flag.
                if (_clientConnected != value)
                {
                    _clientConnected = value;
                    ClientConnected(value);
                }
            }
        }

        public AutoResponseMode AutoResponse
        {
            get
            {
                _logger.Trace("GetAutoResponse");
                return _autoResponse;
            }

            set
            {
                _logger.Trace("SetAutoResponse(Value: {0})", value);
                // Takes effect on the next MeasureData call, which reads AutoResponse for every
                // event.
                if (value != _autoResponse)
                {
                    _autoResponse = value;
                    parameterList["AutoResponse"][0] = _autoResponse.ToString();
                    FireUpdatedConfigDataEvent("AutoResponse", parameterList["AutoResponse"]);
                }
            }
        }
        #endregion

        #region Methods.

        /// <summary>
        /// This method is called from the Input to provide new MeasureData.
        /// The method calls the abtract methode NewMeasureData(EventMeasureData).
        /// </summary>
        /// <param name="e"></param>
        public virtual void MeasureData(EventMeasureData e)
        {
            _logger.Trace("MeasureData(Event: {0})", e);
            // An inactive output drops the event silently, before the null check, so a null event
            // only throws while the output is active.
            if (IsActive)
            {
                if (e != null)
                {
                    // Any mode but OFF sends a response with requestData false back through the
                    // input of the device that produced the measurement, before the derived class
                    // sees the data; RED (2) becomes responseMode value 2.
                    if(AutoResponse != AutoResponseMode.OFF)
                    {
                        e.Sender.InputBase.ResponseData(new EventResponseData(Id, (EventResponseData.responseMode)AutoResponse, false, e.Sender));
                    }
                   
                    NewMeasureData(e);
                }
                else
                {
                    _logger.Error("MeasureData Null Exception(Event: {0})", e);
                    throw new ArgumentNullException("EventMeasureData darf nicht null sein.");
                }
            }
        }

        /// <summary>
        /// Fires an EventResponseData event.
        /// If no one is listing, no event will be fired.
        /// </summary>
        /// <param name="serialNumber">Serialnumber of the device.</param>
        /// <param name="answer">Status of the LEDs</param>
        /// <param name="requestData">Special Status LED Dummy</param>
        protected internal virtual void FireResponseEvent(String serialNumber, EventResponseData.responseMode answer, bool requestData)
        {
            _logger.Trace("FireResponseEvent(Serialnumber: {0}, Answer: {1}, RequestData: {2}", serialNumber, answer, requestData);
            // The null check runs before the subscriber check, so a null serial number throws even
            // when nobody listens.
            if (serialNumber != null)
            {
                if (NewResponseData != null)
                {
                    NewResponseData(this, new EventResponseData(Id, serialNumber, answer, requestData));
                }
            }
            else
            {
                _logger.Error("FireResponseEvent Null Exception(Serialnumber: {0}, Answer: {1}, RequestData: {2}", serialNumber, answer, requestData);
                throw new ArgumentNullException("serialNumber");
            }
        }

        /// <summary>
        /// Same flow as FireResponseEvent, but the event is built from a free-text command instead
        /// of a responseMode, and the call is logged at Info level.
        /// </summary>
        protected internal virtual void FireResponseEventCommand(String serialNumber, String command, bool requestData)
        {
            _logger.Info("FireResponseEventCommand(Serialnumber: {0}, Answer: {1}, RequestData: {2}", serialNumber, command, requestData);
            if (serialNumber != null)
            {
                if (NewResponseData != null)
                {
                    NewResponseData(this, new EventResponseData(Id, serialNumber, command, requestData));
                }
            }
            else
            {
                _logger.Error("FireResponseEvent Null Exception(Serialnumber: {0}, Answer: {1}, RequestData: {2}", serialNumber, command, requestData);
                throw new ArgumentNullException("serialNumber");
            }
        }

        /// <summary>
        /// Fires an EventUpdatedConfig event.
        /// If no one is listing, no event will be fired.
        /// </summary>
        /// <param name="parameter">Parameter that has been changed.</param>
        /// <param name="value">New Parameters</param>
        protected void FireUpdatedConfigDataEvent(String parameter, String[] value)
        {
            _logger.Trace("FireupdatedConfigDataEvent(Parameter: {0}, Value: {1}", parameter, value);
            // A null parameter throws even with no subscriber; a null value array is passed on as
            // it is.
            if (parameter != null)
            {
                if (UpdatedConfig != null)
                {
                    EventUpdatedConfig e = new EventUpdatedConfig(Id, parameter, value);
                    UpdatedConfig(this, e);
                }
            }
            else
            {
                _logger.Error("FireupdatedConfigDataEvent Null Exception(Parameter: {0}, Value: {1}", parameter, value);
                throw new ArgumentNullException("parameter");
            }
        }


        /// <summary>
        /// Timer Event occures 2 seconds after last saveSettings.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveSettingsTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            _logger.Trace("SaveSettingsTimerElapsed(Sender: {0}, Event: {1})", sender, e);
            SavePluginSettings();
        }

        /// <summary>
        /// Resets the Settings Save interval. if no changes will occur in the next 2 seconds,
        /// settings will be saved.
        /// </summary>
        private void SaveSettings()
        {
            _logger.Trace("SaveSettingsTimerElapsed");
            // Stop then Start restarts the 2000 ms countdown: writes at 0, 500 and 1000 ms give a
            // single save at about 3000 ms.
            _saveSettingsTimer.Stop();
            _saveSettingsTimer.Start();
        }

        /// <summary>
        /// This methode tries to set config parameter.
        /// Config parameter are:
        /// isActive - <p>*Name of the input plugin.*</p>
        /// name - <p> *Name of the device.* </p>
        /// hasError<p>* true, if there is an error with the device (this value cannot be set from the configuration). The true value is set from the derivative class of DeviceBase .
        /// To set the error value, set HasError from the derivative class.* </p>
        /// 
        /// </summary>
        /// <param name="parameter">Config Parameter to set.</param>
        /// <param name="value">Config Value.</param>
        public void SetOutputConfigParameter(String parameter, String[] value)
        {
            _logger.Trace("SetOutputConfigParameter(Parameter: {0}, Value: {1})", parameter, value);
            // Both a null parameter and a null value array give ArgumentNullException naming
            // "parameter".
            if (parameter != null && value != null)
            {
                // An empty name gives ArgumentException without a parameter name.
                if (parameter.Equals(String.Empty))
                {
                    _logger.Error("SetOutputConfigParameter Argument Exception(Parameter: {0}, Value: {1})", parameter, value);
                    throw new ArgumentException();
                }
                else
                {
                    // Starts true so the three base branches count as handled; only the final else
                    // clears it.
                    bool configValueSet = true;

                    if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // An empty value array is rejected for every base parameter; only element
                        // 0 is read and extra elements are ignored.
                        if (value.Length > 0)
                        {
                            bool isActive;
                            // Boolean.TryParse accepts "true" or "false" in any case with
                            // surrounding whitespace; anything else, such as "1", throws
                            // InvalidValueException.
                            if (Boolean.TryParse(value[0], out isActive))
                            {
                                // Writing the current value is still accepted and still restarts
                                // the save timer, though IsActive itself then does nothing.
                                IsActive = isActive;
                            }
                            else
                            {
                                _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                                throw new InvalidValueException(Id, parameter, value);
                            }
                        }
                        else
                        {
                            _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                            throw new InvalidValueException(Id, parameter, value);

                        }
                    }
                    else if (parameter.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        if (value.Length > 0)
                        {
                            // A null first element is rejected, but an empty string is accepted as
                            // a name.
                            if (value[0] != null)
                            {
                                Name = value[0];
                            }
                            else
                            {
                                _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                                throw new InvalidValueException(Id, parameter, value);
                            }
                        }
                        else
                        {
                            _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                            throw new InvalidValueException(Id, parameter, value);
                        }
                    }
                    else if (parameter.Equals("AutoResponse", StringComparison.OrdinalIgnoreCase))
                    {
                        if (value.Length > 0)
                        {
                            AutoResponseMode tempVal;
                            // Enum.TryParse here is case-sensitive and also accepts numeric
                            // strings, so "2" becomes RED; a number outside the enum is rejected.
                            if (Enum.TryParse(value[0], out tempVal) && Enum.IsDefined(typeof(AutoResponseMode), tempVal))
                            {
                                AutoResponse = tempVal;
                            }
                            else
                            {
                                _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                                throw new InvalidValueException(Id, parameter, value);
                            }
                        }
                        else
                        {
                            _logger.Error("SetOutputConfigParameter InvalidValue Exception(Parameter: {0}, Value: {1})", parameter, value);
                            throw new InvalidValueException(Id, parameter, value);
                        }
                    }
                    else
                    {
                        // Not a base parameter; the steps below decide whether the table or the
                        // derived class accepts it.
                        configValueSet = false;
                    }

                    // The base parameters above are stored by their setters, and hasError is only
                    // set by the derived class; any other parameter already in the list takes a
                    // copy of the caller's array.
                    if (!configValueSet && parameterList.ContainsKey(parameter) && !parameter.Equals("hasError", StringComparison.OrdinalIgnoreCase))
                    {
                        parameterList[parameter] = (string[])value.Clone();
                        configValueSet = true;
                    }

                    // The non-short-circuit | makes SetConfigParameter run even when the base
                    // handling already accepted the value, so a derived class also sees isActive,
                    // name and AutoResponse writes.
                    configValueSet = SetConfigParameter(parameter, value) | configValueSet;

                    // A parameter accepted by neither side throws here and skips SaveSettings, as
                    // does any exception thrown above, so a failed write never restarts the save
                    // timer.
                    if (!configValueSet)
                    {
                        _logger.Error("SetOutputConfigParameter InvalidConfigParameter Exception(Parameter: {0}, Value: {1})", parameter, value);
                        throw new InvalidConfigParameterException(Id, parameter);
                    }
                    
                    // Only reached after a successful write.
                    SaveSettings();
                }
            }
            else
            {
                _logger.Error("SetOutputConfigParameter Null Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new ArgumentNullException("parameter");
            }
        }

        public string[] GetOutputConfigParameter(String parameter)
        {
            _logger.Trace("GetOutputConfigParameter(Parameter: {0}", parameter);

            if (parameter != null)
            {
                if (parameter.Equals(String.Empty))
                {
                    _logger.Error("GetOutputConfigParameter Argument Exception(Parameter: {0}", parameter);
                    throw new ArgumentException();
                }
                else
                {
                    // The lookup is case-insensitive, and the stored array itself is returned, so
                    // writing to its elements changes the table without raising UpdatedConfig or
                    // starting a save.
                    if (parameterList.ContainsKey(parameter))
                    {
                        return parameterList[parameter];
                    }
                    else
                    {
                        _logger.Error("Parameter {0} not found in {1} OutputBase", parameter, Id);
                        // Unknown names throw instead of returning null or an empty array;
                        // hasError can be read here even though the base code never writes it from
                        // config.
                        throw new InvalidConfigParameterException(Id, parameter);
                    }
                }
            }
            else
            {
                _logger.Error("GetOutputConfigParameter Null Exception(Parameter: {0}", parameter);
                throw new ArgumentNullException("parameter");
            }
        }
        #endregion
    }
}
