// Example host: does the part of the programs that are not here. By default it is the COM client
// of BlueDAT; with --service CONFIGDIR it is the measurement service hosting BlueDatPlugin. It
// reads one command a line from standard input ("help" lists them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvatec.Mdm.BlueDatInterface;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;

namespace BlueDatExample
{
    public class Listener : IBlueDATEvents
    {
        public void NewMeasurementValue(string serialnumber, string measurmentValue)
        {
            Console.WriteLine("event NewMeasurementValue {0} {1}", serialnumber, measurmentValue);
        }

        public void TransmitterStateChanged(string serialnumber, int state)
        {
            Console.WriteLine("event TransmitterStateChanged {0} {1}", serialnumber, state);
        }

        public void ReceiverStateChanged(int state)
        {
            Console.WriteLine("event ReceiverStateChanged {0}", state);
        }
    }

    /// <summary>
    /// An output plug-in as the service registers them: prints what it receives.
    /// </summary>
    public class PrintOutput : OutputBase
    {
        public PrintOutput(string id) : base(id)
        {
        }

        public override void ShutDownOutput()
        {
        }

        public override void InitializeOutput()
        {
        }

        protected override bool SetConfigParameter(string parameter, string[] value)
        {
            return false;
        }

        protected override void NewMeasureData(EventMeasureData e)
        {
            Console.WriteLine("output {0} {1} {2}", Id, e.Sender.SerialNumber, e.MeasureData);
        }

        protected override void ClientConnected(bool connected)
        {
        }

        protected override void SavePluginSettings()
        {
        }
    }

    public static class Program
    {
        private static void Print(string[] values)
        {
            Console.WriteLine("= " + string.Join(";", values ?? new string[0]));
        }

        public static int Main(string[] args)
        {
            // Service mode needs exactly two arguments with "--service" first; "--service" without
            // a folder, or with extra arguments, starts the client mode instead.
            if (args.Length == 2 && args[0] == "--service")
                return Service(args[1]);

            var blueDat = new BlueDAT();
            blueDat.AddListener(new Listener());
            // The commands go through the IBlueDAT interface, while blueDat is kept as the class
            // so that Dispose can be called on quit or at end of input.
            IBlueDAT com = blueDat;
            Console.WriteLine("ready");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Words are split on spaces with no limit, so "set SERIAL PARAMETER VALUE" passes
                // only w[3], and any later words of a value are dropped. A missing word gives an
                // IndexOutOfRangeException, which the catch below prints.
                var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                try
                {
                    switch (w[0])
                    {
                        // Only the word "on" turns search on. "off", or any other word, turns it
                        // off.
                        case "search": com.SearchMode = w[1] == "on"; Console.WriteLine("= " + com.SearchMode); break;
                        case "count": Console.WriteLine("= " + com.GetNewTransmitterCount()); break;
                        // INDEX goes through int.Parse, so a non-number ends in the generic catch
                        // with a FormatException rather than reaching BlueDAT.
                        case "new": Console.WriteLine("= " + com.GetNewTransmitterSerialnumber(int.Parse(w[1]))); break;
                        case "add": com.AddTransmitter(w[1]); Console.WriteLine("= ok"); break;
                        case "remove": com.RemoveTransmitter(w[1]); Console.WriteLine("= ok"); break;
                        case "request": com.RequestMeasurementValue(w[1], int.Parse(w[2])); Console.WriteLine("= ok"); break;
                        case "ack": com.SendAcknowledge(w[1], int.Parse(w[2])); Console.WriteLine("= ok"); break;
                        case "shutdown": com.ShutDownTransmitter(w[1]); Console.WriteLine("= ok"); break;
                        case "setoff": com.SetSwitchOffTime(w[1], int.Parse(w[2])); Console.WriteLine("= ok"); break;
                        case "getoff": Console.WriteLine("= " + com.GetSwitchOffTime(w[1])); break;
                        case "type": Console.WriteLine("= " + com.GetTransmitterType(w[1])); break;
                        case "get": Console.WriteLine("= " + com.GetState(w[1], w[2])); break;
                        // A missing VALUE is passed as an empty string rather than failing on
                        // w[3].
                        case "set": com.SetState(w[1], w[2], w.Length > 3 ? w[3] : ""); Console.WriteLine("= ok"); break;
                        // Quit disposes and returns at once. End of input reaches the same Dispose
                        // below the loop.
                        case "quit": blueDat.Dispose(); Console.WriteLine("= closed"); return 0;
                        default:
                            Console.WriteLine("commands: search on|off, count, new INDEX, add|remove|shutdown|getoff|type SERIAL, " +
                                              "request|ack SERIAL LED, setoff SERIAL SECONDS, get SERIAL PARAMETER, set SERIAL PARAMETER VALUE, quit");
                            break;
                    }
                }
                catch (BlueDATException e)
                {
                    // BlueDATException is caught ahead of Exception so that its ErrorCode is
                    // printed. Every other failure prints only its type name and message, and the
                    // loop reads the next line either way.
                    Console.WriteLine("error {0} {1}", e.ErrorCode, e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error {0}: {1}", e.GetType().Name, e.Message);
                }
            }
            blueDat.Dispose();
            return 0;
        }

        /// <summary>
        /// The measurement service's part: the folders an installation makes, the inputs and one
        /// output registered in the Database, the plug-in loaded.
        /// </summary>
        private static int Service(string configDir)
        {
            var mdmFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "mdm");
            Directory.CreateDirectory(mdmFolder);
            // The full path gets a trailing separator because the folders below, and the paths
            // made from ConfigPath, are built by plain concatenation: "cfg" becomes, say,
            // "/home/u/cfg/", then "/home/u/cfg/plugins".
            configDir = Path.GetFullPath(configDir) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(configDir + "plugins");
            Directory.CreateDirectory(configDir + "protocolDefinitions");

            var database = Database.Instance;
            database.ConfigPath = configDir;
            var output = new PrintOutput("PrintOutput");
            // The output is stored under its own Id "PrintOutput" and made active before the
            // plug-in loads.
            database.OutputList.Add(output.Id, output);
            output.IsActive = true;

            var plugin = new BlueDatPlugin();
            database.InputPlugins.Add(plugin);
            // The handler is attached before LoadPlugin so that inputs reported while loading are
            // also caught. Inputs already in InputList are skipped, so a repeated UpdatedInputs
            // does not subscribe the console handlers twice. ToList evaluates the filter fully
            // before any input is added.
            plugin.UpdatedInputs += (sender, e) =>
            {
                foreach (var input in plugin.Inputs.Values.Where(i => !database.InputList.ContainsKey(i.Id)).ToList())
                {
                    database.InputList[input.Id] = input;
                    Console.WriteLine("input {0}", input.Id);
                    input.UpdatedConfigEvent += (s, c) => Console.WriteLine("config {0} {1} = {2}", c.Id, c.Parameter, string.Join(";", c.Value ?? new string[0]));
                    input.UpdatedDeviceConfigEvent += (s, c) => Console.WriteLine("device {0} {1} = {2}", c.SerialNumber, c.Parameter, string.Join(";", c.Value ?? new string[0]));
                    input.NewMeasureDataEvent += (s, m) => Console.WriteLine("measurement {0} {1}", m.Sender.SerialNumber, m.MeasureData);
                }
            };
            plugin.LoadPlugin();
            Console.WriteLine("ready");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The line is split into at most three parts, so the third part keeps its spaces
                // and values() then splits it on ';'. For example, "set Name a b;c" gives
                // values(2) = {"a b", "c"}.
                var w = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                // The values of a command are separated by ';'.
                Func<int, string[]> values = i => w.Length > i ? w[i].Split(';') : new string[0];
                // Every input command acts on the first input in InputList. With none registered,
                // input is null and those commands print a NullReferenceException.
                var input = database.InputList.Values.FirstOrDefault();
                try
                {
                    switch (w[0])
                    {
                        case "inputs": Print(database.InputList.Keys.ToArray()); break;
                        case "set": input.SetInputConfigParameter(w[1], values(2)); Console.WriteLine("= ok"); break;
                        case "get": Print(input.GetInputConfigParameter(w[1])); break;
                        case "devices": Print(input.GetDeviceList(w[1]).Select(d => d.SerialNumber + " " + d.DeviceType + " " + d.Name).ToArray()); break;
                        case "dset":
                            // dset splits again into four parts, so SERIAL and PARAMETER are
                            // separate words and the fourth part keeps its spaces for values(3).
                            w = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                            input.SetDeviceConfigParameter(w[1], w[2], values(3));
                            Console.WriteLine("= ok");
                            break;
                        case "dget":
                            // dget splits again with no limit, so words after PARAMETER are
                            // dropped instead of being joined into w[2].
                            w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            Print(input.GetDeviceConfigParameter(w[1], w[2]));
                            break;
                        case "oset": output.SetOutputConfigParameter(w[1], values(2)); Console.WriteLine("= ok"); break;
                        // The setting is saved immediately with SaveSettings, not only on quit.
                        case "onlyrequested": database.OnlyRequestedMeasurements = bool.Parse(w[1]); database.SaveSettings(); Console.WriteLine("= ok"); break;
                        // The number is cast to responseMode unchecked, so any integer is passed
                        // through.
                        case "requestall": database.RequestAllMeasurements((EventResponseData.responseMode)int.Parse(w[1])); Console.WriteLine("= ok"); break;
                        // w[1] is the LED number and the third part is the ';'-separated list of
                        // inputs.
                        case "request": database.RequestMeasurements(values(2), (EventResponseData.responseMode)int.Parse(w[1])); Console.WriteLine("= ok"); break;
                        case "quit":
                            // Quit saves the plug-in settings before unloading. End of input
                            // reaches the unload at the end without saving them.
                            plugin.SavePluginSettings();
                            plugin.UnloadPlugin();
                            Console.WriteLine("= unloaded");
                            return 0;
                        default:
                            Console.WriteLine("commands: inputs, set PARAMETER [V1;V2..], get PARAMETER, devices stored|new, dset SERIAL PARAMETER [V1;V2..], " +
                                              "dget SERIAL PARAMETER, oset PARAMETER VALUE, onlyrequested true|false, requestall LED, request LED INPUT1;INPUT2.., quit");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error {0}: {1}", e.GetType().Name, e.Message);
                }
            }
            plugin.UnloadPlugin();
            return 0;
        }
    }
}
