/*
 * Exception that records which parameter and value were rejected, for which id and, optionally,
 * which device serial number, and builds a message naming them.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public class InvalidValueException : Exception
    {
        public string Id { get; private set; }
        public string Serialnumber { get; private set; }
        public string Parameter { get; private set; }
        public string[] Value { get; private set; }

        public InvalidValueException(string id, string serialnumber, string parameter, string[] value)
            : base(string.Format(@"Invalid value for parameter ""{0}"" for device ""{1}"" in ""{2}""", parameter, serialnumber, id))
        {
            this.Id = id;
            this.Serialnumber = serialnumber;
            this.Parameter = parameter;
            this.Value = value;
        }

        public InvalidValueException(string id, string parameter, string[] value)
            : base(string.Format(@"Invalid value for parameter ""{0}"" in ""{1}""", parameter, id))
        {
            this.Id = id;
            // This constructor stores an empty string rather than null, so callers can read
            // Serialnumber without a null check.
            this.Serialnumber = string.Empty;
            this.Parameter = parameter;
            this.Value = value;
        }
    }
}
