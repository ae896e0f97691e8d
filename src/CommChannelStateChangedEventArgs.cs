/*
 * Event data for a communication channel connecting or disconnecting, stamped with the local time
 * it was created so that listeners can tell how long a connection has lasted.
 */
using System;


namespace USBClassLibrary
{
    public class CommChannelStateChangedEventArgs : EventArgs
    {
        private bool _is_connected;
        public bool is_connected
        {
            get
            {
                return _is_connected;
            }
        }

        public System.TimeSpan time_since_event
        {
            get
            {
                System.TimeSpan tspan_since;
                // Elapsed time is only measured for a connect event, so a disconnect event created
                // 5 s ago still reports 00:00:00.
                if (is_connected)
                    tspan_since = DateTime.Now - state_change_time;
                else
                    tspan_since = new TimeSpan(0, 0, 0);
                return tspan_since;
            }
        }

        public DateTime state_change_time = DateTime.Now;

        public CommChannelStateChangedEventArgs(Boolean connected)
        {           
            _is_connected = connected;            
        }        
    }
}
