/*
 * Event arguments telling whether search mode was switched on or off, fixed at construction.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public class EventSearchModeChanged : EventArgs
    {
        public bool SearchModeEnabled { get; private set; }

        public EventSearchModeChanged(bool searchModeEnabled)
        {
            SearchModeEnabled = searchModeEnabled;
        }
    }
}
