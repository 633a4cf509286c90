/*
 * Splits a stream of text fragments into packages defined by the current ProtocolDefinition's
 * package regex and reports each package, or selected values taken from it, through
 * NewMeasurementEvent. AddData appends to a shared buffer, removes every matched package and
 * leaves unmatched text in place; a timer clears that remainder when no new data arrives within
 * the protocol's timeout. Setting Protocol clears the buffer and picks up the value names and the
 * timeout, and protocol definitions are read from JSON files by RefreshProtocolDefinitions.
 * _parsingLock guards the buffer across AddData, the timer handler and the Protocol setter.
 */
using Telvatec.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace Telvatec.Mdm.Interface
{
    public class ProtocolParser
    {
        /// <summary>
        /// Restarted by AddData whenever text is left over; its handler disables it, so it fires
        /// once per restart even though AutoReset is true.
        /// </summary>
        private Timer _packageBufferTimeoutTimer;
        private string[] _availableValues;
        /// <summary>
        /// Names of the value definitions that ParseValues may report; empty at start, so a
        /// protocol with value definitions reports nothing until this is set.
        /// </summary>
        private string[] _activeMeasurementValues;
        private ProtocolDefinition _currentProtocol;
        /// <summary>
        /// Cleared and refilled by RefreshProtocolDefinitions; Protocol can hold a definition that
        /// is no longer in this list.
        /// </summary>
        List<ProtocolDefinition> _protocolDefinitions;
        /// <summary>
        /// Raised synchronously, in enabled mode while _parsingLock is held, so a slow handler
        /// holds up other AddData calls, the timer handler and Protocol changes.
        /// </summary>
        public event EventHandler<NewMeasurementEventArgs> NewMeasurementEvent;
        private Logger _logger = LogManager.GetLogger();
        private object _parsingLock = new Object();

        /// <summary>
        /// Text received but not yet matched as a package; consumed by AddData, and reset by the
        /// timer and by the Protocol setter.
        /// </summary>
        private string _buffer = String.Empty;

        public ProtocolParser()
        {
            // Not started here; AddData starts it the first time text is left over.
            _packageBufferTimeoutTimer = new Timer(1000);
            _packageBufferTimeoutTimer.Elapsed += OnPackageBufferTimerElapsed;
            _packageBufferTimeoutTimer.AutoReset = true;
            _protocolDefinitions = new List<ProtocolDefinition>();
            _activeMeasurementValues = new string[] { };
        }

        private void OnPackageBufferTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _packageBufferTimeoutTimer.Enabled = false;
            lock (_parsingLock)
            {
                // Drops an unfinished package, so a tail of it that arrives later is matched on
                // its own.
                _buffer = String.Empty;
            }
        }

        /// <summary>
        ///  Get or Set current Plugin
        /// </summary>
        public ProtocolDefinition Protocol
        {
            get
            {
                return _currentProtocol;
            }
            set
            {
                lock (_parsingLock)
                {
                    // Cleared so text left over from the previous protocol is never matched
                    // against the new package regex.
                    _buffer = String.Empty;
                    _currentProtocol = value;
                    if (value != null)
                    {
                        _availableValues = value.GetValues();
                        if (_currentProtocol.Timeout.HasValue)
                        {
                            // Timeout is used as the interval in milliseconds; a missing timeout
                            // and a null protocol both fall back to 1000 ms.
                            _packageBufferTimeoutTimer.Interval = _currentProtocol.Timeout.Value;
                        }
                        else
                        {
                            _packageBufferTimeoutTimer.Interval = 1000;
                        }
                    }
                    else
                    {
                        _availableValues = new string[] { };
                        _packageBufferTimeoutTimer.Interval = 1000;
                    }
                }
            }
        }

        public string ActiveProtocol
        {
            get
            {
                // The definition's ToString text is also the key that GetAvailableValues matches
                // against.
                return (Protocol?.ToString() ?? "None");
            }
        }

        public string[] ActiveProtocolValues
        {
            get
            {
                return _activeMeasurementValues;
            }
            set
            {
                _activeMeasurementValues = value;
            }
        }

        public string[] AvailableProtocolValues
        {
            get
            {
                // Gives an empty array before the first Protocol assignment, since
                // _availableValues starts as null.
                return _availableValues ?? new string[] { };
            }
        }


        public string[] GetAvailableValues(string protocol)
        {
            // Searches the cached list without refreshing it, matching the ToString text
            // case-insensitively and taking the first hit; no hit gives an empty array.
            ProtocolDefinition protocolSelection = _protocolDefinitions.FirstOrDefault(p => p.ToString().Equals(protocol, StringComparison.OrdinalIgnoreCase));
            if (protocolSelection != null)
            {
                return protocolSelection.GetValues();
            }
            return new string[] { };
        }



        public IEnumerable<ProtocolDefinition> ProtocolDefinitions
        {
            get
            {
                // Every read rescans the directory and deserializes every file again.
                RefreshProtocolDefinitions();
                return _protocolDefinitions;
            }
        }

        /// <summary>
        /// Defaults to false, so a new parser passes fragments through unparsed until this is set.
        /// </summary>
        public bool Enabled { get;  set; }

        public void RefreshProtocolDefinitions()
        {
            string configDir = Database.Instance.ConfigPath + @"protocolDefinitions\";
            // When the directory is missing, the previous list is kept rather than cleared.
            if (System.IO.Directory.Exists(configDir))
            {
                var protocolFilePath = System.IO.Directory.GetFiles(configDir, "*.json");
                _protocolDefinitions.Clear();
                foreach (var file in protocolFilePath)
                {
                    try
                    {
                        // Each file must hold a JSON array of definitions; a file that cannot be
                        // read or deserialized is logged and skipped, and the remaining files
                        // still load.
                        foreach (var currentDefintion in JsonConvert.DeserializeObject<ICollection<ProtocolDefinition>>(System.IO.File.ReadAllText(file)))
                            _protocolDefinitions.Add(currentDefintion);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException(e, "Cannot read protocolDefintionFile {0}", file);
                    }

                }

            }
        }

        /// <summary>
        /// Adds data which is analysed according the provided protocols.
        /// </summary>
        public void AddData(string data)
        {
            // While enabled, Protocol must already be set, because its PackageRegex and Values are
            // read on every call.
            if (Enabled)
            {
                lock (_parsingLock)
                {
                    _logger.Trace("AddData: {0}", data);
                    _buffer += data;
                    if (_logger.IsTraceEnabled)
                    {
                        // The hex dump shows UTF-16 code units from Encoding.Unicode, two bytes
                        // per character with the low byte first, and is only built when trace
                        // logging is on.
                        _logger.Trace("AddDataHex: {0}", BitConverter.ToString(Encoding.Unicode.GetBytes(data)));
                        _logger.Trace("BufferHex: {0}", BitConverter.ToString(Encoding.Unicode.GetBytes(_buffer)));
                    }
                    //find all relevant packages and parse values in them
                    var regex = _currentProtocol.PackageRegex;
                    var removed = 0;
                    // Matches run left to right without overlap over the buffer as it was before
                    // any removal: with a regex for a digit in angle brackets, "x<1><2>" matches
                    // at 1 and 4; removing "<1>" leaves "x<2>" with removed at 3, so the second
                    // removal is at 4 - 3 = 1, leaving "x".
                    for (Match package = Regex.Match(_buffer, regex); package.Success; package = package.NextMatch())
                    {
                        if (_currentProtocol.Values == null)
                        {
                            //no value definitions so far, just apply package
                            _logger.Trace("ProtocolParser Package: {0}", package.Value);
                            // Without value definitions, the whole package text is reported as one
                            // measurement.
                            NewMeasurementEvent?.Invoke(this, new NewMeasurementEventArgs(package.Value));
                        }
                        else
                        {
                            ParseValues(package.Value);
                        }
                        // The match index is in the original buffer; the packages removed before
                        // this one have shifted it to the left.
                        _buffer = _buffer.Remove(package.Index - removed, package.Value.Length);
                        removed += package.Value.Length;
                    }
                    // A leftover such as "x" above restarts the timeout; an empty buffer leaves
                    // the timer as it was.
                    if (!_buffer.Equals(String.Empty))
                    {
                        _packageBufferTimeoutTimer.Stop();
                        _packageBufferTimeoutTimer.Start();
                    }
                    else
                    {
                        _logger.Trace("ProtocolParser Buffer is now Empty.");
                    }
                }
            }
            else
            {
                // Disabled mode reports each fragment at once, with no buffering, no lock and no
                // Protocol needed.
                NewMeasurementEvent?.Invoke(this, new NewMeasurementEventArgs(data));
            }
        }



        /// <summary>
        /// Convert Unix timestamp into tring format 
        /// </summary>
        /// <param name="unixTimestamp"></param>
        /// <returns></returns>
        private string ConvertUnixTimestamp(string unixTimestamp)
        {
            DateTime dateTime;
            string sDateTime = "";
            try
            {
                // Seconds are counted from 1970-01-01 midnight with no time zone conversion, so
                // "86400" gives "02.01.1970 00:00:00".
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                // Double.Parse uses the current culture; unparsable or out-of-range input is
                // caught below and returned unchanged.
                dateTime = dateTime.AddSeconds(Double.Parse(unixTimestamp));
                sDateTime = dateTime.ToString("dd.MM.yyyy HH:mm:ss");
            }
            catch
            {
                sDateTime = unixTimestamp;
            }
            return sDateTime;
        }


        /// <summary>
        /// Modify regex group value as defined
        /// </summary>
        /// <param name="valueRegexDoCommand"></param>
        /// <param name="regexGroupValue"></param>
        /// <returns></returns>
        private string ParsJsonDoCommand(string valueRegexDoCommand, string regexGroupValue)
        {
            // Commands have the form name(args); anything unrecognized returns the value
            // unchanged.
            string modRegexGroupValue = regexGroupValue;
            if (!String.IsNullOrWhiteSpace(valueRegexDoCommand))
            {
                string[] temp = valueRegexDoCommand.Split('(');
                // Exactly one '(' is required; a command with a second one is ignored.
                if (temp.Length == 2)
                {
                    // Names are compared lower-cased, so convertFromUnixTimestamp matches; the
                    // text after '(' is not checked for this command.
                    if (temp[0].ToLower() == "convertfromunixtimestamp") { modRegexGroupValue = ConvertUnixTimestamp(regexGroupValue); }
                    if (temp[0].ToLower() == "insert")
                    {
                        string[] temp2 = temp[1].Split(')');
                        if (temp2.Length == 2)
                        {
                            string[] temp3 = temp2[0].Split(',');
                            if (temp3.Length >= 3)
                            {
                                // Extra commas are joined without the comma, so
                                // "insert(left,0,a,b)" inserts "ab".
                                if (temp3.Length > 3) { for (int i = 3; i < temp3.Length; i++) temp3[2] = temp3[2] + temp3[i]; }
                                int tempInt = -1;
                                try
                                {
                                    tempInt = int.Parse(temp3[1]);
                                    // "insert(right,2,.)" on "1234" inserts at 4 - 2 = 2, giving
                                    // "12.34"; "insert(left,2,-)" inserts at index 2, giving
                                    // "12-34". A non-numeric count or an index outside the string
                                    // is caught and keeps the value unchanged.
                                    if (temp3[0].ToLower() == "right") { modRegexGroupValue = regexGroupValue.Insert(regexGroupValue.Length - tempInt, temp3[2]); }
                                    else if (temp3[0].ToLower() == "left") { modRegexGroupValue = regexGroupValue.Insert(tempInt, temp3[2]); }
                                    else { modRegexGroupValue = regexGroupValue; }
                                }
                                catch { modRegexGroupValue = regexGroupValue; }
                            }
                        }
                    }
                }
            }
            return modRegexGroupValue;
        }

        /// <summary>
        /// Parses the package for values. If there are new values, a NewMeasurementEvent will
        /// be fired.
        /// </summary>
        /// <param name="package">Package that will be parsed.</param>
        private void ParseValues(string package)
        {
            // One event per matching value definition, in the order of Values; the event carries
            // only the text, not the value's name.
            foreach (var valueDefintion in _currentProtocol.Values)
            {
                if ((valueDefintion != null) && (_activeMeasurementValues.Contains(valueDefintion.Name)) && (!(String.IsNullOrWhiteSpace(valueDefintion.ValueRegex))))
                {
                    // Only the first match in the package counts, and the regex must define a
                    // group named "Value" for anything to be reported.
                    Match valueMatch = Regex.Match(package, valueDefintion.ValueRegex);
                    if (valueMatch.Success)
                    {
                        Group g = valueMatch.Groups["Value"];
                        if (g.Success)
                        {
                            _logger.Trace("ProtocolParser Measure: {0}, MeasurementValueType: {1}", g.Value, valueDefintion.Name);
                            string regexGroupValueModified = g.Value;
                            try
                            {
                                // Commands chain, each working on the previous result; any
                                // exception, including one from a null DoCommand list, falls back
                                // to the raw group text and drops earlier command results.
                                foreach (string doCommand in valueDefintion.DoCommand) { regexGroupValueModified = ParsJsonDoCommand(doCommand, regexGroupValueModified); }
                            }
                            catch
                            {
                                regexGroupValueModified = g.Value;
                            }
                            NewMeasurementEvent?.Invoke(this, new NewMeasurementEventArgs(regexGroupValueModified));
                        }
                    }
                }
            }
        }
    }
}
