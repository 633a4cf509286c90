/*
 * Manages blue-DAT Bluetooth receivers as inputs of the host. It keeps them in a dictionary keyed
 * by receiver ID, reads and writes them, with their stored measurement and request devices, in an
 * XML settings file, and polls for USB dongles on a timer. LoadPlugin loads the file and starts
 * the timer, unless the plugin runs as an external DLL, where a single placeholder receiver is
 * used instead. Each tick decides whether to search, and FindReceiver binds each dongle it finds
 * either to an active receiver that is in error or to a newly created receiver. The caller's
 * thread and the timer thread share the dictionary, so loading, saving, searching and unloading
 * use one lock, and UpdatedInputs tells subscribers when the inputs may have changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Xml.Linq;
using Telvatec.Common.Logging;
using Telvatec.Mdm.BgApiDriver;
using Telvatec.Mdm.Interface;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Implements IInputPlugin; the host reads Inputs and subscribes to UpdatedInputs to learn of
    /// receivers added from the file or by the dongle search.
    /// </summary>
    public class BlueDatPlugin : IInputPlugin
    {
        /// <summary>
        /// Keyed by receiver ID with OrdinalIgnoreCase, so IDs that differ only in case collide;
        /// this class only adds BlueDatReceiver instances, which the casts elsewhere rely on.
        /// </summary>
        private Dictionary<string, IInputBase> _inputs;        
        /// <summary>
        /// Built by plain concatenation, so ConfigPath must end with a directory separator for the
        /// file to land inside the plugins folder.
        /// </summary>
        private string _settingsFile;
        /// <summary>
        /// Set by LoadPlugin and cleared by UnloadPlugin; a timer tick that fires while it is false
        /// does nothing and does not re-arm the timer.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// One-shot timer: it fires once per arming and is re-armed at the end of each tick taken
        /// while loaded.
        /// </summary>
        private Timer _findUSBDongleTimer;
        /// <summary>
        /// Port count seen on the previous tick; a change restarts the search budget.
        /// </summary>
        private int _numberConnectedDevices;
        /// <summary>
        /// Number of searches granted after the port count changes.
        /// </summary>
        private const int GetNameTrials = 10;
        /// <summary>
        /// Searches left; each tick with a nonzero value spends one.
        /// </summary>
        private int _trials;
        /// <summary>
        /// Time of the last search; MinValue makes the one-minute idle rule true on the first quiet
        /// tick.
        /// </summary>
        private DateTime _lastTryWithName = DateTime.MinValue;
        /// <summary>
        /// Upper bound on entries in _inputs; FindReceiver creates no new receiver at or above it.
        /// It is lowered to 1 in external-DLL mode.
        /// </summary>
        private int _maxReceivers = 500;
        private bool _runAsExternalDll;
        private static Logger _logger = LogManager.GetLogger();

        public BlueDatPlugin()
        {
            _logger.Trace("BlueDatPlugin Construktor");
            _settingsFile = Database.Instance.ConfigPath + @"plugins\blue-DAT-Config.xml";
            _loaded = false;
            _inputs = new Dictionary<string, IInputBase>(StringComparer.OrdinalIgnoreCase);

            // The timer is only created here; LoadPlugin starts it, so the first tick comes about
            // one second after loading.
            _findUSBDongleTimer = new Timer(1000.0);
            _findUSBDongleTimer.AutoReset = false;
            _findUSBDongleTimer.Elapsed += OnFindDongleTimerElapsed;
        }

        public IDictionary<string, IInputBase> Inputs
        {
            get
            {
                _logger.Trace("BlueDatPlugin GetInputs");
                // Returns the live dictionary itself, not a copy, so callers see later additions
                // made on the timer thread.
                return _inputs;
            }
        }

        public string PluginName
        {
            get
            {
                _logger.Trace("BlueDatPlugin GetPluginName");
                return "BlueDat";
            }
        }

        /// <summary>
        /// In normal mode it loads receivers from the settings file and notifies subscribers, then
        /// arms the dongle timer; in external-DLL mode the placeholder receiver from
        /// RunAsExternalDll is kept instead.
        /// </summary>
        public void LoadPlugin()
        {
            _logger.Trace("BlueDatPlugin LoadPlugin");            
            _loaded = true;

            if (!RunAsExternalDll)
            {
                LoadReceivers();
                // LoadReceivers already raises UpdatedInputs, so in normal mode subscribers are
                // notified twice.
                UpdateInputs();
            }
           

            //Find Dongle:
            _findUSBDongleTimer.Enabled = true;
        }

        /// <summary>
        /// Clearing _loaded and disabling the timer first stops new ticks from searching or
        /// re-arming; the lock then waits for a search already in progress before the inputs are
        /// shut down.
        /// </summary>
        public void UnloadPlugin()
        {
            _loaded = false;
            _findUSBDongleTimer.Enabled = false;
            _logger.Trace("BlueDatPlugin UnloadPlugin");
            // FindReceiver adds inputs on the timer thread under this lock.
            lock (_findReceiverLock)
            {
                // Every input is cast to InputBase to reach ShutDownInput.
                foreach (var input in _inputs.Values)
                {
                    ((InputBase)input).ShutDownInput();
                }
            }
        }

        /// <summary>
        /// Writes the current receivers to the settings file; SaveReceivers does nothing in
        /// external-DLL mode.
        /// </summary>
        public void SavePluginSettings()
        {
            _logger.Trace("BlueDatPlugin SavePluginSettings");
            SaveReceivers();
        }

        /// <summary>
        /// Re-reads the settings file; when the file exists, the current inputs are replaced by the
        /// ones it lists.
        /// </summary>
        public void LoadPluginSettings()
        {
            _logger.Trace("BlueDatPlugin LoadPluginSettings");
            LoadReceivers();
        }

        /// <summary>
        /// Setting true caps receivers at one and adds a placeholder receiver, and setting false
        /// only records the flag. LoadPlugin reads the flag to decide whether to load the settings
        /// file, so it only takes effect there if it is set beforehand.
        /// </summary>
        public bool RunAsExternalDll
        {
            get { return _runAsExternalDll; }
            set
            {
                _runAsExternalDll = value;
                if (_runAsExternalDll)
                {
                    _maxReceivers = 1;
                    // HasError with IsActive makes this the receiver that FindReceiver's default
                    // search binds the first opened dongle to, instead of creating a new receiver.
                    var receiver = new BlueDatReceiver(this, "BlueDat_0001") { HasError = true, IsActive = true };
                    _inputs.Add(receiver.Id, receiver);
                }
            }
        }

        /// <summary>
        /// Serializes each receiver with its measurement and request devices, their
        /// characteristics, protocol settings and output links, in the shape LoadReceivers reads
        /// back.
        /// </summary>
        public void SaveReceivers()
        {
            if (!this.RunAsExternalDll)
            {
                _logger.Trace("BlueDatPlugin SaveReceivers");
                // Only receivers with at least one stored device are written. A dongle that was
                // seen but never paired is not saved and gets a new ID on the next run. Every
                // input is cast to BlueDatReceiver for the MAC address. FindReceiver adds inputs
                // on the timer thread under the same lock.
                XDocument xmlDoc;
                // Handles are written as int and read back with a byte cast, and isActive is
                // written as true or false, which the bool conversion in LoadReceivers accepts.
                // Request devices store their targets as RequestedDevice child elements with a
                // SerialNumber attribute.
                lock (_findReceiverLock) xmlDoc = new XDocument(
                    new XDeclaration("1.1", "ISO-8859-1", "yes"),
                    new XElement("receivers",
                        from receiver in _inputs.Values
                        where receiver.StoredDevices.Count != 0
                        select
                            new XElement("receiver", new XAttribute("ID", receiver.Id), new XAttribute("Name", receiver.Name),
                                new XAttribute("isActive", receiver.IsActive),
                                new XAttribute("MacAddress", ((BlueDatReceiver) receiver).MacAddress),
                                new XElement("MeasurementDevices",
                                    from device in receiver.StoredDevices.Values.OfType<BlueDatMeasurementDevice>()
                                    select new XElement("blue-DAT-Device",
                                        new XAttribute("Serialnumber", device.SerialNumber),
                                        new XAttribute("Name", device.Name),
                                        new XAttribute("isActive", device.IsActive),
                                        new XAttribute("DeviceType", device.DeviceType),
                                        new XAttribute("ReactOutputID", device.ReactOutputId),
                                        new XAttribute("MeasurementServiceHandle", (int) device.MeasurementServiceHandle),
                                        new XAttribute("ReadNotificationHandleOffset", (int) device.ReadNotificationHandleOffset),
                                        new XAttribute("Protocol", device.ProtocolParser.ActiveProtocol),                                        
                                        from value in device.ProtocolParser.ActiveProtocolValues
                                        select
                                        new XElement("ProtocolValue", new XAttribute("Name", value)),
                                        from characteristic in device.CharacteristicList
                                        select
                                            new XElement("Characteristic",
                                                new XAttribute("Name", characteristic.Name),
                                                new XAttribute("Handle", (int)characteristic.Handle),
                                                new XAttribute("Value", characteristic.Value)
                                                ),
                                        from output in device.ConnectedOutputPlugins.Values
                                        select
                                            new XElement("outputID",output.Id)
                                        )),
                                new XElement("RequestDevices",
                                    from device in receiver.StoredDevices.Values.OfType<BlueDatRequestDevice>()
                                    select new XElement("blue-DAT-Request-Device",
                                        new XAttribute("Serialnumber", device.SerialNumber),
                                        new XAttribute("Name", device.Name),
                                        new XAttribute("isActive", device.IsActive),
                                        new XAttribute("DeviceType", device.DeviceType),
                                        from value in device.RequestedDevices
                                        select
                                        new XElement("RequestedDevice", new XAttribute("SerialNumber", value)),
                                        from characteristic in device.CharacteristicList
                                        select
                                            new XElement("Characteristic",
                                                new XAttribute("Name", characteristic.Name),
                                                new XAttribute("Handle", (int)characteristic.Handle),
                                                new XAttribute("Value", characteristic.Value)
                                                )
                                        ))
                            )));

                // Replaces the ISO-8859-1 declared above with the display name of UTF-8 before the
                // file is written.
                xmlDoc.Declaration.Encoding = System.Text.Encoding.UTF8.EncodingName;
                try
                {
                    // Failures are logged and not passed on, so callers get no signal when the
                    // file was not written.
                    xmlDoc.Save(_settingsFile);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "BlueDatPlugin SaveReceivers: Cannot save Settings.");
                }
            }
        }

        /// <summary>
        /// Rebuilds the inputs from the settings file, containing errors at each level: a bad
        /// optional attribute falls back to a default, a bad device or receiver is skipped, and an
        /// unreadable file is logged. If the file does not exist, the current inputs are kept.
        /// UpdatedInputs is raised in every case.
        /// </summary>
        public void LoadReceivers()
        {
            _logger.Trace("BlueDatPlugin LoadReceivers");

            if (File.Exists(_settingsFile))
            {
                try
                {
                    // The inputs are cleared only once the file is known to exist, under the lock
                    // shared with FindReceiver.
                    lock (_findReceiverLock) _inputs.Clear();
                    foreach (XElement receiverElement in XDocument.Load(_settingsFile).Descendants("receiver"))
                    {
                        try
                        {
                            var ID = (string)receiverElement.Attribute("ID");
                            // The receiver is built before its devices and enters _inputs only at
                            // the end, and only if it has any.
                            var receiver = new BlueDatReceiver(this, ID);
                            try
                            {
                                // A missing MacAddress attribute leaves the MAC null; the empty
                                // catch covers any exception from the setter.
                                receiver.MacAddress = (string)receiverElement.Attribute("MacAddress");
                            }
                            catch { }

                            foreach (XElement measurementDeviceElement in receiverElement.Descendants("blue-DAT-Device"))
                            {
                                try
                                {
                                    var serialNumber = (string)measurementDeviceElement.Attribute("Serialnumber");
                                    var isActive = false;
                                    try
                                    {
                                        // A missing isActive makes the bool conversion throw, so
                                        // the device loads as inactive.
                                        isActive = (bool)measurementDeviceElement.Attribute("isActive");
                                    }
                                    catch { }

                                    string name;
                                    try
                                    {
                                        // Without a Name attribute, the serial number serves as
                                        // the name.
                                        name = (string)measurementDeviceElement.Attribute("Name");
                                        if (name == null)
                                            name = serialNumber;
                                    }
                                    catch
                                    {
                                        name = serialNumber;
                                    }

                                    // The hex serial is parsed into the device address.
                                    // MeasurementServiceHandle has no fallback: a missing
                                    // attribute makes the int conversion throw, and the outer
                                    // catch skips the whole device.
                                    var device = new BlueDatMeasurementDevice(
                                     BlueDatHelper.HexStringToByteArray(serialNumber),
                                     serialNumber,
                                     name,
                                     receiver,
                                     isActive)
                                    {
                                        MeasurementServiceHandle = (byte)(int)measurementDeviceElement.Attribute("MeasurementServiceHandle")
                                    };
                                    try
                                    {
                                        device.DeviceType = (string)measurementDeviceElement.Attribute("DeviceType");
                                    }
                                    catch
                                    {
                                        device.DeviceType = "blue-DAT";
                                    }
                                    try
                                    {
                                        // A missing offset makes the int conversion throw, which
                                        // gives the default of 1.
                                        device.ReadNotificationHandleOffset = (byte)(int)measurementDeviceElement.Attribute("ReadNotificationHandleOffset");
                                    }
                                    catch
                                    {
                                        device.ReadNotificationHandleOffset = 0x01;
                                    }
                                    try
                                    {
                                        device.ReactOutputId = (string)measurementDeviceElement.Attribute("ReactOutputID");
                                    }
                                    catch
                                    {
                                        device.ReactOutputId = "";
                                    }

                                    try
                                    {
                                        // The protocol is applied through SetParameter like any
                                        // other parameter change; if that fails, the device keeps
                                        // the protocol it was constructed with.
                                        var protocol = (string)measurementDeviceElement.Attribute("Protocol");
                                        var parameterProtocol = new ParameterValueUpdate("ParserProtocol", new[] { protocol });
                                        device.SetParameter(parameterProtocol);
                                    }

                                    catch { }
                                    // Relations are cleared before the saved output IDs are
                                    // applied one by one as toggleRelation parameters, so the
                                    // toggles start from an empty set.
                                    device.ConnectedOutputPlugins.Clear();
                                    //Add Relations:
                                    foreach (var relationElement in measurementDeviceElement.Descendants("outputID"))
                                    {
                                        if ((string) relationElement != null)
                                        {
                                            var parameterRelation = new ParameterValueUpdate("toggleRelation",
                                                new[] {(string) relationElement});
                                            device.SetParameter(parameterRelation);
                                        }
                                    }

                                    // Protocol value names are collected and applied in one
                                    // ActiveProtocolValues update after the protocol is set;
                                    // elements without a Name are dropped.
                                    var protocolValues = new List<string>();
                                    foreach (var protocolValueElement in measurementDeviceElement.Descendants("ProtocolValue"))
                                    {
                                        try
                                        {
                                            var value = (string)protocolValueElement.Attribute("Name");
                                            if (value != null)
                                                protocolValues.Add(value);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    try
                                    {
                                        var parameterValuesParser = new ParameterValueUpdate("ActiveProtocolValues", protocolValues.ToArray());
                                        device.SetParameter(parameterValuesParser);
                                    }
                                    catch
                                    {
                                        device.ReactOutputId = "None";
                                    }

                                    // Only characteristics the device already defines are updated,
                                    // matched by name, and unknown names are ignored. Handle is
                                    // read before anything is assigned, so a missing or
                                    // non-numeric Handle leaves that characteristic untouched.
                                    foreach (var characteristicElement in measurementDeviceElement.Descendants("Characteristic"))
                                    {
                                        try
                                        {
                                            var characteristicName = (string)characteristicElement.Attribute("Name");
                                            if (characteristicName == null)
                                                continue;
                                            foreach (var characteristic in device.CharacteristicList)
                                            {
                                                if (characteristic.Name != characteristicName) continue;
                                                var handle = (byte)(int)characteristicElement.Attribute("Handle");
                                                var value = (string)characteristicElement.Attribute("Value");
                                                characteristic.Value = value;
                                                characteristic.Handle = handle;
                                                break;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    // Storing the device here is what makes the receiver count as
                                    // non-empty below.
                                    receiver.AddDeviceToStored(device);

                                }
                                catch
                                {
                                }
                            }
                            // Request devices are read like measurement devices, but they carry
                            // requested target serials instead of protocol and output settings.
                            foreach (var requestElement in receiverElement.Descendants("blue-DAT-Request-Device"))
                            {
                                try
                                {
                                    var serialNumber = (string)requestElement.Attribute("Serialnumber");
                                    string name;
                                    try
                                    {
                                        name = (string)requestElement.Attribute("Name");
                                        if (name == null)
                                            name = serialNumber;
                                    }
                                    catch
                                    {
                                        name = serialNumber;
                                    }
                                    var isActive = false;
                                    try
                                    {
                                        isActive = (bool)requestElement.Attribute("isActive");
                                    }
                                    catch { }
                                    var requestedDevices = new List<string>();
                                    string serialNumberRequestDevice;
                                    // A RequestedDevice attribute on the element, if present, is
                                    // used in place of the child elements, and an empty attribute
                                    // yields no targets; SaveReceivers writes only child elements.
                                    try
                                    {
                                        serialNumberRequestDevice = (string)requestElement.Attribute("RequestedDevice");
                                    }
                                    catch
                                    {
                                        serialNumberRequestDevice = null;
                                    }
                                    if (serialNumberRequestDevice != null)
                                    {
                                        if (!serialNumberRequestDevice.Equals(""))
                                        {
                                            requestedDevices.Add(serialNumberRequestDevice);
                                        }
                                    }
                                    else
                                    {
                                        // Each child RequestedDevice contributes its SerialNumber
                                        // attribute, in file order.
                                        foreach (var requestedDeviceElement in requestElement.Descendants("RequestedDevice"))
                                        {
                                            try
                                            {
                                                requestedDevices.Add((string)requestedDeviceElement.Attribute("SerialNumber"));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    var requestDevice = new BlueDatRequestDevice(
                                        BlueDatHelper.HexStringToByteArray(serialNumber),
                                        serialNumber,
                                        name,
                                        receiver);
                                    requestDevice.RequestedDevices = requestedDevices.ToArray();

                                    // Characteristics are matched by name in the same way as for
                                    // measurement devices.
                                    foreach (var characteristicElement in requestElement.Descendants("Characteristic"))
                                    {
                                        try
                                        {
                                            var name1 = (string)characteristicElement.Attribute("Name");
                                            if (name1 == null)
                                                continue;
                                            foreach (var characteristic in requestDevice.CharacteristicList)
                                            {
                                                if (characteristic.Name != name1) continue;
                                                var handle = (byte)(int)characteristicElement.Attribute("Handle");
                                                var value = (string)characteristicElement.Attribute("Value");
                                                characteristic.Value = value;
                                                characteristic.Handle = handle;
                                                break;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    receiver.AddDeviceToStored(requestDevice);
                                }
                                catch
                                {

                                }
                            }


                            // A receiver with no loaded device is not added, which matches
                            // SaveReceivers writing only receivers that have devices.
                            if (receiver.StoredDevices.Count > 0)
                            {
                                lock (_findReceiverLock) _inputs.Add(receiver.Id, receiver);
                                receiver.IsActive = (bool)receiverElement.Attribute("isActive");
                            }
                            else
                            {
                                receiver.IsActive = true;
                            }
                        }
                        catch (Exception exception)
                        {
                            _logger.WarningException(exception, "blue-DAT failed to load receiver from File: {0}", _settingsFile);
                        }
                    }
                }
                catch (Exception exception)
                {
                    _logger.WarningException(exception, "blue-DAT failed to load settingsFile: {0}", _settingsFile);
                }
            }
            // Raised whether or not the file existed or could be read.
            UpdatedInputs?.Invoke(this,new EventArgs());
        }

        /// <summary>
        /// Raised after loading, by LoadPlugin, and when a search creates a receiver; on that last
        /// path it runs on the timer thread while the lock is held.
        /// </summary>
        public event EventHandler UpdatedInputs;

        /// <summary>
        /// Decides on each tick whether to search. A change in port count grants GetNameTrials
        /// searches, one per tick, and a minute after the last search two more are granted. For
        /// example, when ports go from 0 to 1, _trials becomes 10, this tick searches and leaves 9,
        /// and the next nine ticks search too. On a first tick with no ports, _lastTryWithName is
        /// MinValue, so two searches follow; without changes, two searches still run about once a
        /// minute.
        /// </summary>
        private void OnFindDongleTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("BlueDatReceiver OnFindDongleTimerElapsed. Parameter: ( Sender: {0}, Event: {1})", sender, e);
            
            if (_loaded)
            {
                _logger.Debug("try to connect to usb dongle");
                // This holds the current port count as reported now.
                var oldPortsCount = BgApi.GetNumberOfPorts();
                _logger.Debug("Ports old: {0}, new {1}", _numberConnectedDevices, oldPortsCount);
                if (oldPortsCount != _numberConnectedDevices)
                {
                    _numberConnectedDevices = oldPortsCount;
                    _trials = GetNameTrials;
                    _logger.Debug("Set Trials to {0}", _trials);
                }
                if (_trials != 0)
                {
                    _trials = _trials - 1;
                    _logger.Debug("FindReceiver and try again {0} times",_trials);
                    _lastTryWithName = DateTime.Now;
                    FindReceiver();
                }
                else
                {
                    if (DateTime.Now - _lastTryWithName > new TimeSpan(0, 1, 0))
                    {
                        _trials = 2;
                    }
                }
                // With AutoReset off, the timer has stopped after firing. Assigning Interval to a
                // stopped timer that was enabled before starts it for one more elapse, which keeps
                // the polling going. Next returns 1500 to 2999 ms.
                _findUSBDongleTimer.Interval = (new Random()).Next(1500, 3000);
            }
        }
        /// <summary>
        /// Guards _inputs between the timer thread and the caller's thread, and is held for a whole
        /// search.
        /// </summary>
        private readonly object _findReceiverLock = new object();
        /// <summary>
        /// Opens each BGAPI receiver that is not already served, reads its MAC address, and binds
        /// it to an existing receiver in error or to a new one. The timer uses the default
        /// ignoreAddress true, which picks any active receiver in error whatever its MAC. With
        /// false, a receiver with the same MAC is preferred, then an active one in error with no
        /// MAC. Any exception ends the pass and is logged, and a later tick tries again.
        /// </summary>
        private void FindReceiver(bool ignoreAddress = true)
        {
            _logger.Trace("FindReceiver()");
            try
            {

                lock (_findReceiverLock)
                {
                    var bleReceivers = BgApi.GetBgapiReceivers();

                    var addInputs = false;
                    var progApp = new BgApi();
                    foreach (var receiver in bleReceivers)
                    {
                        // Skips dongles already held by a receiver without error, comparing
                        // UniqueName without regard to case; receivers in error do not count, so
                        // their dongle can be taken again.
                        if (_inputs.Values.Cast<BlueDatReceiver>().Where(b => b.HasError == false).Any(b => b.BleReceiver?.UniqueName?.Equals(receiver.UniqueName, StringComparison.OrdinalIgnoreCase) == true))
                            continue;

                        //check if max Receivers reached:
                        if (_inputs.Count >= _maxReceivers)
                        {
                            // At the limit, a dongle is still considered when some receiver is in
                            // error, because it can reuse that slot. For example, in external-DLL
                            // mode with the placeholder in error, the first dongle is still
                            // examined.
                            if (!_inputs.Values.Cast<BlueDatReceiver>().Any(b => b.HasError))
                            {
                                continue;
                            }
                        }

                        //Check connection:
                        progApp.IsPacketMode = BlueDatReceiver.IsReceiverPacketMode(receiver.FriendlyName);
                        // Packet mode is chosen from the friendly name before opening. If Open
                        // fails, the dongle is skipped for this pass and tried again on a later
                        // tick.
                        if (progApp.Open(receiver))
                        {
                            //Read Adress:
                            string macAdress = null;
                            try
                            {
                                var resp = progApp.ble_cmd_system_address_get();
                                // A nonzero result is a BGAPI error code, logged as text, and
                                // macAdress then stays null.
                                if (resp.result == 0)
                                {
                                    macAdress = resp.address.ToString();
                                }
                                else
                                {
                                    _logger.Warn("Cannot read adress from receiver: {0}", BgApi.Ble_Error2String[(ble_error)resp.result]);
                                }
                            }
                            catch (BgApiException x)
                            {
                                _logger.WarningException(x, "Cannot read adress from receiver");
                            }
                            finally
                            {
                                // The port is closed whether or not the address read succeeds,
                                // before the dongle is bound to an input.
                                progApp.Close();
                            }

                            BlueDatReceiver bleDevice = null;
                            if (!ignoreAddress)
                            {
                                // The MAC comparison ignores case, and a null MAC on either side
                                // never matches.
                                var dest = (BlueDatReceiver)_inputs.Values.FirstOrDefault(i => ((BlueDatReceiver)i).MacAddress?.Equals(macAdress, StringComparison.OrdinalIgnoreCase) ?? false);
                                if (dest == null)
                                {
                                    dest = (BlueDatReceiver)_inputs.Values.FirstOrDefault(i => i.IsActive && i.HasError && ((BlueDatReceiver)i).MacAddress == null);
                                }
                                bleDevice = dest;
                            }
                            else
                            {
                                bleDevice = (BlueDatReceiver)_inputs.Values.FirstOrDefault(i => i.IsActive && i.HasError);
                            }

                            if (bleDevice != null)
                            {
                                _logger.Debug("blue-DAT old Device found: {0}", macAdress);
                                // Only a receiver that is both active and in error is rebound; a
                                // MAC match on a healthy receiver leaves it as it is, and the
                                // dongle is not added as new either.
                                if (bleDevice.HasError && bleDevice.IsActive)
                                {
                                    bleDevice.HasError = false;
                                    bleDevice.BleReceiver = receiver;
                                    bleDevice.InitializeInput();
                                }
                            }
                            else
                            {
                                // A new receiver is created only below the limit; at the limit,
                                // with no receiver in error to match, the dongle stays unused.
                                if (_inputs.Count < _maxReceivers)
                                {
                                    _logger.Debug("blue-DAT new Device found: {0}", macAdress);
                                    var id = NextFreeId();
                                    // HasError false together with BleReceiver set marks this
                                    // dongle as served, so later passes skip it.
                                    var newBleDevice = new BlueDatReceiver(this, id) { HasError = false };
                                    _inputs.Add(newBleDevice.Id, newBleDevice);
                                    newBleDevice.BleReceiver = receiver;
                                    newBleDevice.IsActive = true;
                                    addInputs = true;
                                }
                            }
                        }
                    }
                    // Subscribers are notified once per pass, and only when a new receiver was
                    // created, not when one was rebound.
                    if (addInputs)
                    {
                        UpdateInputs();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error FindReceiver", ex);
            }
        }
        public void UpdateInputs()
        {            
            // The event is raised only if it has subscribers.
            if (UpdatedInputs != null)
            {
                UpdatedInputs(this, new EventArgs());
            }
        }
        /// <summary>
        /// Returns the lowest free ID of the form BlueDat_ plus four digits, checked without regard
        /// to case. For example, with BlueDat_0000 and BlueDat_0001 taken, i = 2 gives
        /// BlueDat_0002. If none from 0000 to 9998 is free, the last candidate, BlueDat_9998, is
        /// returned.
        /// </summary>
        private string NextFreeId()
        {
            var id = string.Empty;
            for (var i = 0; i < 9999; i++)
            {
                id = $"BlueDat_{i:0000}";
                if (!_inputs.ContainsKey(id))
                {
                    return id;
                }
            }
            return id;
        }
    }
}
