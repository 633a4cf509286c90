/*
 * Drives BlueDAT end to end against a StandIn dongle. Recorder turns the IBlueDATEvents callbacks
 * into strings such as "transmitter <serial> 0" for tests to wait on, and Mark with Printed or
 * WaitPrinted checks the dongle's output since a point. BlueDatTests share one BlueDatFixture, so
 * transmitters paired at set-up stay paired across tests, and each test that takes one out of
 * range brings it back and waits for it. By the asserts, receiver state 0 means found and 1 lost.
 * Transmitter state 0 means connected, 1 out of range or shut down, and 2 follows a settings
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Telvatec.Mdm.BlueDatInterface;
using Xunit;
using static Telvatec.Tests.StandIn;

namespace Telvatec.Tests
{
    public class Recorder : IBlueDATEvents
    {
        /// <summary>
        /// Concurrent, because WaitFor polls it while callbacks add to it.
        /// </summary>
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

        public void NewMeasurementValue(string serialnumber, string measurmentValue)
        {
            Events.Enqueue("value " + serialnumber + " " + measurmentValue);
        }

        public void TransmitterStateChanged(string serialnumber, int state)
        {
            Events.Enqueue("transmitter " + serialnumber + " " + state);
        }

        public void ReceiverStateChanged(int state)
        {
            Events.Enqueue("receiver " + state);
        }

        /// <summary>
        /// Matches a whole event string anywhere in the queue, so an event recorded before the call
        /// also counts; only Clear narrows it to the current test.
        /// </summary>
        public bool WaitFor(string e, int milliseconds = 15000)
        {
            return Wait.Until(() => Events.Contains(e), milliseconds);
        }

        public void Clear()
        {
            string ignored;
            while (Events.TryDequeue(out ignored)) { }
        }
    }

    /// <summary>
    /// A COM client's BlueDAT on a dongle with five measurement transmitters, T1, T2 and T4 paired.
    /// </summary>
    public sealed class BlueDatFixture : IDisposable
    {
        /// <summary>
        /// T3 and T5 are known to the dongle but left unpaired, for A3 to pair and for A2 to find
        /// in search.
        /// </summary>
        public readonly StandIn Dongle = new StandIn(new[] { T1, T2, T3, T4, T5 });
        public readonly BlueDAT BlueDat;
        public readonly Recorder Recorder = new Recorder();

        public BlueDatFixture()
        {
            BlueDat = new BlueDAT();
            // Set on the shared instance before the listener is added and any transmitter is
            // paired.
            Telvatec.Mdm.Interface.Database.Instance.OnlyRequestedMeasurements = false;
            BlueDat.AddListener(Recorder);
            // Pairing starts only once the dongle has been found.
            Assert.True(Recorder.WaitFor("receiver 0"));
            // All three are paired first, then each must report state 0 within 30 s; the serial is
            // the failure message.
            foreach (var serial in new[] { T1, T2, T4 })
                BlueDat.AddTransmitter(serial);
            foreach (var serial in new[] { T1, T2, T4 })
                Assert.True(Recorder.WaitFor("transmitter " + serial + " 0", 30000), serial);
        }

        public void Dispose()
        {
            // BlueDAT goes before the dongle, the same order A12 checks.
            BlueDat.Dispose();
            Dongle.Dispose();
        }
    }

    public class BlueDatTests : IClassFixture<BlueDatFixture>
    {
        private readonly BlueDatFixture _f;
        private readonly IBlueDAT _com;

        /// <summary>
        /// xUnit builds this class anew for every test with the same fixture, so this Clear drops
        /// events from set-up and from earlier tests.
        /// </summary>
        public BlueDatTests(BlueDatFixture fixture)
        {
            _f = fixture;
            _com = fixture.BlueDat;
            _f.Recorder.Clear();
        }

        private static ErrorCodes Error(Action call)
        {
            // Fails the test when the call does not throw; otherwise returns the code to compare.
            return Assert.Throws<BlueDATException>(call).ErrorCode;
        }

        [Fact]
        public void A2_SearchListsTheTransmittersInRange()
        {
            // T5 is unpaired, so it must show up among the new transmitters. An index equal to the
            // count is one past the end.
            _com.SearchMode = true;
            Assert.True(Wait.Until(() => Enumerable.Range(0, _com.GetNewTransmitterCount()).Any(i => _com.GetNewTransmitterSerialnumber(i) == T5), 30000));
            Assert.Equal(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, Error(() => _com.GetNewTransmitterSerialnumber(_com.GetNewTransmitterCount())));
            _com.SearchMode = false;
            // Switching search off empties the list.
            Assert.Equal(0, _com.GetNewTransmitterCount());
        }

        [Fact]
        public void A3_PairConnectsInRangeAndReportsOutOfRange()
        {
            // A lower-case serial is accepted, and the state is still reported under T3 as
            // written.
            _com.AddTransmitter(T3.ToLower());
            Assert.True(_f.Recorder.WaitFor("transmitter " + T3 + " 0", 30000));
            _f.Dongle.Send("out " + T3);
            Assert.True(_f.Recorder.WaitFor("transmitter " + T3 + " 1"));
            _f.Dongle.Send("in " + T3);
            Assert.True(_f.Recorder.WaitFor("transmitter " + T3 + " 0", 30000));
            // A ten-character serial is rejected as out of bounds, while a twelve-character
            // unknown one (A5) gives TRANSMITTER_NOT_IN_LIST.
            Assert.Equal(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, Error(() => _com.AddTransmitter("0007800A1B")));
        }

        [Fact]
        public void A4_UnpairDisconnectsAndForgets()
        {
            // The mark comes before the call, so only output after it counts.
            var mark = _f.Dongle.Mark();
            _com.RemoveTransmitter(T2);
            Assert.True(_f.Dongle.WaitPrinted(T2 + " disconnected", mark));
            // Once removed, T2 is unknown to both requests and state reads. No other test uses T2.
            Assert.Equal(ErrorCodes.TRANSMITTER_NOT_IN_LIST, Error(() => _com.RequestMeasurementValue(T2, 0)));
            Assert.Equal(ErrorCodes.TRANSMITTER_NOT_IN_LIST, Error(() => _com.GetState(T2, "Name")));
        }

        [Fact]
        public void A5_RequestGivesTheTransmittersValue()
        {
            var mark = _f.Dongle.Mark();
            _com.RequestMeasurementValue(T1, 0);
            Assert.True(_f.Recorder.WaitFor("value " + T1 + " V01"));
            // Checked without waiting, since the value has already arrived and the request went
            // out before it.
            Assert.True(_f.Dongle.Printed(T1 + " REQUEST LED 0", mark));
            // A code of 4 is rejected; 0, 1 and 2 appear as LED codes in these tests.
            Assert.Equal(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, Error(() => _com.RequestMeasurementValue(T1, 4)));
            Assert.Equal(ErrorCodes.TRANSMITTER_NOT_IN_LIST, Error(() => _com.RequestMeasurementValue("0007800A1BFF", 0)));
            // T1 has to be back and connected before the test ends, because the other tests use
            // it.
            _f.Dongle.Send("out " + T1);
            Assert.True(_f.Recorder.WaitFor("transmitter " + T1 + " 1"));
            Assert.Equal(ErrorCodes.TRANSMITTER_OFFLINE, Error(() => _com.RequestMeasurementValue(T1, 0)));
            _f.Dongle.Send("in " + T1);
            Assert.True(_f.Recorder.WaitFor("transmitter " + T1 + " 0", 30000));
        }

        [Fact]
        public void A6_ValueSentByTheTransmitterIsAnsweredGreen()
        {
            var mark = _f.Dongle.Mark();
            // A value the transmitter sends on its own must be reported and answered with LED code
            // 1 without any call.
            _f.Dongle.Send("value " + T1);
            Assert.True(_f.Recorder.WaitFor("value " + T1 + " V01"));
            Assert.True(_f.Dongle.WaitPrinted(T1 + " ACK LED 1", mark));
        }

        [Fact]
        public void A7_AcknowledgeSendsTheLedCode()
        {
            var mark = _f.Dongle.Mark();
            _com.SendAcknowledge(T1, 2);
            Assert.True(_f.Dongle.WaitPrinted(T1 + " ACK LED 2", mark));
            // A negative LED code is rejected.
            Assert.Equal(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, Error(() => _com.SendAcknowledge(T1, -1)));
        }

        [Fact]
        public void A8_ShutDownSwitchesTheTransmitterOff()
        {
            var mark = _f.Dongle.Mark();
            _com.ShutDownTransmitter(T4);
            // After shutdown the transmitter reports state 1, and a second shutdown fails as
            // offline. T4 is left off, and no other test uses it.
            Assert.True(_f.Dongle.WaitPrinted(T4 + " SHUTDOWN", mark));
            Assert.True(_f.Recorder.WaitFor("transmitter " + T4 + " 1"));
            Assert.Equal(ErrorCodes.TRANSMITTER_OFFLINE, Error(() => _com.ShutDownTransmitter(T4)));
        }

        [Fact]
        public void A9_SwitchOffTimeIsHeldInMilliseconds()
        {
            var mark = _f.Dongle.Mark();
            // 120 s becomes 120000 ms = 0x0001D4C0, written low byte first as C0-D4-01-00;
            // GetSwitchOffTime gives back 120.
            _com.SetSwitchOffTime(T1, 120);
            Assert.True(_f.Dongle.WaitPrinted(T1 + " WRITE SwitchOffTime = C0-D4-01-00", mark));
            Assert.Equal(120, _com.GetSwitchOffTime(T1));
            // T5 was never paired.
            Assert.Equal(ErrorCodes.TRANSMITTER_NOT_IN_LIST, Error(() => _com.GetSwitchOffTime(T5)));
        }

        [Fact]
        public void A10_TypeIsTheReportedAdapterType()
        {
            Assert.Equal("TYPE01", _com.GetTransmitterType(T1));
            Assert.Equal(ErrorCodes.TRANSMITTER_NOT_IN_LIST, Error(() => _com.GetTransmitterType("0007800A1BFF")));
        }

        [Fact]
        public void A11_StateIsSetAndReadOnTheDevice()
        {
            // All values come back as strings.
            Assert.Equal("87", _com.GetState(T1, "BatteryLevel"));
            Assert.Equal("True", _com.GetState(T1, "Connected"));
            _com.SetState(T1, "Name", "Caliper one");
            Assert.Equal("Caliper one", _com.GetState(T1, "Name"));
            var mark = _f.Dongle.Mark();
            // Unlike Name, EnableSwitchOff must reach the device, as byte 00 for False. Setting
            // the same value a second time must still read False.
            _com.SetState(T1, "EnableSwitchOff", "False");
            Assert.True(_f.Dongle.WaitPrinted(T1 + " WRITE EnableSwitchOff = 00", mark));
            Assert.Equal("False", _com.GetState(T1, "EnableSwitchOff"));
            _com.SetState(T1, "EnableSwitchOff", "False");
            Assert.Equal("False", _com.GetState(T1, "EnableSwitchOff"));
            _f.Dongle.Send("settings " + T1);
            // A settings message from the transmitter gives state 2.
            Assert.True(_f.Recorder.WaitFor("transmitter " + T1 + " 2"));
            // An unknown parameter name is out of bounds, whereas an unknown transmitter is
            // TRANSMITTER_NOT_IN_LIST.
            Assert.Equal(ErrorCodes.PARAMETER_OUT_OFF_BOUNDS, Error(() => _com.GetState(T1, "NoSuchParameter")));
        }
    }

    /// <summary>
    /// BlueDAT's own start and end, each with a dongle of its own.
    /// </summary>
    public class BlueDatReceiverTests
    {
        [Fact]
        public void A1_ReceiverIsFoundConnectedAndLost()
        {
            var recorder = new Recorder();
            var blueDat = new BlueDAT();
            try
            {
                blueDat.AddListener(recorder);
                // No dongle exists yet, so calls fail with RECEIVER_NOT_CONNECTED.
                Assert.Equal(ErrorCodes.RECEIVER_NOT_CONNECTED, Assert.Throws<BlueDATException>(() => blueDat.RequestMeasurementValue(T1, 0)).ErrorCode);
                using (new StandIn(new[] { T1 }))
                    Assert.True(recorder.WaitFor("receiver 0"));
                // State 1 must follow once the using block has disposed the dongle.
                Assert.True(recorder.WaitFor("receiver 1"));
            }
            finally
            {
                // Runs even if an assert fails, so this BlueDAT does not outlive the test.
                blueDat.Dispose();
            }
        }

        [Fact]
        public void A12_DisposeDisconnectsTheTransmitters()
        {
            using (var dongle = new StandIn(new[] { T1 }))
            {
                var recorder = new Recorder();
                var blueDat = new BlueDAT();
                blueDat.AddListener(recorder);
                Assert.True(recorder.WaitFor("receiver 0"));
                blueDat.AddTransmitter(T1);
                Assert.True(recorder.WaitFor("transmitter " + T1 + " 0", 30000));
                // Marked after pairing, so the connect output is not counted. The dongle is still
                // alive here, so it can print the disconnect.
                var mark = dongle.Mark();
                blueDat.Dispose();
                Assert.True(dongle.WaitPrinted(T1 + " disconnected", mark));
            }
        }
    }
}
