/*
 * Wraps one measurement string and the device that sent it as event arguments. The constructor
 * logs its inputs and refuses to build an instance when either one is null. RemoveMeasureData
 * later blanks the string but keeps the sender.
 */
using System;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Datenstruktur für Event
    /// </summary>
    public class EventMeasureData : EventArgs
    {

        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Messwerte
        /// </summary>
        public string MeasureData { get; private set; }
      
        /// <summary>
        /// Sendendes Messgerät
        /// </summary>
        public MeasurementDevice Sender { get; private set; }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="sender">Gerät</param>
        /// <param name="measureData">Messwerte</param>
        /// <exception cref="ArgumentNullException">Kein Parameter darf null sein.</exception>
        public EventMeasureData(MeasurementDevice sender, string measureData)
        {
            _logger.Trace("EventMeasureData Construktor(Serialnumber: {0}, DeviceName: {1}, MeasureData: {2})", sender, measureData);
            // Both values are checked before either is assigned, so an instance never holds a null
            // sender or null data.
            if (sender != null && measureData != null) 
            {
                this.Sender = sender;
                this.MeasureData = measureData;
            } 
            else
            {
                _logger.Error("EventResponseData Argument Exception( SerialNumber: {0}, DeviceName : {1}, MeasureData: {2})", sender, measureData);
                throw new ArgumentNullException("Ein Wert enspricht Null");    
            }
        }

        /// <summary>
        /// InputBase.NewMeasureData calls this when only requested measurements count and this one
        /// was not requested. The data is then empty, not null, when LastMeasureDataEvent fires.
        /// </summary>
        public void RemoveMeasureData()
        {
            this.MeasureData = "";
        }
    }
}
