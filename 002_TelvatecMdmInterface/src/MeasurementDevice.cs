/*
 * Base for measurement devices that turn raw input text into measurements and route them to output
 * plugins. Text enters through NewData; the ProtocolParser's measurement event reaches
 * OnNewMeasurementValue, which hands the value to the owning input. SendData then decides whether
 * a measurement goes to the connected outputs and which response goes back to the input. A
 * one-shot 2 s timer limits how long a requested measurement is awaited. A repeating timer
 * deactivates the device after a configured idle time. Named parameters add relations, the
 * reacting output and parser settings on top of DeviceBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    public abstract class MeasurementDevice : DeviceBase
    {
        /// <summary>
        /// One-shot timer started by RequestMeasurementFromDevice; when it fires, RequestIsRunning
        /// is cleared, so SendData rejects measurements that arrive later.
        /// </summary>
        private Timer _requestTimeoutTimer;
        /// <summary>
        /// Created lazily by RestartAutoDisableTimer and repeating. Each measurement restarts it,
        /// so it fires only after a full interval with no new values.
        /// </summary>
        private Timer _autoDisableTimer;
        private static Logger _logger = LogManager.GetLogger();
        private bool _canRequestMeasurement;

        /// <summary>
        /// Id of the output whose connection and active state decide whether SendData sends a Green
        /// response itself. Empty means none; the setter refuses null.
        /// </summary>
        private string _reactOutputId;

        protected internal abstract void OnResponseData(EventResponseData e);
        protected internal abstract void RequestMeasurement();

        public bool RequestIsRunning { get; private set; }
        public ProtocolParser ProtocolParser { get; private set; }

        public MeasurementDevice(IInputBase input, string serialNumber)
            : base(input, serialNumber)
        {
            DeviceCatagory = DeviceCatagoryEnum.MeasurementDevice;
            ProtocolParser = new ProtocolParser();
            ProtocolParser.NewMeasurementEvent += OnNewMeasurementValue;

            // The field starts false, so this assignment takes the setter's change branch, which
            // stores the entry in parameterList and fires the config event.
            CanRequestMeasurement = true;

            ReactOutputId = string.Empty;
            ConnectedOutputPlugins = new Dictionary<string, OutputBase>(StringComparer.OrdinalIgnoreCase);

            // Only the first value of the PresetOutput parameter is used. If it names a known
            // output, the device starts out connected to that output and reacting through it.
            string presetOutputId = Database.Instance.ParameterList["PresetOutput"][0];

            if (Database.Instance.OutputList.ContainsKey(presetOutputId))
            {
                ReactOutputId = presetOutputId;
                ConnectedOutputPlugins.Add(presetOutputId, Database.Instance.OutputList[presetOutputId]);
            }

            _requestTimeoutTimer = new Timer(2000);
            _requestTimeoutTimer.AutoReset = false;
            _requestTimeoutTimer.Elapsed += OnRequestTimeout;

            // Re-arming on every isActive update for this serial number gives a reactivated device
            // a full timeout before it is disabled again.
            input.UpdatedDeviceConfigEvent += (sender, config) =>
            {
                if (string.Equals(config.Parameter, "isActive") && string.Equals(config.SerialNumber, SerialNumber))
                {
                    RestartAutoDisableTimer();
                }
            };

            RestartAutoDisableTimer();
        }

        /// <summary>
        /// Stopping before setting Interval makes the countdown start over from the full timeout; a
        /// timeout of 5 minutes gives 300000 ms. The handler deactivates the device through
        /// SetParameter only while auto-disable is switched on and the device is active. Errors are
        /// logged and do not escape the timer thread.
        /// </summary>
        public void RestartAutoDisableTimer()
        {
            if (_autoDisableTimer == null)
            {
                _autoDisableTimer = new Timer { AutoReset = true };

                _autoDisableTimer.Elapsed += (sender, args) =>
                {
                    try
                    {
                        if (Database.Instance.AutoDisableDevices && IsActive)
                        {
                            _logger.Info($"Auto disable timer elapsed for measurement device {Name} {SerialNumber}");
                            SetParameter(new ParameterValueUpdate("isActive", new string[] { false.ToString() }));
                            _logger.Info($"Device {Name} {SerialNumber} deactivated");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Error while auto deactivating device {Name} {SerialNumber}: " + e);
                    }
                };
            }

            _autoDisableTimer.Stop();
            _autoDisableTimer.Interval = TimeSpan.FromMinutes(Database.Instance.AutoDisableDevicesTimeout).TotalMilliseconds;

            _autoDisableTimer.Start();
        }

        private void OnNewMeasurementValue(object sender, NewMeasurementEventArgs e)
        {
            // The value is forwarded only when the input is an InputBase instance, but the timer
            // is restarted either way.
            _autoDisableTimer.Stop();
            (InputBase as InputBase)?.NewMeasureData(this, e.Measurement);
            _autoDisableTimer.Start();
        }
        public Dictionary<string, OutputBase> ConnectedOutputPlugins { get; set; }

        public bool CanRequestMeasurement
        {
            get
            {
                return _canRequestMeasurement;
            }
            set
            {
                // Assigning the current value again does nothing, so the config event fires only
                // on a real change.
                if (_canRequestMeasurement != value)
                {
                    _canRequestMeasurement = value;
                    var deviceRequestingValues = new string[] { _canRequestMeasurement.ToString() };
                    if (!parameterList.ContainsKey("CanRequestMeasurement"))
                    {
                        parameterList.Add("CanRequestMeasurement", deviceRequestingValues);
                    }
                    else
                    {
                        parameterList["CanRequestMeasurement"] = deviceRequestingValues;
                    }

                    FireDeviceConfigUpdatedEvent("CanRequestMeasurement", deviceRequestingValues);
                }
            }
        }

        public string ReactOutputId
        {
            get
            {
                _logger.Trace("GetReactOutputID");
                return _reactOutputId;
            }
            set
            {
                _logger.Trace("SetReactOutputID(Value : {0}", value);

                if (value == null)
                {
                    _logger.Error("SetReactOutputID Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("value");
                }
                _reactOutputId = value;
            }
        }

        /// <summary>
        /// With OnlyRequestedMeasurements on, this marks a request as open and restarts the 2 s
        /// window before asking the device, and SendData accepts one measurement within that
        /// window. With it off, the request is sent without any tracking.
        /// </summary>
        public void RequestMeasurementFromDevice()
        {
            if (Database.Instance.OnlyRequestedMeasurements)
            {
                RequestIsRunning = true;
                _requestTimeoutTimer.Stop();
                _requestTimeoutTimer.Start();
            }

            RequestMeasurement();
        }

        private void OnRequestTimeout(object sender, ElapsedEventArgs e)
        {
            RequestIsRunning = false;
        }

        /// <summary>
        /// Each recognised parameter sets ParameterValid, and sets ValueValid only when its value
        /// is accepted. Every update, recognised or not, is then passed on to DeviceBase, except a
        /// successful Request, which returns early.
        /// </summary>
        public override void SetParameter(ParameterValueUpdate parameterValueUpdate)
        {
            _logger.Trace("SetParameter({0})", parameterValueUpdate);

            if (parameterValueUpdate == null)
            {
                _logger.Error("setParameter Null Exception({0})", parameterValueUpdate);
                throw new ArgumentNullException("parameter");
            }

            string parameter = parameterValueUpdate.Parameter;
            string[] value = parameterValueUpdate.Value;

            if (parameter.Equals("ReactPlugin", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;
                if (value.Length > 0 && value[0] != null)
                {
                    this.ReactOutputId = value[0];
                    parameterValueUpdate.ValueValid = true;
                }
            }
            else if (parameter.Equals("toggleRelation", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;
                if (value.Length > 0 && value[0] != null)
                {
                    // A connected output is disconnected, and a known but unconnected one is
                    // connected. An id that is neither leaves the relations unchanged, yet still
                    // fires the Relations event and is marked valid.
                    if (this.ConnectedOutputPlugins.ContainsKey(value[0]))
                    {
                        this.ConnectedOutputPlugins.Remove(value[0]);
                    }
                    else if (Database.Instance.OutputList.ContainsKey(value[0]))
                    {
                        var outputPlugin = Database.Instance.OutputList[value[0]];
                        this.ConnectedOutputPlugins.Add(outputPlugin.Id, outputPlugin);
                    }
                    FireDeviceConfigUpdatedEvent("Relations", new string[0]);
                    parameterValueUpdate.ValueValid = true;
                }
            }
            else if (parameter.Equals("Request", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;
                int value2;
                // The value must be an integer that is a defined responseMode member, and that
                // mode is sent straight back to the input as a response.
                if (value.Length > 0 && int.TryParse(value[0], out value2) && Enum.IsDefined(typeof(EventResponseData.responseMode), value2))
                {
                    EventResponseData.responseMode data = (EventResponseData.responseMode)value2;
                    InputBase.ResponseData(new EventResponseData(InputBase.Id, SerialNumber, data, true));
                    parameterValueUpdate.ValueValid = true;
                    return;
                }
            }
            else if (parameter.Equals("ParserProtocol", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;

                if (value.Length > 0)
                {
                    string newProtocol = value[0];
                    if (!string.IsNullOrWhiteSpace(newProtocol))
                    {
                        // None disables parsing and clears the protocol. Any other name must equal
                        // a protocol definition's ToString, ignoring case; otherwise the value
                        // stays invalid and the parser is unchanged.
                        if (newProtocol.Equals("None", StringComparison.OrdinalIgnoreCase))
                        {
                            ProtocolParser.Enabled = false;
                            parameterValueUpdate.ValueValid = true;
                            ProtocolParser.Protocol = null;
                        }
                        else
                        {
                            var p = ProtocolParser.ProtocolDefinitions
                                    .Where(x => x.ToString().Equals(newProtocol, StringComparison.OrdinalIgnoreCase))
                                    .FirstOrDefault();

                            if (p != null)
                            {
                                ProtocolParser.Protocol = p;
                                ProtocolParser.Enabled = true;
                                parameterValueUpdate.ValueValid = true;
                            }
                        }
                    }
                }
            }
            else if (parameter.Equals("ActiveProtocolValues", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;
                if (value != null)
                {
                    ProtocolParser.ActiveProtocolValues = value;
                    parameterValueUpdate.ValueValid = true;
                }
            }

            base.SetParameter(parameterValueUpdate);
        }

        public override string[] GetParameter(string parameter)
        {
            _logger.Trace("GetParameter(Parameter : {0}", parameter);

            if (parameter == null)
            {
                _logger.Error("GetParameter Null Exception(Parameter: {0}", parameter);
                throw new ArgumentNullException("parameter");
            }
            if (parameter.Equals(string.Empty))
            {
                _logger.Error("GetParameter Argument Exception(Parameter: {0}", parameter);
                throw new ArgumentException("parameter");
            }

            // The relation list is rebuilt from the connected outputs on each call and is also
            // stored in parameterList under the requested name.
            if (parameter.Equals("Relations", StringComparison.OrdinalIgnoreCase))
            {
                parameterList[parameter] = new string[ConnectedOutputPlugins.Count];
                int loopCounter = 0;
                foreach (var output in ConnectedOutputPlugins.Values)
                {
                    parameterList[parameter][loopCounter] = output.Id;
                    loopCounter++;
                }
                return parameterList[parameter];
            }

            if (parameter.Equals("ReactPlugin", StringComparison.OrdinalIgnoreCase))
                return new string[] { ReactOutputId };

            if (parameter.Equals("ParserProtocol", StringComparison.OrdinalIgnoreCase))
                return new string[] { ProtocolParser.ActiveProtocol };

            if (parameter.Equals("ActiveProtocolValues", StringComparison.OrdinalIgnoreCase))
                return ProtocolParser.ActiveProtocolValues;

            //AvailableProtocolValues For <Parser_Id> - Cut parser id from Protocol and get protocol for it
            if (parameter.StartsWith("AvailableProtocolValues For ", StringComparison.OrdinalIgnoreCase))
            {
                // For "AvailableProtocolValues For Xyz", "For" is at index 24, so removing 28
                // characters leaves "Xyz". A name with nothing after "For " returns an empty
                // array.
                int position = parameter.IndexOf("For", StringComparison.OrdinalIgnoreCase);
                if (parameter.Length > position + 4)
                {
                    string protocolId = parameter.Remove(0, position + 4);
                    if (protocolId.Equals("None", StringComparison.OrdinalIgnoreCase))
                        return new string[] { };

                    return ProtocolParser.GetAvailableValues(protocolId);
                }
                return new string[] { };
            }
            //AvailableParserProtocols - Get all protocol id's are in ProtocolDefinitions List
            else if (parameter.Equals("AvailableParserProtocols", StringComparison.OrdinalIgnoreCase))
            {
                //Return all protocol definitions
                return ProtocolParser.ProtocolDefinitions.Select(x => x.ToString()).ToArray();
            }

            return base.GetParameter(parameter);
        }

        /// <summary>
        /// Raw device text goes to the parser, whose NewMeasurementEvent leads to
        /// OnNewMeasurementValue.
        /// </summary>
        public void NewData(string data)
        {
            ProtocolParser.AddData(data);
        }

        internal void SendData(EventMeasureData measureEventData)
        {

            // Without OnlyRequestedMeasurements, every measurement is accepted. With it, only the
            // first measurement while a request is open is accepted, and that measurement closes
            // the request and stops its timeout.
            bool isValid = false;

            //Check if a measurement device has performed a request
            if (!Database.Instance.OnlyRequestedMeasurements)
            {
                isValid = true;
            }
            else
            if (this.RequestIsRunning)
            {
                this.RequestIsRunning = false;
                //messwert kommt von dem Gerät
                // Check for last request
                isValid = true;
                _requestTimeoutTimer.Stop();
            }

            if (isValid)
            {
                // While the WCF measurement client is connected, an accepted measurement is
                // neither forwarded nor answered here. Null data is rejected only on this path.
                if (!Database.Instance.WcfMeasurementClientConnected)
                {
                    _logger.Trace("SendData (MeasurementData: {0}", measureEventData);

                    if (measureEventData == null)
                    {
                        _logger.Error("SendData Null Exception(MeasurementData: {0})", measureEventData);
                        throw new ArgumentNullException("Messdaten sind null.");
                    }

                    foreach (var outputPlugin in ConnectedOutputPlugins.Values)
                    {
                        outputPlugin.MeasureData(measureEventData);
                    }

                    OutputBase reactOutput;
                    // If the react output is not connected or not active, the device answers Green
                    // itself.
                    if (!ConnectedOutputPlugins.TryGetValue(this.ReactOutputId, out reactOutput) || !reactOutput.IsActive)
                    {
                        this.InputBase.ResponseData(new EventResponseData(InputId, SerialNumber, EventResponseData.responseMode.Green, false));
                    }
                }
            }
            else
            {
                // A rejected measurement gets a None response.
                this.InputBase.ResponseData(new EventResponseData(InputId, SerialNumber, EventResponseData.responseMode.None, false));
            }
        }
    }
}
