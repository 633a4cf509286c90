/*
 * Runs the BlueDat plug-in against a dongle process driven over standard input, hosted the way the
 * service hosts it. ServiceFixture writes a protocol definition into a temporary configuration
 * folder, registers TestOutput with Database.Instance, loads the plug-in and pairs four
 * measurement transmitters and one request transmitter once for all ServiceTests. Tests push lines
 * with Send, then wait either on lines the dongle prints after a Mark or on queues filled from
 * input events. Fixture and database state are shared, so tests that change a setting restore it
 * in finally. ServiceStartTests starts its own dongle and plug-in without saved settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Xunit;
using static Telvatec.Tests.StandIn;

namespace Telvatec.Tests
{
    /// <summary>
    /// An output plug-in as the service registers them; keeps what it receives.
    /// </summary>
    public class TestOutput : OutputBase
    {
        /// <summary>
        /// Filled from NewMeasureData as serial, space, value, so tests can see what routing
        /// delivered to this output.
        /// </summary>
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        public TestOutput(string id) : base(id)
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
            // This uses the same serial-space-value form as the fixture's queues, so one expected
            // string serves both.
            Received.Enqueue(e.Sender.SerialNumber + " " + e.MeasureData);
        }

        protected override void ClientConnected(bool connected)
        {
        }

        protected override void SavePluginSettings()
        {
        }
    }

    /// <summary>
    /// The service's part: a configuration folder with a protocol definition, one output, the
    /// plug-in loaded on a dongle with four measurement transmitters and a request transmitter,
    /// all found by a search and paired.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the dongle process and its link
        /// already exist when Start loads the plug-in.
        /// </summary>
        public readonly StandIn Dongle = new StandIn(new[] { T1, T2, T3, T4 }, new[] { R });
        /// <summary>
        /// Each fixture gets a fresh folder. The trailing slash matters because subpaths are
        /// appended by plain concatenation.
        /// </summary>
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        public readonly BlueDatPlugin Plugin;
        public readonly TestOutput Output = new TestOutput("TestOutput");
        public readonly ConcurrentQueue<string> Measurements = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> LastMeasurements = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> DeviceConfig = new ConcurrentQueue<string>();
        public int UpdatedInputs;
        public BlueDatReceiver Receiver;

        public ServiceFixture()
        {
            Directory.CreateDirectory(ConfigDir + "plugins");
            Directory.CreateDirectory(ConfigDir + "protocolDefinitions");
            // The tests select this definition as Sim Caliper, its manufacturer then its name. A
            // package is V digits, semicolon, T digits and a carriage return. The value gets a dot
            // two places from the right, and the time becomes a date text.
            File.WriteAllText(ConfigDir + "protocolDefinitions/test.json",
                @"[ { ""Name"": ""Caliper"", ""Manufacturer"": ""Sim"", ""Timeout"": 500, ""PackageRegex"": ""V[0-9]+;T[0-9]+\\r"",
                      ""Values"": [ { ""Name"": ""Value"", ""ValueRegex"": ""V(?<Value>[0-9]+)"", ""DoCommand"": [ ""insert(right,2,.)"" ] },
                                    { ""Name"": ""Time"", ""ValueRegex"": ""T(?<Value>[0-9]+)"", ""DoCommand"": [ ""convertfromunixtimestamp()"" ] } ] } ]");
            Plugin = Start(ConfigDir, this);
            // Waits for a receiver announced without error; the cast below takes the first input
            // to be that receiver.
            Assert.True(Wait.Until(() => Plugin.Inputs.Values.Any(i => !i.HasError)));
            Receiver = (BlueDatReceiver)Plugin.Inputs.Values.First();

            // Pairing goes in this order: search on, wait until all five serials are listed as
            // new, add each, then search off. The final wait needs the four measurement
            // transmitters connected and in MEASUREMENT state; R only has to be stored.
            Receiver.SetInputConfigParameter("SearchMode", new[] { "true" });
            Assert.True(Wait.Until(() => new[] { T1, T2, T3, T4, R }.All(Receiver.NewDevices.ContainsKey), 60000));
            foreach (var serial in new[] { T1, T2, T3, T4, R })
                Receiver.SetDeviceConfigParameter(serial, "add", new string[0]);
            Receiver.SetInputConfigParameter("SearchMode", new[] { "false" });
            Assert.True(Wait.Until(() => new[] { T1, T2, T3, T4 }.All(s => Receiver.StoredDevices[s].Connected && ((BlueDatMeasurementDevice)Receiver.StoredDevices[s]).State == BleDeviceStateEnum.MEASUREMENT), 30000));
        }

        /// <summary>
        /// Does what the service does: sets the configuration folder, registers the output and
        /// each input the plug-in announces, then loads the plug-in.
        /// </summary>
        public static BlueDatPlugin Start(string configDir, ServiceFixture events)
        {
            // Database.Instance is process-wide, so both lists are cleared to drop inputs and
            // outputs registered by an earlier fixture or test.
            var database = Database.Instance;
            database.ConfigPath = configDir;
            database.OnlyRequestedMeasurements = false;
            database.InputList.Clear();
            database.OutputList.Clear();
            // events is null for ServiceStartTests, which needs the inputs registered but not the
            // output or the queues.
            if (events != null)
            {
                database.OutputList.Add(events.Output.Id, events.Output);
                events.Output.IsActive = true;
            }
            var plugin = new BlueDatPlugin();
            plugin.UpdatedInputs += (s, e) =>
            {
                if (events != null)
                    events.UpdatedInputs++;
                // UpdatedInputs can fire more than once, so only inputs missing from InputList are
                // registered and subscribed. This means each input gets its handlers once and no
                // measurement is queued twice.
                foreach (var input in plugin.Inputs.Values.Where(i => !database.InputList.ContainsKey(i.Id)).ToList())
                {
                    database.InputList[input.Id] = input;
                    if (events == null)
                        continue;
                    // The handlers queue serial, space and payload, the forms the tests search
                    // for. Device configuration adds the parameter name and its values joined by
                    // semicolons.
                    input.NewMeasureDataEvent += (o, m) => events.Measurements.Enqueue(m.Sender.SerialNumber + " " + m.MeasureData);
                    ((InputBase)input).LastMeasureDataEvent += (o, m) => events.LastMeasurements.Enqueue(m.Sender.SerialNumber + " " + m.MeasureData);
                    input.UpdatedDeviceConfigEvent += (o, c) => events.DeviceConfig.Enqueue(c.SerialNumber + " " + c.Parameter + " " + string.Join(";", c.Value));
                }
            };
            plugin.LoadPlugin();
            return plugin;
        }

        public void Dispose()
        {
            // The plug-in is unloaded before the lists are cleared and the dongle is stopped, and
            // the temporary folder is deleted last.
            Plugin.UnloadPlugin();
            Database.Instance.InputList.Clear();
            Database.Instance.OutputList.Clear();
            Dongle.Dispose();
            Directory.Delete(ConfigDir, true);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _f;
        private readonly BlueDatReceiver _receiver;

        public ServiceTests(ServiceFixture fixture)
        {
            _f = fixture;
            _receiver = fixture.Receiver;
        }

        /// <summary>
        /// Contains searches everything queued since the fixture started, so text from an earlier
        /// test also matches.
        /// </summary>
        private bool WaitMeasurement(string text, int milliseconds = 10000)
        {
            return Wait.Until(() => _f.Measurements.Contains(text), milliseconds);
        }

        [Fact]
        public void B1_SavedSettingsLoadTheSameDevices()
        {
            // Non-default settings on T3, T4 and R give the reload below more to compare than the
            // device list.
            _receiver.SetDeviceConfigParameter(T3, "ParserProtocol", new[] { "Sim Caliper" });
            _receiver.SetDeviceConfigParameter(T3, "ActiveProtocolValues", new[] { "Value", "Time" });
            _receiver.SetDeviceConfigParameter(T4, "toggleRelation", new[] { _f.Output.Id });
            _receiver.SetDeviceConfigParameter(R, "RequestedDevices", new[] { T1 });
            _f.Plugin.SavePluginSettings();

            // The first plug-in loads and unloads the saved file with no handler attached. The
            // test expects the second one, with a handler, to announce its inputs exactly once.
            var unwatched = new BlueDatPlugin();
            unwatched.LoadPluginSettings();
            unwatched.UnloadPlugin();
            var loaded = new BlueDatPlugin();
            var announced = 0;
            loaded.UpdatedInputs += (s, e) => announced++;
            loaded.LoadPluginSettings();
            try
            {
                Assert.Equal(1, announced);
                var receiver = (BlueDatReceiver)loaded.Inputs[_receiver.Id];
                Assert.Equal(_receiver.StoredDevices.Keys.OrderBy(k => k), receiver.StoredDevices.Keys.OrderBy(k => k));
                var t3 = (BlueDatMeasurementDevice)receiver.StoredDevices[T3];
                Assert.Equal(new[] { "Sim Caliper" }, t3.GetParameter("ParserProtocol"));
                Assert.Equal(new[] { "Value", "Time" }, t3.GetParameter("ActiveProtocolValues"));
                Assert.Equal(_receiver.StoredDevices[T3].Name, t3.Name);
                // ReadData.Handle must come back unchanged after the save-and-load round trip.
                Assert.Equal(((BlueDatMeasurementDevice)_receiver.StoredDevices[T3]).ReadData.Handle, t3.ReadData.Handle);
                Assert.Equal(new[] { _f.Output.Id }, receiver.StoredDevices[T4].GetParameter("Relations"));
                Assert.Equal(new[] { T1 }, ((BlueDatRequestDevice)receiver.StoredDevices[R]).RequestedDevices);
            }
            finally
            {
                loaded.UnloadPlugin();
                // toggleRelation flips the relation, so sending it again takes the output off T4
                // for the tests that follow.
                _receiver.SetDeviceConfigParameter(T4, "toggleRelation", new[] { _f.Output.Id });
            }
        }

        [Fact]
        public void B1_RequestServiceAtTheEndOfTheAdvertisementIsFound()
        {
            var advertisement = new byte[] { 0x02, 0x01, 0x06, 0x11, 0x07, 0xFC, 0xEA, 0x1D, 0x6D, 0x6E, 0xB6, 0xC8, 0x82, 0x6C, 0x47, 0x4C, 0x97, 0x2E, 0x6C, 0xC5, 0x0D };
            // The pattern is every byte from index five on, so this checks a match that ends
            // exactly at the array's last byte.
            Assert.True(BlueDatHelper.ContainsSqeuence(advertisement, advertisement.Skip(5).ToArray()));
        }

        [Fact]
        public void B3_ChangeIsSavedTwoSecondsLater()
        {
            var file = _f.ConfigDir + "plugins/blue-DAT-Config.xml";
            var name = "Saved " + Guid.NewGuid().ToString("N");
            _receiver.SetDeviceConfigParameter(T2, "Name", new[] { name });
            // The six-second wait covers the delayed save the test name describes plus polling.
            Assert.True(Wait.Until(() => File.Exists(file) && File.ReadAllText(file).Contains(name), 6000));
        }

        [Fact]
        public void B4_ReceiverConfigurationIsAppliedAndReported()
        {
            // id reports the dongle's address, and portName reports the link name given to
            // StandIn.
            Assert.Equal(new[] { DongleAddress }, _receiver.GetInputConfigParameter("id"));
            Assert.Equal(new[] { _f.Dongle.LinkName }, _receiver.GetInputConfigParameter("portName"));
            Assert.Equal(new[] { "False" }, _receiver.GetInputConfigParameter("hasError"));
            _receiver.SetInputConfigParameter("Name", new[] { "Bench" });
            Assert.Equal(new[] { "Bench" }, _receiver.GetInputConfigParameter("Name"));
            Assert.Contains(_receiver.GetDeviceList("stored"), d => d.SerialNumber == T1 && d.DeviceType == "TYPE01");
            // Empty because the fixture's pairing moved every new device to stored.
            Assert.Empty(_receiver.GetDeviceList("new"));
            // Unknown names and read-only ones such as hasError raise
            // InvalidConfigParameterException and leave the value as it was. A known name with a
            // bad value raises InvalidValueException instead.
            Assert.Throws<InvalidConfigParameterException>(() => _receiver.SetInputConfigParameter("NoSuchParameter", new[] { "1" }));
            Assert.Throws<InvalidConfigParameterException>(() => _receiver.SetInputConfigParameter("hasError", new[] { "True" }));
            Assert.Equal(new[] { "False" }, _receiver.GetInputConfigParameter("hasError"));
            Assert.Throws<InvalidValueException>(() => _receiver.SetInputConfigParameter("isActive", new[] { "maybe" }));
            Assert.Throws<InvalidValueException>(() => _receiver.SetInputConfigParameter("Request", new[] { "4" }));
            Assert.Throws<InvalidConfigParameterException>(() => _receiver.GetDeviceList("all"));
        }

        [Fact]
        public void B5_DeviceConfigurationIsAppliedOnTheDevice()
        {
            var mark = _f.Dongle.Mark();
            _receiver.SetDeviceConfigParameter(T1, "SwitchOffTime", new[] { "60000" });
            // 60000 is 0x0000EA60, written little-endian as 60-EA-00-00. The getter then returns
            // the value at index 1.
            Assert.True(_f.Dongle.WaitPrinted(T1 + " WRITE SwitchOffTime = 60-EA-00-00", mark));
            Assert.Equal("60000", _receiver.GetDeviceConfigParameter(T1, "SwitchOffTime")[1]);
            // The change also raises UpdatedDeviceConfigEvent, which the fixture's DeviceConfig
            // queue records.
            Assert.True(Wait.Until(() => _f.DeviceConfig.Contains(T1 + " SwitchOffTime 60000")));
            _receiver.SetDeviceConfigParameter(T1, "Name", new[] { "Caliper" });
            Assert.Equal(new[] { "Caliper" }, _receiver.GetDeviceConfigParameter(T1, "Name"));
            Assert.Equal(new[] { "True" }, _receiver.GetDeviceConfigParameter(T1, "Connected"));
            // The serial has the usual form but was never paired, so it is rejected by serial.
            Assert.Throws<InvalidSerialNumberException>(() => _receiver.SetDeviceConfigParameter("0007800A1BFF", "Name", new[] { "x" }));
            Assert.Throws<InvalidConfigParameterException>(() => _receiver.SetDeviceConfigParameter(T1, "NoSuchParameter", new[] { "x" }));
            Assert.Throws<InvalidValueException>(() => _receiver.SetDeviceConfigParameter(T1, "Request", new[] { "9" }));
        }

        [Fact]
        public void B6_ProtocolSplitsPackagesIntoValues()
        {
            _receiver.SetDeviceConfigParameter(T3, "ParserProtocol", new[] { "Sim Caliper" });
            _receiver.SetDeviceConfigParameter(T3, "ActiveProtocolValues", new[] { "Value", "Time" });
            var before = _f.Measurements.Count;
            // In this verbatim string, \r is sent as backslash and r. The test expects the dongle
            // to deliver each one as the carriage return that ends a package.
            _f.Dongle.Send(@"value " + T3 + @" V1234;T86400\rV99;T0\r");
            Assert.True(WaitMeasurement(T3 + " 01.01.1970 00:00:00"));
            // Substring(13) drops the 12-digit serial and the space. V1234 becomes 12.34 and V99
            // becomes .99. T86400 is one day after the Unix epoch, and T0 is the epoch itself.
            Assert.Equal(new[] { "12.34", "02.01.1970 00:00:00", ".99", "01.01.1970 00:00:00" },
                _f.Measurements.Skip(before).Where(m => m.StartsWith(T3)).Select(m => m.Substring(13)).ToArray());

            // With protocol None, the text is reported unparsed.
            _receiver.SetDeviceConfigParameter(T3, "ParserProtocol", new[] { "None" });
            _f.Dongle.Send(@"value " + T3 + @" raw text");
            Assert.True(WaitMeasurement(T3 + " raw text"));
        }

        [Fact]
        public void B7_RequestTransmitterAsksItsRequestedDevices()
        {
            _receiver.SetDeviceConfigParameter(R, "RequestedDevices", new[] { T1 });
            var mark = _f.Dongle.Mark();
            // After press is sent for R, only T1 should be asked, with LED 0. Its value V01 then
            // arrives as a measurement.
            _f.Dongle.Send("press " + R);
            Assert.True(_f.Dongle.WaitPrinted(T1 + " REQUEST LED 0", mark));
            Assert.True(WaitMeasurement(T1 + " V01"));
            // T2 is connected but not in RequestedDevices, so no request may reach it.
            Assert.False(_f.Dongle.Printed(T2 + " REQUEST", mark));
        }

        [Fact]
        public void B8_RequestAllAsksEveryConnectedTransmitter()
        {
            var mark = _f.Dongle.Mark();
            // In the dongle's output, responseMode.None shows as LED 0 and Red as LED 2.
            Database.Instance.RequestAllMeasurements(EventResponseData.responseMode.None);
            Assert.True(_f.Dongle.WaitPrinted(T1 + " REQUEST LED 0", mark));
            Assert.True(_f.Dongle.WaitPrinted(T2 + " REQUEST LED 0", mark));
            mark = _f.Dongle.Mark();
            Database.Instance.RequestMeasurements(new[] { _receiver.Id }, EventResponseData.responseMode.Red);
            Assert.True(_f.Dongle.WaitPrinted(T1 + " REQUEST LED 2", mark));
            // An unknown input id is rejected rather than skipped.
            Assert.Throws<InvalidIdException>(() => Database.Instance.RequestMeasurements(new[] { "NoSuchInput" }, EventResponseData.responseMode.None));
        }

        [Fact]
        public void B9_ManualInputGoesToTheTransmittersUart()
        {
            var mark = _f.Dongle.Mark();
            // The 24-character text is expected to go out to each connected transmitter as a
            // 20-character chunk followed by the remaining 4.
            _receiver.SetInputConfigParameter("ManualInput", new[] { "0123456789abcdefghijKLMN" });
            Assert.True(_f.Dongle.WaitPrinted(T1 + " UART 0123456789abcdefghij", mark));
            Assert.True(_f.Dongle.WaitPrinted(T1 + " UART KLMN", mark));
            Assert.True(_f.Dongle.WaitPrinted(T2 + " UART 0123456789abcdefghij", mark));
        }

        [Fact]
        public void B10_ValuesAreRoutedToTheRelatedOutputs()
        {
            // The relation makes the output receive T1's values, and ReactPlugin lets that output
            // pick the acknowledgement. AutoResponse RED is expected back as ACK LED 2.
            _receiver.SetDeviceConfigParameter(T1, "toggleRelation", new[] { _f.Output.Id });
            _receiver.SetDeviceConfigParameter(T1, "ReactPlugin", new[] { _f.Output.Id });
            _f.Output.SetOutputConfigParameter("AutoResponse", new[] { "RED" });
            try
            {
                var mark = _f.Dongle.Mark();
                _f.Dongle.Send("value " + T1 + " routed");
                Assert.True(Wait.Until(() => _f.Output.Received.Contains(T1 + " routed")));
                Assert.True(_f.Dongle.WaitPrinted(T1 + " ACK LED 2", mark));
                Assert.Throws<InvalidValueException>(() => _f.Output.SetOutputConfigParameter("AutoResponse", new[] { "PURPLE" }));
                Assert.Throws<InvalidValueException>(() => _f.Output.SetOutputConfigParameter("AutoResponse", new[] { "7" }));
                Assert.Throws<InvalidConfigParameterException>(() => _f.Output.SetOutputConfigParameter("NoSuchParameter", new[] { "1" }));
                Assert.Throws<InvalidConfigParameterException>(() => _f.Output.SetOutputConfigParameter("hasError", new[] { "True" }));
                // The number 2 is accepted and reported by its name RED, while 7 was rejected
                // above.
                _f.Output.SetOutputConfigParameter("AutoResponse", new[] { "2" });
                Assert.Equal(new[] { "RED" }, _f.Output.GetOutputConfigParameter("AutoResponse"));

                // With OnlyRequestedMeasurements on, an unrequested value from T2 is acknowledged
                // with LED 0. It only raises LastMeasureDataEvent, with an empty payload as the
                // expected text shows, and never reaches NewMeasureDataEvent.
                Database.Instance.OnlyRequestedMeasurements = true;
                mark = _f.Dongle.Mark();
                _f.Dongle.Send("value " + T2 + " unrequested");
                Assert.True(_f.Dongle.WaitPrinted(T2 + " ACK LED 0", mark));
                Assert.True(Wait.Until(() => _f.LastMeasurements.Contains(T2 + " ")));
                Assert.DoesNotContain(T2 + " unrequested", _f.Measurements);
            }
            finally
            {
                // Restores shared state: T1 loses its ReactPlugin and, through a second toggle,
                // its relation.
                Database.Instance.OnlyRequestedMeasurements = false;
                _f.Output.SetOutputConfigParameter("AutoResponse", new[] { "OFF" });
                _receiver.SetDeviceConfigParameter(T1, "ReactPlugin", new[] { "" });
                _receiver.SetDeviceConfigParameter(T1, "toggleRelation", new[] { _f.Output.Id });
            }
        }

        [Fact]
        public void B10_IdleDeviceIsSwitchedOffAfterTheTimeout()
        {
            Database.Instance.AutoDisableDevices = true;
            Database.Instance.AutoDisableDevicesTimeout = 1;
            try
            {
                ((BlueDatMeasurementDevice)_receiver.StoredDevices[T4]).RestartAutoDisableTimer();
                Assert.True(Wait.Until(() => _f.DeviceConfig.Contains(T4 + " isActive False"), 90000));
                Assert.False(_receiver.StoredDevices[T4].IsActive);
            }
            finally
            {
                Database.Instance.AutoDisableDevices = false;
                // Restores 30 as the value in place for the other tests.
                Database.Instance.AutoDisableDevicesTimeout = 30;
            }
        }
    }

    /// <summary>
    /// The plug-in started without saved settings, and unloaded.
    /// </summary>
    public class ServiceStartTests
    {
        [Fact]
        public void B2_B12_NewReceiverForTheDongleAndUnload()
        {
            // The test uses its own folder with no saved settings and a dongle under a different
            // link name, and expects the plug-in to create a receiver for it anyway.
            var configDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(configDir + "plugins");
            using (var dongle = new StandIn(new[] { T1 }, null, "usb-Other_Dongle-if00"))
            {
                var plugin = ServiceFixture.Start(configDir, null);
                try
                {
                    Assert.True(Wait.Until(() => plugin.Inputs.Values.Any(i => i.GetInputConfigParameter("id")[0] == DongleAddress)));
                    // The new receiver is expected under id BlueDat_0000, active without
                    // configuration, and registered by Start in the shared InputList.
                    var receiver = plugin.Inputs["BlueDat_0000"];
                    Assert.True(receiver.IsActive);
                    Assert.Same(receiver, Database.Instance.InputList["BlueDat_0000"]);

                    receiver.SetDeviceConfigParameter(T1, "add", new string[0]);
                    Assert.True(Wait.Until(() => receiver.StoredDevices[T1].Connected, 30000));
                    var mark = dongle.Mark();
                    // Unloading must disconnect every paired transmitter, seen as the dongle
                    // printing T1 disconnected. The UnloadPlugin in finally then runs on a plug-in
                    // that is already unloaded.
                    plugin.UnloadPlugin();
                    Assert.True(dongle.WaitPrinted(T1 + " disconnected", mark));
                    Assert.False(receiver.StoredDevices[T1].Connected);
                }
                finally
                {
                    plugin.UnloadPlugin();
                    Database.Instance.InputList.Clear();
                    Directory.Delete(configDir, true);
                }
            }
        }
    }
}
