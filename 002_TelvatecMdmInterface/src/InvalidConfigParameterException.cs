using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// <para xml:lang="de">Datenstruktur für die Exception einer ungültigen Config Parameter.</para>
    /// </summary>
    public class InvalidConfigParameterException : Exception
    {
        /// <summary> Eine Property um die InputID auszulesen.  </summary>
        public string Id { get; private set; }
        /// <summary> Eine Property um die Seriennumer auszulesen. </summary> 
        public string Serialnumber { get; private set; }
        /// <summary> Eine Property um den ungültigen Parameter auszulesen. </summary> 
        public string Parameter { get; private set; }

        /// <summary> Konstruktor  </summary>
        /// <param name="id">ID des Inputs</param>
        /// <param name="serialnumber">Die Seriennummer</param>
        /// <param name="parameter">Der Unbekannte Parameter</param>
        public InvalidConfigParameterException(string id, string serialnumber, string parameter)
            : base(string.Format("Invalid parameter: \"{0}\" for \"{1}\" in \"{2}\"", parameter,serialnumber, id))
        {
            // Serialnumber keeps whatever the caller passed, including null.
            this.Id = id;
            this.Serialnumber = serialnumber;
            this.Parameter = parameter;
        }

         /// <summary> Konstruktor  </summary>
        /// <param name="id">ID des Inputs</param>
        /// <param name="parameter">Der Unbekannte Parameter</param>
        public InvalidConfigParameterException(string id, string parameter)
            : base(string.Format("Invalid parameter: \"{0}\" for \"{1}\"", parameter, id))
        {
            this.Id = id;
            // Without a serial number the property is an empty string, not null.
            this.Serialnumber = string.Empty;
            this.Parameter = parameter;
        }
    }
}
