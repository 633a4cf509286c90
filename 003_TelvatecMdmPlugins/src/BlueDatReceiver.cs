/*
 * Drives one Bluetooth Low Energy USB dongle through the BgApi driver. It opens the receiver,
 * starts a GAP discovery, connects to advertising transmitters and moves each connection through
 * service search, characteristic discovery and reading until the device reaches the measurement
 * state. All driver events arrive in BgApi_NewBgApiEvent and are routed by message type to
 * handlers that share the _connectedDevices slots, the connect flags guarded by _lockConnecting,
 * the ignore queue and each device's State. InitializeInput must run first, and ShutDownInput, a
 * closed dongle or repeated discover failures reset all connection handles. A connect attempt
 * without an answer within five seconds is abandoned and discovery restarts, while a three-second
 * hello checks the dongle and slowly releases ignored addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

using Telvatec.Mdm.BgApiDriver;
using Telvatec.Mdm.Interface;
using Telvatec.Common.Logging;
using Telvatec.Common.Serial;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Contains a dictionary with receivers and its connected devices.
    /// </summary>
    public class BlueDatReceiver : InputBase
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Serializes the connect flags between the connection status handler, the
        /// procedure-completed handler and the connect timeout, which can run on driver and timer
        /// threads.
        /// </summary>
        private object _lockConnecting = new object();
        /// <summary>
        /// Held while one scan response is processed; _isProcessingGapResponse is set inside it, so
        /// further scan responses that arrive meanwhile are dropped instead of waiting.
        /// </summary>
        private object _lockScanResponse = new object();
        /// <summary>
        /// Holds addresses that search mode skips for a while. It is filled after a connect timeout
        /// or after a device without a matching service, drained one entry per hello tick, and
        /// locked on itself.
        /// </summary>
        private Queue<string> _ignoreAdresses;

        /// <summary>
        /// Raw address bytes of the transmitter being connected in search mode; the connection
        /// status handler builds the new device from it and the timeout handler matches it against
        /// the connected slots.
        /// </summary>
        private byte[] _connectingDeviceAdress;

        /// <summary>
        /// True from the connect request to a stored device until its connection status arrives or
        /// the 5 s timeout fires; while it or the new-device flag is set, scan responses start no
        /// further connect.
        /// </summary>
        bool _isConnectingExistingDevice;
        /// <summary>
        /// True from the connect request to an unknown device until its service search ends or the
        /// timeout fires; while set it also stops the hello tick from releasing ignored addresses.
        /// </summary>
        bool _isConnectingNewDevice;

        /// <summary>
        /// Chosen from the advertisement data when a new device is found, and read when its
        /// connection comes up to pick which device class to create.
        /// </summary>
        private DeviceCatagoryEnum _newDeviceCatagory;

        /// <summary>
        /// Windows-1252 code page, used to turn received read-characteristic bytes into the text
        /// handed to NewData.
        /// </summary>
        private System.Text.Encoding _encoding = System.Text.Encoding.GetEncoding(1252);

        /// <summary>
        /// bgApi.
        /// </summary>
        public BgApi BgDongle = new BgApi();

        /// <summary>
        /// reicever to connect to.
        /// </summary>
        public IReceiver BleReceiver { get; set; }

        /// <summary>
        /// Indexed by the connection handle the dongle reports, so handles 0 to 9 map straight to
        /// slots; DisconnectAllTransmitters walks the same ten handles.
        /// </summary>
        private IBluetoothDevice[] _connectedDevices = new IBluetoothDevice[10];

        /// <summary>
        /// Compared byte for byte with the UUID of each service group found during the search on a
        /// new connection.
        /// </summary>
        private byte[] _measurementService = new byte[] { 0x45, 0x3D, 0x70, 0xA3, 0x05, 0x68, 0xCC, 0x9F, 0x0A, 0x41, 0x0F, 0x9B, 0x48, 0x7C, 0x98, 0xF9 };
        /// <summary>
        /// Searched for in the advertisement data to classify a new device as a request device, and
        /// also accepted as a matching service group during the search.
        /// </summary>
        private byte[] _requestService = new byte[] { 0xFC, 0xEA, 0x1D, 0x6D, 0x6E, 0xB6, 0xC8, 0x82, 0x6C, 0x47, 0x4C, 0x97, 0x2E, 0x6C, 0xC5, 0x0D };

        /// <summary>
        /// Every 3 s sends a hello to the dongle and ages the ignore queue; it is enabled only
        /// after ConnectDongle has started discovery.
        /// </summary>
        private Timer _testforUSBDongleTimer;
        /// <summary>
        /// One-shot 5 s timer started with each connect attempt and stopped when the attempt
        /// completes.
        /// </summary>
        private Timer _connectTimeoutTimer;

        /// <summary>
        /// Tick countdown before the next ignored address is released. Each enqueue sets it to 1,
        /// the next tick lowers it to 0 and the tick after that dequeues. Example: an address
        /// enqueued just after a tick stays ignored for about 6 s, one enqueued just before a tick
        /// for about 3 s. Nothing raises it again except an enqueue, so later entries leave one per
        /// tick.
        /// </summary>
        int _ignoreAdressMultiplier = 1;

        /// <summary>
        /// Set while a scan response is handled; it is checked before the lock is taken.
        /// </summary>
        private bool _isProcessingGapResponse;
        /// <summary>
        /// Cleared by ShutDownInput, so ConnectDongle can tell after StartDiscover that the input
        /// was shut down.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Re-initialisations since the last successful discover. StartDiscover gives up after five.
        /// </summary>
        private int _discoverRestarts;

        /// <summary>
        /// Sets up both timers and the parameter list; the input starts with HasError true and "NC"
        /// for id and port until ConnectDongle succeeds.
        /// </summary>
        public BlueDatReceiver(IInputPlugin input, string id)
            : base(input, id, true)
        {


            _logger.Trace("BlueDatReceiver Construktor. Parameter: ( IInputPlugin: {0}, ID: {1})", input, id);

            // This timer keeps the default AutoReset, so once enabled it repeats every 3 s.
            _testforUSBDongleTimer = new Timer(3000);
            _testforUSBDongleTimer.Elapsed += OnTestDongleTimerElapsed;

            // AutoReset is switched off below, so each connect attempt gets a single timeout and
            // must enable the timer again.
            _connectTimeoutTimer = new Timer(5000);
            _connectTimeoutTimer.Elapsed += ConnectTimeoutTimer_Elapsed;
            _connectTimeoutTimer.AutoReset = false;


            Name = "blue-DAT";
            _ignoreAdresses = new Queue<string>();

            // "NC" is the value ConnectDongle later checks to decide whether a reset to
            // unconnected has to be announced.
            parameterList.Add("id", new string[] { "NC" });
            parameterList.Add("portName", new string[] { "NC" });
            HasError = true;

            UpdatedDeviceConfigEvent += BlueDatReceiver_UpdatedDeviceConfig;

            BgDongle.NewBgApiEvent += BgApi_NewBgApiEvent;
            BgDongle.ClosedEvent += BgApi_ClosedEvent;
        }


        /// <summary>
        /// MAC-Adresse of the dongle.
        /// </summary>
        public string MacAddress { get; set; }

        private void BlueDatReceiver_UpdatedDeviceConfig(object sender, EventUpdatedConfig e)
        {
            _logger.Trace("BlueDatReceiver BlueDatReceiver_UpdatedDeviceConfig. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Any change to the isactive setting of a stored device drops its connection if it has
            // one; reconnecting is left to the scan handler, which only connects active devices.
            if (e.Parameter.Equals("isactive", StringComparison.OrdinalIgnoreCase) && StoredDevices.ContainsKey(e.SerialNumber))
            {
                // A handle below zero means not connected, since disconnect, close and shutdown
                // all set it to -1, so no command is sent then.
                int handle = ((IBluetoothDevice)StoredDevices[e.SerialNumber]).ConnectionHandle;
                if (handle >= 0)
                {
                    try
                    {
                        BgDongle.ble_cmd_connection_disconnect(handle);
                    }
                    catch (BgApiException ex)
                    {
                        _logger.Debug("Error disconnect: {0}", ex.Message);
                    }
                }
            }
        }

        private void BgApi_ClosedEvent(object sender, EventArgs e)
        {
            _logger.Trace("BlueDatReceiver _bgApi_ClosedEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Runs when the driver reports the dongle closed: it marks the error, forgets
            // unconfirmed devices and ignored addresses, stops the hello and marks every stored
            // device as disconnected.
            HasError = true;
            NewDevices.Clear();
            lock (_ignoreAdresses) _ignoreAdresses.Clear();
            _testforUSBDongleTimer.Enabled = false;

            foreach (var item in StoredDevices.Values)
            {
                ((IBluetoothDevice)item).ConnectionHandle = -1;
            }

            // With no stored devices, an active receiver that is not run as an external DLL
            // removes itself from the plugin's inputs, lets the plugin update its list and shuts
            // down.
            var plugin = ParentPlugin as BlueDatPlugin;

            if (StoredDevices.Count == 0 && IsActive && !plugin.RunAsExternalDll)
            {
                ParentPlugin.Inputs.Remove(Id);
                plugin.UpdateInputs();
                ShutDownInput();
            }
        }

        /// <summary>
        /// Refreshes specific parameter of the device.
        /// </summary>
        /// <param name="parameter">type of parameter as specified by <see cref="DeviceWcfBase.SupportedDevicesParameters"/></param>
        /// <param name="value">value to set</param>
        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            
            _logger.Trace("BlueDatReceiver SetConfigParameter. Parameter: ( Parameter: {0}, Value: {1})", parameter, value);


            // no configuration changeable
            return false;
        }

        /// <summary>
        /// Shuts down the input plugin.
        /// </summary>
        public override void ShutDownInput()
        {
            // Cleared first so that a ConnectDongle call further up the stack, which checks it
            // after StartDiscover, stops instead of enabling the hello timer.
            _isInitialized = false;

            _logger.Trace("BlueDatReceiver ShutDownInput.");

            _testforUSBDongleTimer.Enabled = false;

            try
            {
                // Ends any running discovery or connect procedure; a failure here is only logged
                // so the shutdown goes on.
                BgDongle.ble_cmd_gap_end_procedure();
            }
            catch (BgApiException e)
            {
                _logger.Debug("Error gap end procedure: {0}", e.Message);
            }
            // Handles are reset before the disconnect commands, so stored devices read as
            // disconnected even if those commands fail.
            foreach (DeviceBase device in StoredDevices.Values)
            {
                ((IBluetoothDevice)device).ConnectionHandle = -1;
            }
            DisconnectAllTransmitters();
            try
            {
                // Any exception on closing is logged and not rethrown, so StartDiscover can call
                // InitializeInput right after this method.
                BgDongle.Close();
            }
            catch (Exception e)
            {
                _logger.WarningException(e, "Exception while closing bgApi on ShutDown blue-DAT");
            }
        }

        /// <summary>
        /// Initializes the input plugin.
        /// </summary>
        public override void InitializeInput()
        {
            // Set before ConnectDongle because StartDiscover may clear it again through
            // ShutDownInput.
            _isInitialized = true;

            _logger.Trace("BlueDatReceiver InitializeInput.");

            ConnectDongle();
        }

        /// <summary>
        /// Requests new measurements.
        /// </summary>
        /// <param name="ledStatus">Status on/off.</param>
        public override void RequestMeasurements(EventResponseData.responseMode ledStatus)
        {
            // Writes the mode as a single byte to the request characteristic of each connected
            // measurement device.
            _logger.Trace("BlueDatReceiver RequestMeasurements. Parameter: ( ResponseMode: {0})", ledStatus);

            byte[] data = new byte[1];
            // Convert.ToByte on the enum yields its numeric value; a member with value 1 writes
            // the byte 0x01.
            data[0] = Convert.ToByte(ledStatus);

            foreach (DeviceBase tempDevice in StoredDevices.Values)
            {
                var bdevice = tempDevice as BlueDatMeasurementDevice;
                if (bdevice != null && bdevice.ConnectionHandle >= 0)
                {
                    // Each write runs on its own task, so a device whose gate stays closed does
                    // not hold up the others; after 1200 ms without the gate the task only logs a
                    // timeout.
                    Task.Factory.StartNew(() =>
                    {
                        // The wait handle serves as a per-device gate: it is taken here and set
                        // again by the procedure-completed event of the write, or below when the
                        // write is refused or throws.
                        if (bdevice.WaitAnswerHandle.WaitOne(1200))
                        {
                            try
                            {

                                BgApiResponse test = BgDongle.ble_cmd_attclient_attribute_write((byte)bdevice.ConnectionHandle, bdevice.RequestData.Handle, data);
                                if (test.result != 0)
                                {
                                    _logger.Warn("RequestMeasurements Error: {0}", BgApi.Ble_Error2String[(ble_error)test.result]);
                                    bdevice.WaitAnswerHandle.Set();
                                }
                            }
                            catch (BgApiException e)
                            {
                                _logger.WarningException(e, "RequestMeasurements Error");
                                bdevice.WaitAnswerHandle.Set();
                            }
                        }
                        else
                            _logger.Warn("Timeout for RequestMeasurements");
                    });
                }
            }
        }


        internal static bool IsReceiverPacketMode(string friendlyName)
        {
            // Only the name is checked: a name containing "Bluegiga" in any letter case returns
            // false, every other name true; "BLUEGIGA Low Energy" gives false.
            if (friendlyName.IndexOf("Bluegiga", StringComparison.OrdinalIgnoreCase) >= 0)
                return false; //dongle is in UART-Mode
            return true; //dongle is in Packet-Mode
        }


        /// <summary>
        /// Opens the receiver and brings it to scanning. On success it publishes the MAC address
        /// and port and clears HasError; otherwise HasError stays set and port and id are reported
        /// as "NC".
        /// </summary>
        private void ConnectDongle()
        {
            bool configError = false;

            _logger.Trace("BlueDatReceiver ConnectDongle.");

            IReceiver bleReceiver = this.BleReceiver;

            if (bleReceiver != null)
            {
                BgDongle.IsPacketMode = IsReceiverPacketMode(bleReceiver.FriendlyName);
                if (BgDongle.Open(bleReceiver))
                {
                    #region Get BLE-Adress of the dongle

                    try
                    {
                        // A failed address read is only logged; the id keeps its previous value
                        // and setup continues.
                        BgApi.ble_msg_system_address_get_rsp_t addresRsp = BgDongle.ble_cmd_system_address_get();
                        if (addresRsp.result == 0)
                        {
                            MacAddress = addresRsp.address.ToString();
                            // The id entry is overwritten in place and then announced, so
                            // listeners see the dongle's address as the receiver id.
                            parameterList["id"][0] = MacAddress;
                            FireupdatedConfigDataEvent("id", parameterList["id"]);
                        }
                        else
                        {
                            _logger.Warn("Cannot read adress from receiver: {0}", BgApi.Ble_Error2String[(ble_error)addresRsp.result]);
                        }
                    }
                    catch (BgApiException ex)
                    {
                        _logger.WarningException(ex, "Cannot read adress from receiver");
                    }
                    #endregion

                    // Drops any connections the dongle still holds before scanning starts.
                    DisconnectAllTransmitters();

                    try
                    {
                        // A failure to set the scan parameters is only logged; discovery is
                        // started regardless.
                        BgApiResponse response = BgDongle.ble_cmd_gap_set_scan_parameters(200, 200, 0);
                        if (response.result != 0)
                        {
                            _logger.Warn("Error setting scan parameter", BgApi.Ble_Error2String[(ble_error)response.result]);
                        }
                    }
                    catch (BgApiException ex)
                    {
                        _logger.WarningException("Error setting scan parameter", ex);
                    }

                    StartDiscover();//das direkt aufrufen sonst ist die Wartezeit zu lange
                    // StartDiscover gave up and shut the input down.
                    if (!_isInitialized)
                        return;

                    // Enabled only once discovery runs, so hello checks and ignore aging start
                    // from here.
                    _testforUSBDongleTimer.Enabled = true;

                    // portName gets a new array here, while the failure branch below compares its
                    // first element with "NC".
                    parameterList["portName"] = new string[] { BleReceiver.FriendlyName };
                    FireupdatedConfigDataEvent("portName", new string[] { BleReceiver.FriendlyName });
                    HasError = false;
                }
                else
                    configError = true;
            }
            else
                configError = true;

            // The reset is announced only when the port was not already "NC", so repeated failed
            // attempts do not fire the same events again.
            if (configError)
            {
                HasError = true;
                if (!parameterList["portName"][0].Equals("NC"))
                {
                    // reset port and id
                    parameterList["portName"] = new string[] { "NC" };
                    parameterList["id"] = new string[] { "NC" };

                    FireupdatedConfigDataEvent("portName", new string[] { "NC" });
                    FireupdatedConfigDataEvent("id", new string[] { "NC" });
                }
            }
        }

        private void DisconnectAllTransmitters()
        {
            // Sends a disconnect for each handle 0 to 9 whether or not its slot is filled; errors
            // for handles without a connection are only logged at debug level.
            for (int i = 0; i < _connectedDevices.Length; i++)
            {
                try
                {
                    BgDongle.ble_cmd_connection_disconnect(i);
                }
                catch (BgApiException ex)
                {
                    _logger.Debug("Error disconnect: {0}", ex.Message);
                }
            }
        }

        private void OnTestDongleTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("BlueDatReceiver OnTestDongleTimerElapsed. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // The Enabled check skips ticks that were already raised when the timer was switched
            // off.
            if (_testforUSBDongleTimer.Enabled)
            {
                try
                {
                    // A hello that throws is only logged; this handler does not close or reopen
                    // the dongle.
                    BgDongle.ble_cmd_system_hello();
                }
                catch (BgApiException ex)
                {
                    _logger.WarningException(ex, "Error Hello");
                }

                lock (_ignoreAdresses)
                {
                    // The queue stays untouched while a new device is being connected, so no
                    // address is released in the middle of a connect attempt.
                    if (!_isConnectingNewDevice && _ignoreAdresses.Count > 0)
                    {
                        if (_ignoreAdressMultiplier == 0)
                        {
                            string ignoreAdress = _ignoreAdresses.Dequeue();
                            _logger.Debug("Remove from ignore: {0}", ignoreAdress);
                        }
                        else
                            _ignoreAdressMultiplier--;
                    }
                }
            }
        }

        private void StartDiscover()
        {
            // Starts a new sequence of discover attempts with the try counter at zero.
            StartDiscover(0);
        }
        /// <summary>
        /// A discover result other than 0 ends the GAP procedure and retries, up to five attempts
        /// (tries 0 to 4). After that the whole input is shut down and re-initialised, which opens
        /// the dongle and calls StartDiscover again. After five re-initialisations without a
        /// successful discover the input stays shut down with HasError set, and the plugin's
        /// dongle search initialises it again.
        /// </summary>
        private void StartDiscover(int startDiscoverTries)
        {
            if (startDiscoverTries < 5)
            {
                _logger.Trace("BlueDatReceiver StartDiscover.");

                // wait for answer
                try
                {
                    BgApiResponse discoverAnswer = BgDongle.ble_cmd_gap_discover(2); //only prefered devices

                    if (discoverAnswer.result != 0)
                    {
                        _logger.Info("Failure on set discovermode: {0} stop procedure and try again", BgApi.Ble_Error2String[(ble_error)discoverAnswer.result]);
                        BgDongle.ble_cmd_gap_end_procedure();
                        // Each retry recurses with the counter raised by one, so a dongle that
                        // keeps refusing reaches the else branch after five refusals.
                        StartDiscover(startDiscoverTries + 1);
                    }
                    else
                        _discoverRestarts = 0;
                }
                catch (Exception e)
                {
                    // An exception ends the attempts at once with a full shutdown and
                    // re-initialisation instead of a retry, counted against the same limit.
                    _logger.ErrorException(e, "Failure on set discovermode after connect"); //check for invalid port (reopen)
                    ShutDownInput();
                    if (++_discoverRestarts <= 5)
                        InitializeInput();
                    else
                        HasError = true;
                }
            }
            else
            {
                _logger.Error("Failure on set discovermode after {0} tries to connect", startDiscoverTries);
                ShutDownInput();
                // Example: with _discoverRestarts at 5, this failure raises it to 6, the check
                // fails and the input stays down with HasError set.
                if (++_discoverRestarts <= 5)
                    InitializeInput();
                else
                    HasError = true;
            }
        }

        private void ConnectTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Trace("BlueDatReceiver ConnectTimeoutTimer_Elapsed. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Runs once, 5 s after a connect attempt started, and acts only if the attempt is
            // still marked as running.
            lock (_lockConnecting)
            {
                if (_isConnectingExistingDevice || _isConnectingNewDevice)
                {
                    _isConnectingExistingDevice = false;
                    _logger.Warn("Connect Device Timeout");
                    // For a new device the connection may already exist while its service search
                    // hangs; the slot with the same address is disconnected and its serial
                    // ignored, so the scan does not pick it again at once.
                    if (_isConnectingNewDevice)
                    {
                        foreach (IBluetoothDevice tempDevice in _connectedDevices)
                        {
                            if (tempDevice != null && tempDevice.ByteAdress.SequenceEqual(_connectingDeviceAdress))
                            {
                                try
                                {
                                    // The connection handle is cast to a byte for the disconnect
                                    // command.
                                    BgDongle.ble_cmd_connection_disconnect((byte)tempDevice.ConnectionHandle);
                                }
                                catch (BgApiException ex)
                                {
                                    _logger.Debug("Error disconnect: {0}", ex.Message);
                                }
                                _ignoreAdressMultiplier = 1;
                                lock (_ignoreAdresses) _ignoreAdresses.Enqueue(tempDevice.SerialNumber);
                                break;
                            }
                        }
                    }

                    _isConnectingNewDevice = false;
                    try
                    {
                        // Ends the pending connect procedure before discovery is started again.
                        BgDongle.ble_cmd_gap_end_procedure();
                    }
                    catch (BgApiException ex)
                    {
                        _logger.Debug("Error gap end procedure: {0}", ex.Message);
                    }
                    _logger.Info("Timeout Restart Scan");
                    StartDiscover();
                }
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        private void BgApi_NewBgApiEvent(object sender, BgApiEvent e)
        {
            _logger.Trace("BlueDatReceiver BgApi_NewBgApiEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Each event type goes to exactly one handler; types not listed here only produce a
            // trace.
            if (e is BgApi.ble_msg_gap_scan_response_evt_t)
            {
                BgApiEvent_GAPScanResponseEvent(sender, e as BgApi.ble_msg_gap_scan_response_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_attclient_attribute_value_evt_t)
            {
                BgApiEvent_AttClientAttributeValueEvent(sender, e as BgApi.ble_msg_attclient_attribute_value_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_attclient_group_found_evt_t)
            {
                BgApiEvent_AttClientGroupFoundEvent(sender, e as BgApi.ble_msg_attclient_group_found_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_connection_status_evt_t)
            {
                BgApiEvent_ConnectionStatusEvent(sender, e as BgApi.ble_msg_connection_status_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_connection_disconnected_evt_t)
            {
                BgApiEvent_ConnectionDisconnectedEvent(sender, e as BgApi.ble_msg_connection_disconnected_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_attclient_procedure_completed_evt_t)
            {
                BgApiEvent_AttClientProcedureCompletedEvent(sender, e as BgApi.ble_msg_attclient_procedure_completed_evt_t);
                return;
            }
            if (e is BgApi.ble_msg_system_protocol_error_evt_t)
            {
                BgApiEvent_SystemProtocolError(sender, e as BgApi.ble_msg_system_protocol_error_evt_t);
                return;
            }
            UnExpectedEvent();
        }

        private void UnExpectedEvent()
        {
            _logger.Trace("BlueDatReceiver UnExpectedEvent.");
        }

        private void BgApiEvent_GAPScanResponseEvent(object sender, BgApi.ble_msg_gap_scan_response_evt_t e)
        {
            // Scan responses that arrive while one is being processed are dropped rather than
            // queued on the lock.
            if (!_isProcessingGapResponse)
            {
                lock (_lockScanResponse)
                {
                    _isProcessingGapResponse = true;

                    _logger.Trace("BlueDatReceiver BgApiEvent_GAPScanResponseEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

                    // Only connectable advertisements are handled; all others fall through to the
                    // flag reset.
                    if (e.packet_type == 0) //connectable advertisement packet
                    {
                        // While any connect is in progress no further one is started; the device
                        // is seen again in a later advertisement.
                        if (!_isConnectingExistingDevice && !_isConnectingNewDevice)
                        {
                            // The address string is the key into StoredDevices, NewDevices and the
                            // ignore queue.
                            string address = e.sender.ToString();

                            DeviceBase tempDevice;

                            // Outside search mode only stored, active devices are acted on; stored
                            // devices are not connected while search mode is on.
                            if (!IsInSearchMode && StoredDevices.TryGetValue(address, out tempDevice))
                            {
                                if (((DeviceWcfBase)tempDevice).IsActive)
                                {
                                    BlueDatMeasurementDevice tempMDevice = tempDevice as BlueDatMeasurementDevice;
                                    if (tempMDevice != null && !tempMDevice.Connected)
                                    {
                                        // Timer and flag are set before the command, so a
                                        // connection status event arriving before the command
                                        // returns already finds the flag set.
                                        _connectTimeoutTimer.Enabled = true;
                                        _isConnectingExistingDevice = true;
                                        try
                                        {
                                            _logger.Trace("Connect direct {0}", address);

                                            BgApi.ble_msg_gap_connect_direct_rsp_t response = BgDongle.ble_cmd_gap_connect_direct(e.sender, 0, 0x0010, 0x0020, 0x1A4, 0x0032); //Timeout vergrößert
                                            // A refused connect is only logged; the flag stays set
                                            // until the timeout clears it and restarts discovery.
                                            if (response.result != 0)
                                            {
                                                _logger.Warn("Error connecting to device: {0}", BgApi.Ble_Error2String[(ble_error)response.result]);
                                            }
                                        }
                                        catch (BgApiException ex)
                                        {
                                            _logger.WarningException(ex, "Error connecting to device");
                                        }
                                    }
                                    else if (tempDevice is BlueDatRequestDevice)
                                    {
                                        ((BlueDatRequestDevice)tempDevice).CheckAdvertiseData(e);
                                    }
                                }
                            }
                            else if (IsInSearchMode && !NewDevices.ContainsKey(address) && !StoredDevices.ContainsKey(address) && !_ignoreAdresses.Contains(address))
                            {
                                // Set before the category is chosen and the connect is sent; it
                                // stays set until the service search ends or the timeout fires.
                                _isConnectingNewDevice = true;
                                _logger.Info("newDevice found");
                                //look if device contains Request Service UID
                                if (BlueDatHelper.ContainsSqeuence(e.Data, _requestService))
                                {
                                    _newDeviceCatagory = DeviceCatagoryEnum.RequestDevice;
                                }
                                else
                                {
                                    _newDeviceCatagory = DeviceCatagoryEnum.MeasurementDevice;
                                }

                                _connectTimeoutTimer.Enabled = true;
                                // Kept for the connection status and timeout handlers, because the
                                // connection status event is matched by this flag rather than by
                                // address.
                                _connectingDeviceAdress = e.sender.Address;

                                // try to connect
                                try
                                {
                                    _logger.Trace("Connect direct {0}", address);

                                    // A failed connect leaves the flag set until the 5 s timeout
                                    // ends the attempt and restarts discovery.
                                    BgDongle.ble_cmd_gap_connect_direct(e.sender, 0, 0x0010, 0x0020, 0x1A4, 0x0032);

                                }
                                catch (BgApiException ex)
                                {
                                    _logger.WarningException(ex, "Error connecting to device");
                                }
                            }
                        }
                    }

                    // Reset inside the lock after every scan response, whether it led to a connect
                    // or not.
                    _isProcessingGapResponse = false;
                }
            }
            else
            {
                _logger.Warn("Drop GapScanResponse");
            }
        }

        private void BgApiEvent_AttClientGroupFoundEvent(object sender, BgApi.ble_msg_attclient_group_found_evt_t e)
        {
            _logger.Trace("BlueDatReceiver BGLIBb_AttClientGroupFoundEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Called for each service group found on a new connection; the device is marked only
            // when a group UUID equals one of the two service UUIDs.
            if (_connectedDevices[e.connection] != null)
            {
                IBluetoothDevice device = _connectedDevices[e.connection];
                if (device != null && _isConnectingNewDevice && device.State == BleDeviceStateEnum.FINDINGSERVICE)
                {
                    // On a measurement service match the group's start handle is kept, cast to a
                    // byte.
                    if (e.uuid.SequenceEqual(_measurementService))
                    {
                        device.State = BleDeviceStateEnum.FOUNDELIASSERVICE;
                        ((BlueDatMeasurementDevice)device).MeasurementServiceHandle = (byte)e.start;
                    }
                    else if (e.uuid.SequenceEqual(_requestService))
                    {
                        device.State = BleDeviceStateEnum.FOUNDELIASSERVICE;
                    }
                }
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        public void BgApiEvent_AttClientProcedureCompletedEvent(object sender, BgApi.ble_msg_attclient_procedure_completed_evt_t e)
        {
            _logger.Trace("BlueDatReceiver BgApiEvent_AttClientProcedureCompletedEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Central step of the connection state machine: each completed ATT procedure opens the
            // device's gate and, by the device's State, starts the next step.
            if (_connectedDevices[e.connection] != null)
            {
                IBluetoothDevice device = _connectedDevices[e.connection];
                if (device != null)
                {
                    // Opened before the state handling, so the next request issued in the steps
                    // below can pass the gate.
                    device.WaitAnswerHandle.Set();
                    // A failed procedure does not advance the state; RefreshCharacteristicHandles
                    // is called instead.
                    if (e.result != 0)
                    {
                        _logger.Error("ProcedureCompletedEvent on Device {0} with Status {1} and result {2} chrhandle {3}", device.SerialNumber, device.State, BgApi.Ble_Error2String[(ble_error)e.result], e.chrhandle);
                        device.RefreshCharacteristicHandles();
                    }
                    else
                    {
                        _logger.Debug("ProcedureCompletedEvent on Device {0} with Status {1}", device.SerialNumber, device.State);

                        switch (device.State)
                        {
                            case BleDeviceStateEnum.MEASUREMENT:
                                break;

                            // A matching service was found by the group search, so the connect
                            // attempt is over: the timeout stops, the device goes on with its
                            // characteristic handles and discovery resumes.
                            case BleDeviceStateEnum.FOUNDELIASSERVICE:
                                lock (_lockConnecting)
                                {
                                    _connectTimeoutTimer.Enabled = false;
                                    _isConnectingNewDevice = false;
                                }

                                device.RefreshCharacteristicHandles();
                                StartDiscover(); //resume discovering
                                break;

                            // Still in FINDINGSERVICE after the group search means no group UUID
                            // matched; the serial goes on the ignore queue and the connection is
                            // dropped.
                            case BleDeviceStateEnum.FINDINGSERVICE:
                                _logger.Info("Found Device without TELVATEC measurementservice");
                                _ignoreAdressMultiplier = 1;
                                lock (_ignoreAdresses) _ignoreAdresses.Enqueue(device.SerialNumber);
                                _logger.Debug("Added to ignore: {0}", device.SerialNumber);
                                try
                                {
                                    BgDongle.ble_cmd_connection_disconnect(e.connection);
                                }
                                catch (BgApiException ex)
                                {
                                    _logger.Debug("Error disconnect: {0}", ex.Message);
                                }

                                _isConnectingNewDevice = false;
                                _connectTimeoutTimer.Enabled = false;
                                StartDiscover(); //resume discovering
                                break;

                            // Measurement devices first read the characteristic configurations;
                            // other devices go straight to reading values.
                            case BleDeviceStateEnum.FINDINGCHARACTERISTICS:
                                var md = device as BlueDatMeasurementDevice;
                                if (md != null)
                                {
                                    md.State = BleDeviceStateEnum.READINGCONFIGURATIONS;
                                    md.FindCharacteristicConfigurations(); //look for changed characteristics since last connect (notification)
                                }
                                else
                                {
                                    device.State = BleDeviceStateEnum.READINGCHARACTERISTICS;
                                    goto case BleDeviceStateEnum.READINGCHARACTERISTICS;
                                }

                                break;

                            case BleDeviceStateEnum.READINGCONFIGURATIONS:
                                // The goto shares the reading code with the entry from the case
                                // above.
                                device.State = BleDeviceStateEnum.READINGCHARACTERISTICS;
                                goto case BleDeviceStateEnum.READINGCHARACTERISTICS;

                            case BleDeviceStateEnum.READINGCHARACTERISTICS://all Handles gets read one after another in ReadCharactristics()
                                // While ReadNextCharacteristic returns true another read is
                                // pending, and its completion enters this case again.
                                if (device.ReadNextCharacteristic())
                                    break; //continue with read next characteristics

                                // With every characteristic read, the device enters MEASUREMENT
                                // and the settings are saved.
                                device.State = BleDeviceStateEnum.MEASUREMENT;

                                _logger.Debug("All Characteristics read");
                                SaveSettings();
                                // A device not yet stored was reached in search mode: it is
                                // disconnected, added to NewDevices and announced with the
                                // newDevices event; a stored device switches to indications
                                // instead.
                                if (!StoredDevices.ContainsKey(device.SerialNumber))
                                {
                                    try
                                    {
                                        BgDongle.ble_cmd_connection_disconnect(e.connection);
                                    }
                                    catch (BgApiException ex)
                                    {
                                        _logger.Debug("Error disconnect: {0}", ex.Message);
                                    }
                                    DeviceBase newDevice = device as DeviceBase;

                                    if (newDevice != null)
                                    {
                                        NewDevices.Add(device.SerialNumber, newDevice);
                                        FireupdatedConfigDataEvent("newDevices", new string[] { "" });
                                    }
                                    else
                                    {
                                        _logger.Error("Error device is not of type DeviceBase");
                                    }
                                }
                                else
                                {
                                    BlueDatMeasurementDevice mDevice = device as BlueDatMeasurementDevice;
                                    if (mDevice != null)
                                        mDevice.SetIndication();
                                }

                                break;

                            case BleDeviceStateEnum.CHECKINGVERSION:
                                // Reconnected devices start here. With a firmware revision handle
                                // the version is read and the value event then moves the device to
                                // MEASUREMENT; without one the characteristic handles are
                                // refreshed.
                                int checkVersion = device.FirmwareRevision.Handle;
                                if (checkVersion > 0)
                                {
                                    // If the gate is not free within 1 s the handler returns and
                                    // the device stays in CHECKINGVERSION.
                                    if (device.WaitAnswerHandle.WaitOne(1000))
                                    {
                                        try
                                        {
                                            var reponse = BgDongle.ble_cmd_attclient_read_by_handle(e.connection, checkVersion);
                                            // A null response is treated like an error result: the
                                            // gate is reopened and a warning logged.
                                            if (reponse == null || reponse.result != 0)
                                            {
                                                device.WaitAnswerHandle.Set();
                                                _logger.Warn("Cannot read Version: {0}", reponse != null ? BgApi.Ble_Error2String[(ble_error)reponse.result] : "no response");
                                            }
                                        }
                                        catch (BgApiException ex)
                                        {
                                            device.WaitAnswerHandle.Set();
                                            _logger.WarningException(ex, "Cannot read Version");
                                        }                                  
                                    }
                                    else
                                    {
                                        _logger.Error("Cannot read Version Timeout!");
                                        return;
                                    }
                                }
                                else
                                {
                                    device.RefreshCharacteristicHandles();
                                    break;
                                }

                                break;

                            case BleDeviceStateEnum.SENDINGTXBUFFER:
                                BlueDatMeasurementDevice mDevice2 = device as BlueDatMeasurementDevice;
                                if (mDevice2 != null)
                                {
                                    // SendUsartOutBuffer is called again after each completed
                                    // write while the buffer still holds text; an empty buffer
                                    // returns the device to MEASUREMENT.
                                    if (mDevice2.usartTXBuffer.Length > 0)
                                        mDevice2.SendUsartOutBuffer();
                                    else
                                        mDevice2.State = BleDeviceStateEnum.MEASUREMENT;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        public void BgApiEvent_AttClientAttributeValueEvent(object sender, BgApi.ble_msg_attclient_attribute_value_evt_t e)
        {
            _logger.Trace("BlueDatReceiver BgApiEvent_AttClientAttributeValueEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Value events are matched to their device through the connection handle slot.
            IBluetoothDevice device = _connectedDevices[e.connection];
            if (device != null)
            {
                BlueDatMeasurementDevice mDevice = device as BlueDatMeasurementDevice;
                if (mDevice != null)
                {
                    _logger.Debug("AttributeValueEvent on Device {0} with Status {1}", device.SerialNumber, device.State);
                    // Data on the read characteristic bypasses the state machine and leaves the
                    // gate untouched.
                    if (e.atthandle == mDevice.ReadData.Handle)
                    {
                        // New Indication Data read
                        string value = _encoding.GetString(e.value);
                        // Werte vom getter
                        if (value == "SettingsAssigned")
                            FireupdatedDeviceConfigDataEvent(device.SerialNumber, "SettingsAssigned", new string[] { "" });
                        else
                            mDevice.NewData(value);

                        return; //no further handling needed
                    }
                }
                // Every other value answers a pending request, so the gate is reopened before the
                // state decides what the value means.
                device.WaitAnswerHandle.Set();
                switch (device.State)
                {
                    case BleDeviceStateEnum.FINDINGCHARACTERISTICS:
                        // The value is a characteristic declaration: the bytes from index 3 on,
                        // reversed, form the UUID compared with the device's list, and byte 1
                        // alone becomes the handle. Example: a 19-byte value yields a 16-byte
                        // UUID, and value[1] = 0x2A sets Handle to 0x2A.
                        byte[] uIDBuffer = e.value.Skip(3).Reverse().ToArray();

                        if (_logger.IsDebugEnabled)
                            _logger.Debug("Characteristic found: {0}", BlueDatHelper.ByteArrayToHexString(uIDBuffer));

                        // Only the first characteristic with a matching UUID gets the handle.
                        foreach (Characteristic item in device.CharacteristicList)
                        {
                            if (item.UUID.SequenceEqual(uIDBuffer))
                            {
                                byte handle = e.value.Skip(1).Take(1).ToArray()[0];
                                item.Handle = handle;
                                break;
                            }
                        }
                        break;

                    case BleDeviceStateEnum.READINGCONFIGURATIONS:

                        var bDevice = device as BlueDatMeasurementDevice;
                        if (bDevice != null)
                            bDevice.ReadNotificationHandleOffset = (byte)(e.atthandle - bDevice.ReadData.Handle);
                        break;

                    case BleDeviceStateEnum.READINGCHARACTERISTICS:
                        // Each value is stored and the next read started; when none is left the
                        // device finishes exactly as in the procedure-completed handler.
                        device.SetCharacteristicValue((byte)e.atthandle, 0, e.Length, e.value);
                        if (device.ReadNextCharacteristic()) //all Handles gets read one after another in ReadCharactristics()
                            break;

                        device.State = BleDeviceStateEnum.MEASUREMENT;
                        _logger.Debug("All Characteristics read");
                        SaveSettings();
                        if (!StoredDevices.ContainsKey(device.SerialNumber))
                        {
                            try
                            {
                                BgDongle.ble_cmd_connection_disconnect(e.connection);
                            }
                            catch (BgApiException ex)
                            {
                                _logger.Debug("Error disconnect: {0}", ex.Message);
                            }
                            DeviceBase newDevice = device as DeviceBase;

                            if (newDevice != null)
                            {
                                NewDevices.Add(device.SerialNumber, newDevice);
                                FireupdatedConfigDataEvent("newDevices", new string[] { "" });
                            }
                            else
                            {
                                _logger.Error("Error device is not of type DeviceBase");
                            }
                        }
                        else
                        {
                            BlueDatMeasurementDevice measurementDevice = device as BlueDatMeasurementDevice;
                            if (measurementDevice != null)
                                measurementDevice.SetIndication();
                        }

                        break;

                    case BleDeviceStateEnum.CHECKINGVERSION:
                        // Only the firmware revision handle ends the version check; any value is
                        // still stored.
                        if (e.atthandle == device.FirmwareRevision.Handle)
                            device.State = BleDeviceStateEnum.MEASUREMENT;
                        device.SetCharacteristicValue((byte)e.atthandle, 0, e.Length, e.value);
                        break;

                    default:
                        device.SetCharacteristicValue((byte)e.atthandle, 0, e.Length, e.value);
                        break;
                }
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        public void BgApiEvent_ConnectionStatusEvent(object sender, BgApi.ble_msg_connection_status_evt_t e)
        {
            _logger.Trace("BlueDatReceiver BgApiEvent_ConnectionStatusEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Reached when the dongle reports a connection; which attempt it belongs to is decided
            // by the two flags, not by the address.
            lock (_lockConnecting)
            {
                string address = e.address.ToString();

                if (_isConnectingExistingDevice)//reconnect
                {
                    _connectTimeoutTimer.Enabled = false;
                    _isConnectingExistingDevice = false;

                    _logger.Trace(" New connectionHandle {0} for bluetooth adress {1}", e.connection, address);


                    // The event's address is the stored key; the cast yields null for request
                    // devices, which then get no slot.
                    BlueDatMeasurementDevice tempDevice = StoredDevices[address] as BlueDatMeasurementDevice;
                    if (tempDevice != null)
                    {
                        // The slot lets later events on this handle find the device.
                        _connectedDevices[e.connection] = tempDevice;

                        tempDevice.State = BleDeviceStateEnum.CHECKINGVERSION;
                        tempDevice.ConnectionHandle = e.connection;

                        // Discovery resumes right away while the version check runs on the open
                        // connection.
                        StartDiscover();

                        tempDevice.SetIndication(); //von notification auf indication umstellen
                    }
                }
                else if (_isConnectingNewDevice)
                {
                    _logger.Trace(" New connectionHandle {0} for bluetooth adress {1}", e.connection, address);


                    // The new device's serial is the hex string of the address bytes, the format
                    // AddedDevice parses back with HexStringToByteArray.
                    string newDeviceAdress = BlueDatHelper.ByteArrayToHexString(_connectingDeviceAdress);
                    IBluetoothDevice tempDevice;

                    if (_newDeviceCatagory == DeviceCatagoryEnum.RequestDevice)
                        tempDevice = new BlueDatRequestDevice(_connectingDeviceAdress, newDeviceAdress, "", this);
                    else
                        tempDevice = new BlueDatMeasurementDevice(_connectingDeviceAdress, newDeviceAdress, "", this);

                    _connectedDevices[e.connection] = tempDevice;
                    tempDevice.State = BleDeviceStateEnum.FINDINGSERVICE;
                    tempDevice.ConnectionHandle = e.connection;
                    // Waits up to 1 s for the gate; on timeout only an error is logged and the
                    // device stays in FINDINGSERVICE until the connect timeout ends the attempt.
                    if (tempDevice.WaitAnswerHandle.WaitOne(1000))
                    {
                        //service search for MeasurementService
                        try
                        {
                            // Requests the service groups on handles 1 to 0xFF; each group found
                            // raises a group-found event and the end of the search raises
                            // procedure completed.
                            BgApiResponse response = BgDongle.ble_cmd_attclient_read_by_group_type(e.connection, 1, 0xFF, new byte[] { 0x00, 0x28 });
                            if (response.result != 0)
                            {
                                // A refused request reopens the gate and refreshes the handles
                                // instead of waiting for group events.
                                tempDevice.WaitAnswerHandle.Set();
                                _logger.Warn("Cannot find MeasurementService: {0}", BgApi.Ble_Error2String[(ble_error)response.result]);
                                tempDevice.RefreshCharacteristicHandles();
                            }
                        }
                        catch (BgApiException ex)
                        {
                            tempDevice.WaitAnswerHandle.Set();
                            _logger.WarningException(ex, "Cannot find MeasurementService");
                            tempDevice.RefreshCharacteristicHandles();
                        }
                        // Returning here skips the timeout error below.
                        return;
                    }

                    _logger.Error("Cannot find MeasurementService Timeout!");
                }
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        public void BgApiEvent_ConnectionDisconnectedEvent(object sender, BgApi.ble_msg_connection_disconnected_evt_t e)
        {
            _logger.Trace("BlueDatReceiver BgApiEvent_ConnectionDisconnectedEvent. Parameter: ( Sender: {0}, Event: {1})", sender, e);

            // Frees the slot for this handle and marks the device as disconnected, so
            // RequestMeasurements and SendManualInput skip it.
            IBluetoothDevice device = _connectedDevices[e.connection];
            if (device != null)
            {
                device.ConnectionHandle = -1;
                device = null;
                _connectedDevices[e.connection] = null;
            }
        }

        /// <summary>
        /// Distributes the triggered events.
        /// </summary>
        public void BgApiEvent_SystemProtocolError(object sender, BgApi.ble_msg_system_protocol_error_evt_t e)
        {
            // Protocol errors are only logged; no connection or state is changed.
            _logger.Error("BgApiEvent_SystemProtocolError. Reason: {0})", e.reason);
        }

        /// <summary>
        /// Sends the text to the UART of every stored measurement device that is connected.
        /// </summary>
        public override void SendManualInput(string parameter)
        {
            _logger.Trace("BlueDatReceiver SendManualInput. Parameter: ( Text: {0})", parameter);

            foreach (var device in StoredDevices.Values.OfType<BlueDatMeasurementDevice>())
            {
                if (device.ConnectionHandle >= 0)
                    WriteTXBuffer(device, parameter);
            }
        }

        private void WriteTXBuffer(BlueDatMeasurementDevice device, string strToSend)
        {
            _logger.Trace("BlueDatReceiver WriteTXBuffer. Parameter: ( Device: {0}, StringToSend: {1})", device, strToSend);

            // New text replaces any text still waiting. Sending starts only when no send is
            // running; otherwise the SENDINGTXBUFFER step picks up the buffer after the current
            // write completes.
            device.usartTXBuffer = strToSend;
            _logger.Debug("WriteTXBuffer(device {0}, strToSend {1})", device.SerialNumber, strToSend);
            if (device.State != BleDeviceStateEnum.SENDINGTXBUFFER)
            {
                device.SendUsartOutBuffer();
            }
        }

        /// <summary>
        /// reconnects to addes device
        /// </summary>
        /// <param name="serialnumber">serialnumber of the added device</param>
        protected override void AddedDevice(string serialnumber)
        {
            _logger.Trace("BlueDatReceiver AddedDevice. Parameter: ( Serial: {0})", serialnumber);

            // Serials that are already stored are ignored.
            if (!StoredDevices.ContainsKey(serialnumber))
            {
                byte[] serialAsByteArray;
                try
                {
                    // The serial must be a hex string of the device address; if it cannot be
                    // parsed the caller gets InvalidSerialNumberException.
                    serialAsByteArray = BlueDatHelper.HexStringToByteArray(serialnumber);
                }
                catch (Exception e)
                {
                    _logger.WarningException(e, "Invalid serialnumber");
                    throw new InvalidSerialNumberException(Id, serialnumber);
                }

                // Always a measurement device, built from the parsed address bytes; the scan
                // handler connects it once it advertises.
                BlueDatMeasurementDevice device = new BlueDatMeasurementDevice(serialAsByteArray, serialnumber, "blue-DAT", this, true);

                AddDeviceToStored(device);
                // Removed from NewDevices so it is no longer offered as new.
                NewDevices.Remove(device.SerialNumber);
            }
        }

        /// <summary>
        /// Disconnects the removed device.
        /// </summary>
        /// <param name="device">removed device</param>
        protected override void RemovedDevice(DeviceBase device)
        {
            _logger.Trace("BlueDatReceiver RemovedDevice. Parameter: ( Device: {0})", device);

            // Disconnects every slot holding the device; the slot itself is cleared later by the
            // disconnected event.
            for (byte i = 0; i < _connectedDevices.Length; i++)
            {
                if (_connectedDevices[i] != null && _connectedDevices[i].SerialNumber == device.SerialNumber)
                {
                    try
                    {
                        BgDongle.ble_cmd_connection_disconnect(i);
                    }
                    catch (BgApiException ex)
                    {
                        _logger.Debug("Error disconnect: {0}", ex.Message);
                    }
                }
            }
        }
    }
}
