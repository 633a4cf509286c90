using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// <para xml:lang="de">Datenstruktur für die Exception einer ungültigen Seriennummer.</para>
    /// </summary>
    public class InvalidSerialNumberException : Exception
    {
        /// <summary> Eine Property um die InputID auszulesen.  </summary>
        public string Id { get; private set; }
        /// <summary> Eine Property um die ungültige Seriennumer auszulesen. </summary> 
        public string Serialnumber { get; private set; }

        /// <summary> Konstruktor  </summary>
        /// <param name="id">ID des Inputs</param>
        /// <param name="serialnumber">Die ungültige Seriennummer</param>
        public InvalidSerialNumberException(string id, string serialnumber)
            : base(string.Format("Invalid serialnumber: \"{0}\" for \"{1}\" : ", serialnumber , id))
        {
            // Both values are stored as passed. The message includes them in quotes.
            this.Id = id;
            this.Serialnumber = serialnumber;
        }
    }
}
