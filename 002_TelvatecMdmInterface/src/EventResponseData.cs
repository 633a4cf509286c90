using System;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// <para xml:lang="de">Datenstruktur für das Antwort Event.</para>
    /// </summary>
    public class EventResponseData : EventArgs
    {
        private static Logger _logger = LogManager.GetLogger();

        public string Command { get; private set; }

        /// <summary> Antwortenmöglichkeiten  </summary>
        public enum responseMode
        {
            /// <summary>
            /// The numbers are None 0, Green 1, Red 2, RedGreen 3 and Shutdown 5. No member has the
            /// value 4.
            /// </summary>
            None,
            Green,
            Red,
            RedGreen,
            Shutdown = 5
        }

        /// <summary> Antwort  </summary>
        public responseMode Answer { get; private set; }
      
        /// <summary> Seriennummer  </summary>
        public string SerialNumber { get; private set; }

        /// <summary> Antwort, das Daten Gerät seine Messung versenden soll  </summary>
        public bool RequestData { get; private set; }

        /// <summary> Aussender des Events  </summary>
        public string Sender { get; private set; }

        /// <summary> MessGerät und ColorMode  </summary>
        public MeasurementDevice DeviceBase { get; private set; }
        
        /// <summary> Konstruktor wenn Gerät schon bekannt. </summary>
        /// <param name="sender">Sender ID</param>
        /// <param name="serialNumber">Seriennummer</param>
        /// <param name="answer">Antwort, welche Farbe, Farbe+Blitzlicht</param>
        /// <param name="requestData">Soll auch eine Messung versendet werden</param>
        /// <exception cref="ArgumentNullException">keine Parameter dürfen null sein.</exception>
        /// <exception cref="ArgumentException">sender und serialnumber dürfen nicht empty sein.</exception>
        public EventResponseData(string sender, string serialNumber, responseMode answer, bool requestData)
        {
            _logger.Trace("EventResponseData Construktor(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, answer, requestData);
            if ( sender != null && serialNumber != null)
            {
                if (!sender.Equals(string.Empty) && !serialNumber.Equals(string.Empty))
                {
                    // With this constructor Command is an empty string, never null.
                    this.Command = "";
                    this.Answer = answer;
                    this.SerialNumber = serialNumber;
                    this.RequestData = requestData;
                    this.Sender = sender;
                }
                else
                {
                    _logger.Error("EventResponseData Argument Exception(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, answer, requestData);
                    throw new ArgumentException("Sender ID oder Seriennummer dürfen müssen nicht-leer sein.");    
                }
            } 
            else 
            {
                _logger.Error("EventResponseData Null Exception(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, answer, requestData);
                throw new ArgumentNullException("Kein Parameter darf null sein.");    
            }
        }


        /// <summary> Konstruktor wenn Gerät schon bekannt. </summary>
        /// <param name="sender">Sender ID</param>
        /// <param name="serialNumber">Seriennummer</param>
        /// <param name="command">Kommando was gesetzt werden soll</param>
        /// <param name="requestData">Soll Messung versendet werden</param>
        /// <exception cref="ArgumentNullException">keine Parameter dürfen null sein.</exception>
        /// <exception cref="ArgumentException">sender und serialnumber dürfen nicht empty sein.</exception>
        public EventResponseData(string sender, string serialNumber, string command, bool requestData)
        {
            _logger.Trace("EventResponseData Construktor(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, command, requestData);
            if (sender != null && serialNumber != null)
            {
                if (!sender.Equals(string.Empty) && !serialNumber.Equals(string.Empty))
                {
                    // A command event always carries the answer None.
                    this.Answer = responseMode.None;
                    this.Command = command;
                    this.SerialNumber = serialNumber;
                    this.RequestData = requestData;
                    this.Sender = sender;
                }
                else
                {
                    _logger.Error("EventResponseData Argument Exception(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, command, requestData);
                    throw new ArgumentException("Sender ID oder Seriennummer dürfen müssen nicht-leer sein.");
                }
            }
            else
            {
                _logger.Error("EventResponseData Null Exception(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", sender, serialNumber, command, requestData);
                throw new ArgumentNullException("Kein Parameter darf null sein.");
            }

        }

        /// <summary> Konstruktor einmalig für das Sender Device. </summary>
        /// <param name="sender">Sender ID</param>
        /// <param name="answer">Antwort, welche Farbe, Farbe+Blitzlicht</param>
        /// <param name="requestData">Soll auch eine Messung versendet werden</param>
        /// <param name="deviceBase">Sender Device</param>
        /// <exception cref="ArgumentNullException">keine Parameter dürfen null sein.</exception>
        /// <exception cref="ArgumentException">sender und serialnumber dürfen nicht empty sein.</exception>
        public EventResponseData(string sender, responseMode answer, bool requestData, MeasurementDevice deviceBase) : this(sender, deviceBase?.SerialNumber, answer, requestData)
        {
            if (deviceBase != null)
            {
                // DeviceBase is only set by the two constructors that take a device. In the others
                // it stays null.
                this.DeviceBase = deviceBase;
            }
            else
            {
                _logger.Error("EventResponseData Null Exception(MeasurementData: {0},  Answer : {1}, RequestData: {2})", sender, answer, requestData, deviceBase);
                throw new ArgumentNullException("deviceBase darf nicht null sein.");
            }
           
        }

        /// <summary> Konstruktor für das Sender Device bei Weiterleitung. </summary>
        /// <param name="e">Event</param>
        /// <param name="deviceBase">Sender Device</param>
        /// <exception cref="ArgumentNullException">keine Parameter dürfen null sein.</exception>
        /// <exception cref="ArgumentException">sender und serialnumber dürfen nicht empty sein.</exception>
        public EventResponseData(EventResponseData e, MeasurementDevice deviceBase):this(e?.Sender, deviceBase?.SerialNumber, e?.Answer ?? responseMode.None, e?.RequestData ?? false)
        {
            // Sender, Answer and RequestData are copied from e, and the serial number comes from
            // deviceBase. Command is not copied and ends up as an empty string.
            if (deviceBase != null)
            {
                this.DeviceBase = deviceBase;
            }
            else
            {
                _logger.Error("EventResponseData Null Exception(MeasurementData: {0}, SerialNumber: {1}, Answer : {2}, RequestData: {3})", e.Sender, e.SerialNumber, e.Answer, e.RequestData, deviceBase);
                throw new ArgumentNullException("deviceBase darf nicht null sein.");
            }
        }
    }
}
