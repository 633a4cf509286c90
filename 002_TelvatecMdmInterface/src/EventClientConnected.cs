using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Carries the new connection state of a client.
    /// </summary>
    public class EventClientConnected : EventArgs
    {
        // gibt an ob Connected true oder False ist
        public bool Connected { get; private set; }
        
        public EventClientConnected(bool connected)
        {
            Connected = connected;
        }
    }
}
