/*
 * Tracks which COM port names the system exposes and notifies listeners when that set changes. The
 * constructor takes an initial snapshot from WMI plug-and-play entities, then starts two WMI
 * watchers, one for device arrival and one for removal. Each device event triggers a fresh scan
 * that is compared with the snapshot, and only a differing result replaces it and raises
 * PortsChanged. One lock object serializes scans and comparisons, and CleanUp, also run by the
 * finalizer, stops both watchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Utils;

namespace USBClassLibrary
{
    public class SerialPortsChangedArgs : EventArgs
    {
        private readonly SerialPortService.EventType _eventType;
        private readonly string[] _serialPorts;

        public string[] SerialPorts
        {
            get { return _serialPorts; }
        }

        public SerialPortService.EventType EventType
        {
            get { return _eventType; }
        }

        public SerialPortsChangedArgs(SerialPortService.EventType eventType, string[] serialPorts)
        {
            _eventType = eventType;
            _serialPorts = serialPorts;
        }
    }

    public class SerialPortService
    {
        private object _serial_ports_key = new object();
        private string[] _serial_ports;

        private ManagementEventWatcher arrival;
        private ManagementEventWatcher removal;

        public enum EventType
        {
            Insertion,
            Removal
        }

        public event EventHandler<SerialPortsChangedArgs> PortsChanged;

        public SerialPortService()
        {
            // The snapshot has to exist before the watchers start, because their handlers compare
            // new scans against it.
            _serial_ports = GetAvailableSerialPorts();
            MonitorDeviceChanges();
        }

        ~SerialPortService()
        {
            CleanUp();
        }

        public void CleanUp()
        {
            // Either watcher can still be null if MonitorDeviceChanges failed before creating it.
            if (arrival != null) arrival.Stop();
            if (removal != null) removal.Stop();
        }

        public string[] GetAvailableSerialPorts()
        {
            string[] serial_port_names = new string[] { };         

            // TryEnter does not wait, so if another thread holds the lock this returns an empty
            // array without scanning. The same thread may re-enter, which lets
            // RaisePortsChangedIfNecessary call this while it holds the lock.
            if (Monitor.TryEnter(_serial_ports_key))
            {
                try
                {
                    // NOT 100% perfect, BUT yet it is the best I have found so far...
                    var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4D36E978-E325-11CE-BFC1-08002BE10318}\"");
                    var ports = new List<string>();
                    foreach (ManagementObject port in searcher.Get())
                    {
                        // Only the first COM number in the caption is kept, so a caption ending in
                        // (COM7) yields COM7, and devices whose caption has no such number are
                        // left out.
                        var match = Regex.Match(port["Caption"].ToString(), @"COM\d+");
                        if (match.Success)
                        {
                            ports.Add(match.Value);
                        }
                    }
                    serial_port_names = ports.ToArray();
                }
                finally
                {
                    Monitor.Exit(_serial_ports_key);
                }
            }
            return serial_port_names;
        }

        private void MonitorDeviceChanges()
        {
            try
            {
                // Win32_DeviceChangeEvent reports arrival as EventType 2 and removal as 3, and
                // these fire for any device, not only serial ports.
                var ins_query = new WqlEventQuery(string.Format("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = {0}", 2));
                var rem_query = new WqlEventQuery(string.Format("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = {0}", 3));

                arrival = new ManagementEventWatcher(ins_query);
                removal = new ManagementEventWatcher(rem_query);

                arrival.EventArrived += (o, args) => RaisePortsChangedIfNecessary(EventType.Insertion);
                removal.EventArrived += (sender, eventArgs) => RaisePortsChangedIfNecessary(EventType.Removal);

                //Start listening for events
                arrival.Start();
                removal.Start();
            }
            catch (ManagementException err)
            {
                Utils.ExceptionUtils.ReportProblem(err);
            }
        }

        private void RaisePortsChangedIfNecessary(EventType eventType)
        {
            if (Monitor.TryEnter(_serial_ports_key))
            {
                try
                {
                    var availableSerialPorts = GetAvailableSerialPorts();
                    // The comparison is order-sensitive, so the same ports in another order also
                    // count as a change. With snapshot {COM3, COM4} and rescan {COM3}, the
                    // snapshot is replaced and Removal is raised with {COM3}. Inserting a device
                    // without a COM port raises nothing.
                    if (!_serial_ports.SequenceEqual(availableSerialPorts))
                    {
                        _serial_ports = availableSerialPorts;
                        PortsChanged.SafeInvoke(null, new SerialPortsChangedArgs(eventType, _serial_ports));
                    }
                }
                finally
                {
                    Monitor.Exit(_serial_ports_key);
                }
            }
        }
    }
}
