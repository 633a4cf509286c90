/*
 * Event arguments carrying no data; the event alone signals.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public class EventRequestData : EventArgs
    {
        public EventRequestData()
        {

        }
    }
}
