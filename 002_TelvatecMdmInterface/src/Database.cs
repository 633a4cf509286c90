/*
 * Holds the service's shared state in one lazily created instance: input plugins, inputs and
 * outputs keyed case-insensitively, and a dictionary of global settings stored as string arrays.
 * On first access the constructor loads MainSettings.xml from the common application data folder,
 * fills in defaults for missing settings, mirrors them into typed properties and schedules a save.
 * Settings reach the file only through SaveSettings, which restarts a one-shot 2 s timer so that a
 * burst of changes gives one write. Measurement requests are passed on to the inputs, and
 * UpdatedConfig informs listeners about client connection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Telvatec.Common.Logging;

using System.Timers;

namespace Telvatec.Mdm.Interface
{
    public sealed class Database
    {
        // Logger Instanz
        static private Logger _logger = LogManager.GetLogger();

        // Singleton Instanz
        private static Database _instance = null;
        /// <summary>
        /// Guards creation in Instance so that only one Database is built even when threads race on
        /// first access.
        /// </summary>
        private static readonly object _padlock = new object();

        // Lock für Settings Timer
        private static object _saveSettingsLock = new object();

        // Liste mit allen zur Verfügung stehenden Input Plugins
        public List<IInputPlugin> InputPlugins { get; private set; }

        // Liste aller zur Verfügung stehenden Inputs
        public Dictionary<string, IInputBase> InputList { get; private set; }

        // Liste aller zur Verfügung stehenden Inputs
        public Dictionary<string, OutputBase> OutputList { get; private set; }

        // Liste aller globalen Einstellungen
        public Dictionary<string, string[]> ParameterList { get; private set; }

        // Konfigurationsdatei
        private string _configFile;

        // Timer zum Speichern der Einstellungen
        private Timer _saveSettingsTimer;

        public string ConfigPath { get; set; }

        private bool _wcfMeasurementClientConnected;

        private string _wcfClientName = "";

        private MeasurementDevice _lastTransmitter;

        private Database()
        {
            _logger.Trace("Database Construktor");

	        
            // ConfigPath ends with a backslash so file names can be appended directly, as done for
            // _configFile next.
            ConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TELVATEC GmbH\mdm\";
            _configFile = ConfigPath + "MainSettings.xml";
            InputPlugins = new List<IInputPlugin>();
            InputList = new Dictionary<string, IInputBase>(StringComparer.OrdinalIgnoreCase);
            OutputList = new Dictionary<string, OutputBase>(StringComparer.OrdinalIgnoreCase);
            ParameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // false equals the field default, so the setter returns early and no UpdatedConfig
            // event is raised during construction.
            WcfMeasurementClientConnected = false;
            LicenseChecker = new LicenseChecker();

            // Initialisierung des Timers
            _saveSettingsTimer = new System.Timers.Timer(2000);
            _saveSettingsTimer.AutoReset = false;       // Tick nur einmal
            _saveSettingsTimer.Elapsed += SaveSettingsTimerElapsed;

            // Load must run before the defaults below: it replaces ParameterList with the file
            // contents, and on any failure keeps the empty dictionary created above, so every
            // setting then takes its default.
            Load();

            // Standardwert in der Config Datei setzen wenn die Datei noch nicht vorhanden oder in veralteter Struktur vorliegt
            if (!ParameterList.ContainsKey("PresetOutput"))
                ParameterList.Add("PresetOutput", new string[] { "" });


            // Einstellungen die nach dem Laden aktiviert werden müssen
            if (!ParameterList.ContainsKey("OnlyRequestedMeasurements"))
            {
                ParameterList.Add("OnlyRequestedMeasurements", new string[] { "False" });
                OnlyRequestedMeasurements = false;
            }
            else
            {
                // Any stored text other than true, compared case-insensitively, counts as false; a
                // setting element with no value children gives an empty array, and [0] then
                // throws.
                OnlyRequestedMeasurements = ParameterList["OnlyRequestedMeasurements"][0].Equals("true", StringComparison.OrdinalIgnoreCase);
            }


            // Auto. Sperre bzw Deaktivierung der Devices
            if (!ParameterList.ContainsKey("AutoDisableDevices"))
            {
                ParameterList.Add("AutoDisableDevices", new string[] { "False" });
                AutoDisableDevices = false;
            }
            else
            {
                AutoDisableDevices = ParameterList["AutoDisableDevices"][0].Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (!ParameterList.ContainsKey("AutoDisableDevicesTimeout"))
            {
                ParameterList.Add("AutoDisableDevicesTimeout", new string[] { "30" });
                AutoDisableDevicesTimeout = 30;
            }
            else
            {
                // int.Parse throws on non-numeric stored text, and that exception leaves the
                // constructor and therefore Database.Instance.
                AutoDisableDevicesTimeout = int.Parse(ParameterList["AutoDisableDevicesTimeout"][0]);
            }

            if (!ParameterList.ContainsKey("AutoDisableDevicesOnLock"))
            {
                ParameterList.Add("AutoDisableDevicesOnLock", new string[] { "False" });
                AutoDisableDevicesOnLock = false;
            }
            else
            {
                AutoDisableDevicesOnLock = ParameterList["AutoDisableDevicesOnLock"][0].Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (!ParameterList.ContainsKey("AutoDisableDevicesOnLogOff"))
            {
                ParameterList.Add("AutoDisableDevicesOnLogOff", new string[] { "False" });
                AutoDisableDevicesOnLogOff = false;
            }
            else
            {
                AutoDisableDevicesOnLogOff = ParameterList["AutoDisableDevicesOnLogOff"][0].Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            // Writes the merged settings, defaults included, two seconds later, so a missing or
            // incomplete file gets completed.
            SaveSettings();
        }


        #region _saveSettingsLock timer
        /// <summary>
        /// Runs on a thread-pool thread when the timer fires; the lock keeps the AutoDisable
        /// setters, which take the same lock, from replacing entries while the dictionary is
        /// serialized.
        /// </summary>
        private void SaveSettingsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("SaveSettingsTimerElapsed(sender: {0}, Event: {1})", sender, e);

            lock (_saveSettingsLock)
            {
                SaveDictonary();
            }
        }

        /// <summary>
        /// Stopping and restarting the one-shot timer pushes the write back, so calls at 0 s, 1 s
        /// and 1.5 s give a single write at about 3.5 s. Setting a property alone does not persist
        /// it; call this afterwards.
        /// </summary>
        public void SaveSettings()
        {
            _logger.Trace("SaveSettings");
            _saveSettingsTimer.Stop();
            _saveSettingsTimer.Start();
        }

        #endregion


        // Zugriff auf die Singleton Instanz
        public static Database Instance
        {
            get
            {
                _logger.Trace("Database Instance");

                // Every access takes the lock, and the first one runs the whole constructor, file
                // loading included, while holding it.
                lock (_padlock)
                {
                    if (_instance == null)
                        _instance = new Database();
                    return _instance;
                }
            }
        }

        // Speichert die ParameterList in einer Datei im xml Format
        private void SaveDictonary()
        {
            _logger.Trace("SaveDictonary");
            try
            {
                // Produces a DataItem root with one child per setting, named by its key and
                // holding one value element per array entry, for example AutoDisableDevicesTimeout
                // with a single value 30. A key that is not a valid XML name makes XElement throw;
                // that and any write error are logged, not rethrown.
                var root = new XElement("DataItem",
                    from kvp in ParameterList
                    select new XElement(kvp.Key,
                       from value in kvp.Value
                       select new XElement("value", value)));
                root.Save(_configFile);

            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Cannot save MainSettings.");
            }
        }

        /// <summary>
        /// Reads the SaveDictonary format back: each child element name becomes a key and the text
        /// of its children the values. A missing file, malformed XML or two elements with the same
        /// name log a warning and return false, leaving ParameterList unchanged.
        /// </summary>
        private bool Load()
        {
            _logger.Trace("Load Database");
            try
            {
                var root = XElement.Load(_configFile);

                ParameterList = root.Elements().ToDictionary(
                        e => e.Name.LocalName,
                        e => e.Elements().Select(v => (string)v).ToArray());
            }
            catch (Exception e)
            {
                _logger.WarningException(e, "Service failed to load MainSettings.xml");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raised with EventUpdatedConfig arguments under Id Main; handlers must cast the EventArgs
        /// to read them.
        /// </summary>
        public event EventHandler UpdatedConfig;

        public void ReloadAllInClient()
        {
            // Parameter all with an empty value array asks listeners to reload everything.
            UpdatedConfig?.Invoke(this, new EventUpdatedConfig("Main", "all", new string[] { }));
        }

        public bool WcfMeasurementClientConnected
        {
            get
            {
                _logger.Trace("getWcfMeasurementClientConnected");
                return _wcfMeasurementClientConnected;
            }
            set
            {
                _logger.Trace("setWcfMeasurementClientConnected. (Value = {0})", value);
                if (value == _wcfMeasurementClientConnected) return;

                _wcfMeasurementClientConnected = value;
                // Sends the new state together with the current WcfClientName, so the name must be
                // set before the flag to be included; only an actual change raises the event.
                UpdatedConfig?.Invoke(this, new EventUpdatedConfig("Main", "WcfMeasureClientConnected", new string[] { WcfMeasurementClientConnected.ToString(), WcfClientName }));
            }
        }

        public LicenseChecker LicenseChecker { get; private set; }

        public string WcfClientName
        {
            get
            {                
                _logger.Trace("getWcfClientName");
                return _wcfClientName;
            }
            set
            {
                _logger.Trace("SetWcfClientName. (Value : {0}", value);
                if (value == null)
                {
                    _logger.Error("WcfClientName Null Exception(Value: {0})", value);
                    throw new ArgumentNullException("Value");
                }

                // falls WcfClientName gleich WcfClientName passiert nix
                if (value.Equals(_wcfClientName)) return;

                _wcfClientName = value;                
            }
        }


        public void RequestAllMeasurements(EventResponseData.responseMode ledStatus)
        {
            _logger.Trace("RequestAllMeasurements(LedStatus: {0})", ledStatus);

            // Inputs abfragen
            foreach (var p in Database.Instance.InputList.Values)
                p.RequestMeasurements(ledStatus);
        }


        public void RequestMeasurements(string[] inputs, EventResponseData.responseMode ledStatus)
        {
            _logger.Trace("RequestMeasurements. (Inputs : {0}, LedStatus: {1}", inputs, ledStatus);
            if (inputs == null)
            {
                _logger.Error("RequestMeasurements Null Exception(Inputs: {0})", inputs);
                throw new ArgumentNullException();
            }
            // Each id is checked just before its input is asked, so with A, empty, B the input A
            // has already been asked when the empty id throws InvalidIdException, and B is never
            // reached. Ids match case-insensitively.
            foreach (var s in inputs)
            {
                if (s == null)
                {
                    _logger.Error("RequestMeasurements InvalidValue Exception. Input {0} ist not availaible", s);
                    throw new InvalidIdException(s);
                }

                if (s.Equals(string.Empty))
                {
                    _logger.Error("RequestMeasurements InvalidValue Exception. Input {0} ist not availaible", s);
                    throw new InvalidIdException(s);
                }

                if (Database.Instance.InputList.ContainsKey(s))
                {
                    Database.Instance.InputList[s].RequestMeasurements(ledStatus);
                }
                else
                {
                    _logger.Error("RequestMeasurements Exception. Input {0} ist not availaible", s);
                    throw new InvalidIdException(s);

                }
            }
        }


        /// <summary>
        /// Returns the first device with this serial number found across all inputs, in dictionary
        /// order, or null when none matches or the match is not a MeasurementDevice. Each input is
        /// cast to InputBase to reach StoredDevices.
        /// </summary>
        public MeasurementDevice GetDevice(string serialnumber)
        {
            // Durchsuche  _storedDevices nach seriennummer


            foreach (var i in InputList.Values)
            {
                if (((InputBase)i).StoredDevices.TryGetValue(serialnumber, out DeviceBase d))
                {
                    if (d is MeasurementDevice)
                        return d as MeasurementDevice;
                }
            }

            return null;
        }

        public MeasurementDevice LastTransmitter
        {
            get { return _lastTransmitter; }
            internal set { _lastTransmitter = value; }
        }

        // Eigenschaften die von den Devices nur entgegengenommen werden müssen
        private bool _onlyRequestedMeasurements = false;

        /// <summary>
        /// The setter overwrites the first element of the existing array, so the key must already
        /// exist, as the constructor ensures.
        /// </summary>
        public bool OnlyRequestedMeasurements
        {
            get => _onlyRequestedMeasurements;
            set
            {
                _onlyRequestedMeasurements = value;
                ParameterList["OnlyRequestedMeasurements"][0] = _onlyRequestedMeasurements.ToString();
            }
        }

        /// <summary>
        /// These getters parse the stored text on every read, falling back to False for an empty
        /// array; bool.Parse throws on anything other than true or false.
        /// </summary>
        public bool AutoDisableDevices
        {
            get => bool.Parse(ParameterList["AutoDisableDevices"]?.FirstOrDefault() ?? "False");
            set { lock (_saveSettingsLock) ParameterList["AutoDisableDevices"] = new string[] { value.ToString() }; }}

        /// <summary>
        /// An empty stored array reads as 60, while a key missing at construction is filled with
        /// 30.
        /// </summary>
        public int AutoDisableDevicesTimeout
        {
            get => int.Parse(ParameterList["AutoDisableDevicesTimeout"]?.FirstOrDefault() ?? "60");
            set { lock (_saveSettingsLock) ParameterList["AutoDisableDevicesTimeout"] = new string[] { value.ToString() }; }
        }

        public bool AutoDisableDevicesOnLock
        {
            get => bool.Parse(ParameterList["AutoDisableDevicesOnLock"]?.FirstOrDefault() ?? "False");
            set { lock (_saveSettingsLock) ParameterList["AutoDisableDevicesOnLock"] = new string[] { value.ToString() }; }
        }

        public bool AutoDisableDevicesOnLogOff
        {
            get => bool.Parse(ParameterList["AutoDisableDevicesOnLogOff"]?.FirstOrDefault() ?? "False");
            set { lock (_saveSettingsLock) ParameterList["AutoDisableDevicesOnLogOff"] = new string[] { value.ToString() }; }
        }

    }
}
