/*
 * Event arguments for a configuration change, built through three chained constructors that each
 * add one argument. Id and Parameter must be non-null and non-empty; without further arguments
 * SerialNumber is empty and Value holds one empty string. The longer constructors replace Value,
 * which must not be null, and set a non-empty SerialNumber for device-level changes.
 */
using System;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    public class EventUpdatedConfig : EventArgs
    {
        static private Logger _logger = LogManager.GetLogger();

        // config data
        public string Parameter { get; private set; }

        public string SerialNumber { get; private set; }

        // Inputplugin ID
        public string Id { get; private set; }

        public string[] Value { get; private set; }

        // Constructor
        public EventUpdatedConfig(string id, string parameter)
        {
            _logger.Trace("EventUpdatedConfig Construktor(ID: {0}, Parameter : {1})", id, parameter);

            // Null arguments give ArgumentNullException and empty ones ArgumentException, each
            // logged first.
            if (id != null && parameter != null)
            {
                if (id.Equals(string.Empty) || parameter.Equals(string.Empty))
                {                   
                    _logger.Error("EventUpdatedConfig Argument Exception(ID: {0}, Parameter : {1})", id, parameter);
                    throw new ArgumentException();
                }


                Id = id;
                Parameter = parameter;
                SerialNumber = "";

                Value = new string[] { "" };

            }
            else
            {
                _logger.Error("EventUpdatedConfig Null Exception(ID: {0}, Parameter : {1})", id, parameter);
                throw new ArgumentNullException();

            }
        }

        /// <summary>
        /// The shorter constructor runs first, so its checks come before the value check; Database
        /// passes an empty array here together with the parameter all.
        /// </summary>
        public EventUpdatedConfig(string id, string parameter, string[] value) : this(id, parameter)
        {
            _logger.Trace("EventUpdatedConfig Construktor(ID: {0}, Parameter : {1}, Value: {2})", Id, parameter, value);

            if(value != null) { 
                Value = value;
            }
            else
            {
                _logger.Error("EventUpdatedConfig Null Exception(ID: {0}, Parameter : {1}, Value: {2})", Id, parameter, value);
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Checks follow the chain order: with id Main, serial number empty, parameter x and a null
        /// value, the null value throws before the empty serial number is examined.
        /// </summary>
        public EventUpdatedConfig(string id, string serialNumber, string parameter, string[] value) : this(id, parameter, value)
        {
            _logger.Trace("EventUpdatedConfig Construktor(ID: {0}, SerialNumber: {1}, Parameter : {2}, Value: {3})", Id, serialNumber, parameter, value);

            if (serialNumber != null)
            {
                if (serialNumber.Equals(string.Empty))
                {
                    _logger.Error("EventUpdatedConfig Argument Exception(ID: {0}, SerialNumber: {1}, Parameter : {2}, Value: {3})", Id, serialNumber, parameter, value);
                    throw new ArgumentException();
                }

                SerialNumber = serialNumber;
            }
            else
            {
                _logger.Error("EventUpdatedConfig Null Exception(ID: {0}, SerialNumber: {1}, Parameter : {2}, Value: {3})", Id, serialNumber, parameter, value);
                throw new ArgumentNullException("SerialNumber is null");

            }
        }
    }
}
