// Stand-in for System.Management, Windows' WMI service (Mono's System.Management throws NotImplementedException): only
// what USBClassLibrary calls. Queries of Win32_PnPEntity, with an optional WHERE Property = "value", are answered from
// the stand-in device table, which the stand-in USB device (UsbDevice.cs) fills; Win32_DeviceChangeEvent watchers of
// an EventType (2 arrival, 3 removal) are raised by that device, on a pool thread as WMI does.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string property_name]
        {
            get
            {
                object value;
                _properties.TryGetValue(property_name, out value);
                return value;
            }
        }
    }

    public class ManagementObjectSearcher
    {
        // The stand-in device table: the Win32_PnPEntity rows of the devices plugged now
        internal static readonly List<ManagementObject> pnp_entities = new List<ManagementObject>();

        private readonly string _query;

        public ManagementObjectSearcher(string scope, string query)
        {
            _query = query;
        }

        public List<ManagementObject> Get()
        {
            Match match = Regex.Match(_query, @"^SELECT \* FROM Win32_PnPEntity(?: WHERE (\w+) ?= ?""([^""]*)"")?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + _query);
            }
            lock (pnp_entities)
            {
                return pnp_entities.Where(row => !match.Groups[1].Success
                    || string.Equals(Convert.ToString(row[match.Groups[1].Value]), match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }
    }

    public class WqlEventQuery
    {
        public string QueryString { get; private set; }

        public WqlEventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private static readonly List<ManagementEventWatcher> _started = new List<ManagementEventWatcher>();

        private readonly int _event_type;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Match match = Regex.Match(query.QueryString, @"^SELECT \* FROM Win32_DeviceChangeEvent WHERE EventType = (\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query.QueryString);
            }
            _event_type = int.Parse(match.Groups[1].Value);
        }

        public void Start()
        {
            lock (_started) _started.Add(this);
        }

        public void Stop()
        {
            lock (_started) _started.Remove(this);
        }

        // A Win32_DeviceChangeEvent of that type, for each started watcher of it
        internal static void RaiseDeviceChange(int event_type)
        {
            lock (_started)
            {
                foreach (ManagementEventWatcher watcher in _started.Where(w => w._event_type == event_type))
                {
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        EventArrivedEventHandler handler = watcher.EventArrived;
                        if (handler != null) handler(watcher, new EventArrivedEventArgs());
                    });
                }
            }
        }
    }
}
