/*
 * Tracks the USB virtual serial ports of one device, identified by vendor and product ID, and
 * raises Attached when it adopts a new set of ports. The class is a Form so it can receive window
 * messages: WndProc passes them to the UsbClass handler, which raises device attach and remove
 * events. The handlers ignore other VID/PID pairs, wait up to 2000 ms (attach) or 1000 ms (remove)
 * for SerialPortService to report a recent COM port change, then call HandleAttachment or
 * HandleDettachment. Both rescan with GetAssociatedVirtualComPortsByVidPid and reconcile the
 * result with _associated_com_ports under _associated_com_ports_lock. That lock is taken with
 * TryEnter, so a scan already running on another thread makes the new one a no-op rather than
 * queueing it. Only ports that share one physical object name are kept together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Utils;

namespace USBClassLibrary
{
    /// <summary>
    /// The form instance is passed to RegisterForDeviceChange, so this object's own window handle
    /// receives the device-change notifications.
    /// </summary>
    public class UsbCommChannel : Form
    {
        // PUBLIC  At instance level

        public event Action Attached;
        /// <summary>
        /// Reads the tracked group's contains_ports flag; it does not take
        /// _associated_com_ports_lock.
        /// </summary>
        public bool is_attached
        {
            get { return _associated_com_ports.contains_ports; }
        }
        /// <summary>
        /// Returns the list object the tracked group holds; PortGroupKeepPortsByPhysicalObjectName
        /// shows that a group's serial_ports list is changed in place.
        /// </summary>
        public List<UsbVirtualComPort> virtual_serial_ports
        {
            get { return _associated_com_ports.serial_ports; }
        }
        public UsbDescription usb_description
        {
            get { return _usb_description; }
        }

        /// <summary>
        /// Applied as ReadTimeout to each SerialPortStream built in
        /// GetAssociatedVirtualComPortsByVidPid. It is a mutable field, so a new value affects only
        /// ports created after the change.
        /// </summary>
        public int SERIAL_PORT_READ_TIMEOUT_MSECS = 50;
        /// <summary>
        /// Sentinel for the first entry of the baudrates array: when present, the rate is taken
        /// from the driver's reported maximum for each port instead of from the array.
        /// </summary>
        public const int SELECT_FASTEST_BAUDRATE = -1;

        private const int SERIAL_PORT_WRITE_TIMEOUT_MSECS = 1000;
        /// <summary>
        /// Read and write buffer sizes are in bytes, 64 KiB each.
        /// </summary>
        private const int SERIAL_PORT_READ_BUFFER_SIZE = 65536;
        private const int SERIAL_PORT_WRITE_BUFFER_SIZE = 65536;

        // PRIVATE At instance level

        private UsbVirtualComPortGroup _associated_com_ports;
        /// <summary>
        /// Guards every reconciliation of _associated_com_ports. Because all takers use TryEnter, a
        /// caller that finds it held skips its work instead of waiting. Re-entry on the same thread
        /// succeeds, as in ReloadDevices calling HandleAttachment.
        /// </summary>
        private object _associated_com_ports_lock = new object();
        /// <summary>
        /// Both ticks start at construction time, so the 500 ms recent-change checks return true
        /// during the first half second of the object's life.
        /// </summary>
        private int _last_port_insertion_tick = Environment.TickCount;
        private int _last_port_removal_tick = Environment.TickCount;
        /// <summary>
        /// Index 0 is either the rate used to create ports or SELECT_FASTEST_BAUDRATE. An empty
        /// array means no ports are ever created.
        /// </summary>
        private int[] _available_baudrates;

        /// <summary>
        /// Records whether the two USB handlers are subscribed, so that pause and resume never
        /// subscribe or unsubscribe twice.
        /// </summary>
        private bool _monitoring_on;
        /// <summary>
        /// The attach handler takes _detach_lock and then _attach_lock, while the remove handler
        /// takes only _detach_lock. A removal in progress therefore blocks any attach until it
        /// finishes, and the fixed order avoids a lock cycle.
        /// </summary>
        private object _attach_lock = new object();
        private object _detach_lock = new object();

        private UsbClass _os_usb_handler;

        private UsbDescription _usb_description;
        private SerialPortService _serial_ports;

        #region Constructors

        /// <summary>
        /// Event subscriptions are made before the initial HandleAttachment, so a device that is
        /// already plugged in is picked up by that scan and later changes come through the events.
        /// </summary>
        public UsbCommChannel(UsbClass os_usb_handler, uint vendor_id, uint product_id, int[] baudrates, string FTDIDescription = "") 
        {
            // Description
            _usb_description = new UsbDescription(vendor_id, product_id, FTDIDescription);
            // The caller's array reference is stored, not copied, so changes the caller makes
            // later are seen by later scans.
            _available_baudrates = baudrates;
            _associated_com_ports = new UsbVirtualComPortGroup();

            // OS USB Events handling
            _os_usb_handler = os_usb_handler;
            _os_usb_handler.RegisterForDeviceChange(this);
            // The flag is set before subscribing so that the finalizer's unsubscribe condition
            // matches the subscription made here.
            _monitoring_on = true;
            _os_usb_handler.USBDeviceAttached += _os_usb_handler_USBDeviceAttached;
            _os_usb_handler.USBDeviceRemoved += _os_usb_handler_USBDeviceRemoved;

            // OS serial ports change events 
            _serial_ports = new SerialPortService();
            // Port change events only record timestamps; they never trigger a rescan by
            // themselves.
            _serial_ports.PortsChanged += SerialPortService_PortsChanged;

            // No outside code can hold a reference yet, so any Attached raised by this first scan
            // reaches no subscriber. Callers should check is_attached after construction.
            HandleAttachment();
        }
        ~UsbCommChannel()
        {
            // The handlers are removed only while monitoring, which mirrors PauseMonitoring.
            // Unregistering and discarding the ports happen in either case.
            if (_monitoring_on)
            {
                _os_usb_handler.USBDeviceAttached -= _os_usb_handler_USBDeviceAttached;
                _os_usb_handler.USBDeviceRemoved -= _os_usb_handler_USBDeviceRemoved;
            }
            _os_usb_handler.UnregisterFromDeviceChange(this);
            _associated_com_ports.DiscardAll();
        }
        #endregion

        #region Public methods
        public bool IsMonitoring()
        {
            return _monitoring_on;
        }
        /// <summary>
        /// Only the USB attach and remove handlers are detached. SerialPortService keeps updating
        /// the timestamps, and WndProc still forwards messages to the handler.
        /// </summary>
        public void PauseMonitoring()
        {
            if (_monitoring_on)
            {
                _monitoring_on = false;
                _os_usb_handler.USBDeviceAttached -= _os_usb_handler_USBDeviceAttached;
                _os_usb_handler.USBDeviceRemoved -= _os_usb_handler_USBDeviceRemoved;
            }
        }
        /// <summary>
        /// Changes that happened while paused were not seen, so resuming forces a full
        /// ReloadDevices after subscribing again.
        /// </summary>
        public void ResumeMonitoring()
        {
            if (!_monitoring_on)
            {
                _monitoring_on = true;
                _os_usb_handler.USBDeviceAttached += _os_usb_handler_USBDeviceAttached;
                _os_usb_handler.USBDeviceRemoved += _os_usb_handler_USBDeviceRemoved;
                ReloadDevices();
            }
        }
        /// <summary>
        /// Discards every tracked port and rescans. If another thread holds
        /// _associated_com_ports_lock, the call does nothing. The nested TryEnter inside
        /// HandleAttachment succeeds because the monitor is re-entrant.
        /// </summary>
        public void ReloadDevices()
        {
            // Will now be detected normally by the windows message.
            if (Monitor.TryEnter(_associated_com_ports_lock))
            {
                _associated_com_ports.DiscardAll();
                HandleAttachment();
                Monitor.Exit(_associated_com_ports_lock);
            }
        }
        #endregion

        #region Callback functions for events
        // Gets invoked when a serial port gets attached/removed from the system.
        private void SerialPortService_PortsChanged(object sender, SerialPortsChangedArgs e)
        {
            // Any event type other than Insertion is counted as a removal.
            if (e.EventType == SerialPortService.EventType.Insertion)
            {
                DebugUtils.Trace("UsbCommChannel - COM port inserted");
                _last_port_insertion_tick = Environment.TickCount;
            }
            else
            {
                DebugUtils.Trace("UsbCommChannel - COM port removed");
                _last_port_removal_tick = Environment.TickCount;
            }
        }
        private bool RecentSerialPortInsertionDetected()
        {
            // True when the last insertion was under 500 ms ago. For example, insertion at tick
            // 10000: a check at 10300 sees 300 and returns true, while a check at 10600 sees 600
            // and returns false.
            return OsUtils.SysTickCountGetElapsed(_last_port_insertion_tick) < 500;
        }
        private bool RecentSerialPortRemovalDetected()
        {
            return OsUtils.SysTickCountGetElapsed(_last_port_removal_tick) < 500;
        }

        /// <summary>
        /// Runs on the thread that raised the UsbClass event and may block it for up to 2000 ms
        /// while waiting.
        /// </summary>
        void _os_usb_handler_USBDeviceAttached(object sender, UsbDeviceEventArgs e)
        {
            // we listen only for events that match this channels VID/PID
            if ((e.vid == _usb_description.vid) && (e.pid == _usb_description.pid))
            {
                // The removal handler holds this lock for its whole wait and reconciliation, so an
                // attach for the same device waits until the removal has fully finished.
                lock (_detach_lock) // wait for UsbDettached event to finish prior to checking for more COM ports
                {
                    lock (_attach_lock) // make sure callbacks don't mix up causing grief
                    {
                        // Sometimes we're being called before COM ports are ready after device insertion - wait for it to be ready
                        DebugUtils.Trace("UsbCommChannel::USBDeviceAttached - waiting for COM to be ready.");

                        // The stopwatch only feeds the trace messages; it does not affect control
                        // flow.
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        int timeout_msecs = 2000;
                        // HandleAttachment runs whatever the outcome; the wait only delays it so
                        // the new COM port has a chance to appear.
                        if (Waiter.WaitForConditionWithTimeout(RecentSerialPortInsertionDetected, timeout_msecs))
                        {
                            // An elapsed time of 20 ms or less means the insertion timestamp was
                            // already within its 500 ms window when the handler started, for
                            // example a second USB event for the same plug-in.
                            if (sw.ElapsedMilliseconds > 20)
                            {
                                DebugUtils.Trace(String.Format("UsbCommChannel::USBDeviceAttached - detected new COM port. Took {0} ms.", sw.ElapsedMilliseconds));
                            }
                            else
                            {
                                DebugUtils.Trace("UsbCommChannel::USBDeviceAttached - detected COM port insertion very recently - probably another signal for same physical event, proceeding");
                            }
                        }
                        else
                        {
                            DebugUtils.Trace(String.Format("UsbCommChannel::USBDeviceAttached - failed to detect new COM port following an USB insertion after {0} ms. Trying to process anyway, we may be lucky.", sw.ElapsedMilliseconds));
                        }
                    
                        HandleAttachment();
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors the attach handler with a 1000 ms wait, and then reconciles through
        /// HandleDettachment instead.
        /// </summary>
        void _os_usb_handler_USBDeviceRemoved(object sender, UsbDeviceEventArgs e)
        {
            // we listen only for events that match this channels VID/PID
            if ((e.vid == _usb_description.vid) && (e.pid == _usb_description.pid))
            {
                lock (_detach_lock) // block future Usb Attach events until we're done - make sure we have the "right" COM ports before doing a Usb Attached cycle.
                {
                    // Let's make sure we're not responding before all ports had been given a chance to close. If the COM ports aren't removed within 1 second, will go ahead processing anyway.
                    DebugUtils.Trace("UsbCommChannel::USBDeviceDettached - waiting for COM to be removed.");

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    int timeout_msecs = 1000;
                    if (Waiter.WaitForConditionWithTimeout(RecentSerialPortRemovalDetected, timeout_msecs))
                    {
                        long tick_count_after = sw.ElapsedMilliseconds;
                        if (tick_count_after > 20)
                        {
                            DebugUtils.Trace(String.Format("UsbCommChannel::USBDeviceDettached - detected COM port deletion. Took {0} ms.", tick_count_after));
                        }
                        else
                        {
                            DebugUtils.Trace("UsbCommChannel::USBDeviceDettached - COM port deletion detected very recently - probably another signal for same physical event, proceeding");
                        }
                    }
                    else
                    {
                        DebugUtils.Trace(string.Format("UsbCommChannel::USBDeviceDettached - failed to detect COM port deletion following an USB removal after {0} ms. Trying to process anyway, we may be lucky.", sw.ElapsedMilliseconds));
                    }

                    // Called while _detach_lock is still held, so no attach can start until the
                    // removal reconciliation ends.
                    HandleDettachment();
                }
            }
        }
        #endregion Event handlers

        #region Private methods

        /// <summary>
        /// Removes in place every port whose physical_object_name differs from the one given. The
        /// index only advances when a port is kept, because RemoveAt shifts later items down. For
        /// example, [A:COM3, B:COM4, A:COM5] kept by A leaves [COM3, COM5]. It always returns true.
        /// </summary>
        private bool PortGroupKeepPortsByPhysicalObjectName(ref UsbVirtualComPortGroup ports, string physical_object_name)
        {
            int i = 0;
            while (i < ports.serial_ports.Count)
            {
                if (ports.serial_ports[i].physical_object_name != physical_object_name)
                {
                    DebugUtils.Trace(String.Format("UsbCommChannel - Discarded {0} from device {1} - We're tracking {2}", ports.serial_ports[i].name, ports.serial_ports[i].physical_object_name, physical_object_name));
                    ports.serial_ports.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
            return true;
        }

        /// <summary>
        /// Forwards to the UsbClass handler. The channel's own _usb_description keeps the PID given
        /// at construction, and event filtering uses that PID.
        /// </summary>
        public void ChangePID(ushort newpid)
        {
            _os_usb_handler.ChangePID(newpid);
        }
        
        /// <summary>
        /// Reached from the constructor, ReloadDevices and the attach handler. It only ever adds
        /// ports; removal is left to HandleDettachment.
        /// </summary>
        public void HandleAttachment()
        {
            // Add operation (coming from attach usb event)
            UsbVirtualComPortGroup updated_port_group;
            bool got_lock = false;
            try
            {
                // When another thread holds the lock, the method returns at once with nothing
                // scanned or changed.
                if ((got_lock = Monitor.TryEnter(_associated_com_ports_lock)))
                {
                    // If the scan finds no ports, the tracked group is left untouched.
                    if (GetAssociatedVirtualComPortsByVidPid(out updated_port_group))
                    {
                        // Already matching
                        if (_associated_com_ports.Matches(updated_port_group))
                        {
                            DebugUtils.Trace("UsbCommChannel - Found no changes in serial ports");
                        }
                        else
                        {
                            // Once ports are tracked, the scan is narrowed to the physical object
                            // of the first tracked port. This keeps the channel on the same
                            // sub-device. The return value is ignored.
                            if (_associated_com_ports.contains_ports)
                            {
                                PortGroupKeepPortsByPhysicalObjectName(ref updated_port_group, _associated_com_ports.serial_ports[0].physical_object_name);
                            }
                            else
                            {
                                // First load
                                List<string> physical_object_names = new List<string>();
                                // Collects distinct physical object names in order of first
                                // appearance, so sub-devices are tried in scan order.
                                foreach (UsbVirtualComPort port in updated_port_group.serial_ports)
                                {
                                    if (!physical_object_names.Contains(port.physical_object_name))
                                    {
                                        physical_object_names.Add(port.physical_object_name);
                                    }
                                }

                                // Pick sub-device to use that is accessible (most not be), if none are usable I'll cancel the whole load and try again later
                                bool ok = false;
                                // Stops at the first physical object whose ports are all
                                // available. Later candidates are not checked once one succeeds.
                                for (int i = 0; (!ok) && (i < physical_object_names.Count); i++)
                                {
                                    List<UsbVirtualComPort> same_physical_ports = new List<UsbVirtualComPort>();
                                    for (int j = 0; j < updated_port_group.serial_ports.Count; j++)
                                    {
                                        if (updated_port_group.serial_ports[j].physical_object_name == physical_object_names[i])
                                        {
                                            same_physical_ports.Add(updated_port_group.serial_ports[j]);
                                        }
                                    }

                                    // We need all the ports to be ok before pick - in case there're more than 1. Sometimes when the FTDI driver crash it can only open one, so we want to make sure recurring events
                                    // attempt again, until all are opened.
                                    ok = true;
                                    // Short-circuits on the first port that is not available,
                                    // marking the whole physical object unusable.
                                    for (int j = 0; ok && (j < same_physical_ports.Count); j++)
                                    {
                                        SerialPortStreamAvailabilityChecker checker = new SerialPortStreamAvailabilityChecker(same_physical_ports[j].port.PortName);
                                        ok = checker.IsAvailable();
                                    }

                                    // We found a usable interface - keep only its ports
                                    if (ok)
                                    {
                                        // After this filter, the scanned group holds only this
                                        // sub-device's ports. ok stays true, so the outer loop
                                        // ends.
                                        PortGroupKeepPortsByPhysicalObjectName(ref updated_port_group, physical_object_names[i]);
                                    }
                                }

                                // None of the physical ports worked (locked by some process, etc) - discard the loaded group - will retry again in next cycle
                                if (!ok)
                                {
                                    // Emptying the group sends control to the "none usable" trace
                                    // below. A later attach event or reload tries again.
                                    updated_port_group.serial_ports.Clear();
                                }
                            }

                            // Handle only the physical interface that is not busy - it's better to initialize the died one properly before processing it.
                            if (!updated_port_group.contains_ports)
                            {
                                DebugUtils.Trace("UsbCommChannel::HandleAttachment() - Found serial ports but none usable (opened by some other program / driver issues / tried to open before ready)");
                            }
                            else
                            {
                                // Attached is raised only when AddNew reports that it took new
                                // ports.
                                if (_associated_com_ports.AddNew(updated_port_group))
                                {
                                    StringBuilder sb = new StringBuilder();
                                    sb.Append(String.Format("UsbCommChannel - added new virtual serial port(s) with descriptor {0}", _usb_description.readable_text));
                                    foreach (UsbVirtualComPort port in updated_port_group.serial_ports)
                                    {
                                        sb.Append(Environment.NewLine);
                                        sb.Append(string.Format("{0} -> {1}", port.physical_object_name, port.name));
                                    }
                                    DebugUtils.Trace(sb.ToString());

                                    // Let's notify subscribers at this point
                                    Attached.SafeInvoke();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed, so event handlers never see them. The
                // finally block still releases the lock.
                ex.ReportProblem();
            }
            finally
            {
                // The monitor is exited only when TryEnter succeeded; exiting a monitor that is
                // not held would throw.
                if (got_lock)
                {
                    Monitor.Exit(_associated_com_ports_lock);
                    got_lock = false;
                }
            }
        }

        /// <summary>
        /// Reached only from the remove handler. It can drop some tracked ports or all of them, but
        /// never adds any.
        /// </summary>
        private void HandleDettachment()
        {
            // Remove operation (coming from dettach usb event)
            UsbVirtualComPortGroup updated_port_group;
            bool got_lock = false;

            try
            {
                if ((got_lock = Monitor.TryEnter(_associated_com_ports_lock)))
                {
                    // A scan that finds no matching ports falls to the else branch, which discards
                    // everything tracked. This includes the case of an empty baudrates array.
                    if (GetAssociatedVirtualComPortsByVidPid(out updated_port_group))
                    {
                        // Keep only the devices with the same physical base than the first - all bets are off with dettach events.
                        if (_associated_com_ports.contains_ports)
                        {
                            // The same sub-device filter as in HandleAttachment, so ports of
                            // another physical object don't count as still present.
                            PortGroupKeepPortsByPhysicalObjectName(ref updated_port_group, _associated_com_ports.serial_ports[0].physical_object_name);
                        }

                        if (_associated_com_ports.Matches(updated_port_group))
                        {
                            DebugUtils.Trace("UsbCommChannel - USBPort_Handle_Change was fired but no change was found for " + usb_description.readable_text);
                        }
                        else
                        {
                            // RemoveMissing is handed the filtered scan; the trace only runs when
                            // it reports a removal.
                            if (_associated_com_ports.RemoveMissing(updated_port_group))
                            {
                                DebugUtils.Trace("UsbCommChannel - serial ports removed in channel " + _usb_description.readable_text);
                            }
                        }
                    }
                    else
                    {
                        // Discards only if something is tracked, which avoids a redundant trace
                        // when already empty.
                        if (_associated_com_ports.contains_ports)
                        {
                            DebugUtils.Trace("UsbCommChannel - no serial ports found associated to channel " + _usb_description.readable_text + " -all disconnected");
                            _associated_com_ports.DiscardAll();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ReportProblem();
            }
            finally
            {
                if (got_lock)
                {
                    Monitor.Exit(_associated_com_ports_lock);
                    got_lock = false;
                }
            }
        }

        /// <summary>
        /// True only when the group is non-empty and every port's PortName appears in
        /// SerialPort.GetPortNames(). The loop stops at the first missing one, and the system port
        /// list is read again on each iteration.
        /// </summary>
        private bool PortsStillExist(UsbVirtualComPortGroup com_ports)
        {
            bool still_exists = com_ports.serial_ports.Count > 0;
            for (int i = 0; still_exists && (i < com_ports.serial_ports.Count); i++)
            {
                still_exists = ((com_ports.serial_ports[i].port != null) && (SerialPort.GetPortNames().Any(x => x == com_ports.serial_ports[i].port.PortName)));
                if (still_exists)
                {
                    DebugUtils.Trace("Associated port " + i.ToString() + ": " + com_ports.serial_ports[i].port.PortName + " still exists");
                }
                else
                {
                    DebugUtils.Trace("Associated port " + i.ToString() + ": " + com_ports.serial_ports[i].port.PortName + " no longer exists");
                }
            }
            return still_exists;
        }

        /// <summary>
        /// Always assigns a new group to the out parameter, even on failure, and returns whether
        /// any port was added. A failure on one device is reported and the loop moves on to the
        /// next device.
        /// </summary>
        private bool GetAssociatedVirtualComPortsByVidPid(out UsbVirtualComPortGroup new_com_ports)
        {
            string port_name;
            List<UsbDeviceProperties> matching_devices = null;
            int i;
            RJCP.IO.Ports.SerialPortStream serial_port;
            int baudrate;
            int[] baudrates_allowed;

            bool got_lock = false;

            new_com_ports = new UsbVirtualComPortGroup();
            try
            {
                // From the list of available baudrates, there are three special cases: none, fastest, slowest.
                if (_available_baudrates.Length > 0)
                {
                    baudrates_allowed = _available_baudrates;
                    // The sentinel check below uses this variable. After the first successful
                    // maximum-rate query it holds that port's maximum, so later devices in the
                    // same scan skip the query and reuse that rate and that one-entry allowed
                    // list.
                    baudrate = _available_baudrates[0]; // Try opening the port at slowest available or user desired baudrate

                    // Get an array of comports matching given VID&PID combination
                    if (UsbClass.GetUSBDevicesByVidPid(_usb_description, UsbClass.GetVirtualComPort.YES, out matching_devices))
                    {
                        for (i = 0; i < matching_devices.Count; i++)
                        {
                            port_name = matching_devices[i].COMPort;
                            try // On some USB stacks failure to create serial port is only detected here.
                            {
                                // Instead of setting a baudrate, we can set it to maximum and get this as a bonus without even insignificant performance overhead.
                                if (baudrate == SELECT_FASTEST_BAUDRATE)
                                {
                                    // On failure, baudrate and baudrates_allowed keep their
                                    // previous values. An exception thrown inside the query is
                                    // caught by the per-device handler and skips that device.
                                    if (GetMaxBaudRateForPort(port_name, ref baudrate, ref baudrates_allowed))
                                    {
                                        DebugUtils.Trace("UsbCommChannel - Port " + port_name + " baudrate set to " + baudrate);
                                    }
                                    else
                                    {
                                        DebugUtils.Trace("UsbCommChannel - Failed to choose fastest baudrate for port " + port_name);
                                    }
                                }

                                // If another thread holds this instance's monitor, the device is
                                // skipped in this scan and no port is created for it.
                                if (Monitor.TryEnter(this))
                                {
                                    got_lock = true;
                                    // Builds the stream with 8 data bits, no parity, one stop bit
                                    // and RTS handshake. It is configured here but not opened.
                                    serial_port = new RJCP.IO.Ports.SerialPortStream(
                                        port_name,
                                        baudrate,
                                        8, RJCP.IO.Ports.Parity.None, RJCP.IO.Ports.StopBits.One, RJCP.IO.Ports.Handshake.Rts);
                                    {
                                        serial_port.DiscardNull = true;
                                        // DTR and RTS lines start deasserted.
                                        serial_port.DtrEnable = false;
                                        serial_port.RtsEnable = false;
                                        serial_port.ReadBufferSize = SERIAL_PORT_READ_BUFFER_SIZE;
                                        serial_port.WriteBufferSize = SERIAL_PORT_WRITE_BUFFER_SIZE;
                                        serial_port.ReadTimeout = this.SERIAL_PORT_READ_TIMEOUT_MSECS;
                                        serial_port.WriteTimeout = SERIAL_PORT_WRITE_TIMEOUT_MSECS;

                                        // Add as new port for this channel
                                        UsbVirtualComPort port = new UsbVirtualComPort(serial_port, port_name, baudrates_allowed, baudrate, matching_devices[i].DevicePhysicalObjectName);

                                        new_com_ports.Add(port);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ex.ReportProblem();
                            }
                            finally
                            {
                                // Released per device inside the loop, so the monitor is never
                                // held across iterations.
                                if (got_lock)
                                {
                                    Monitor.Exit(this);
                                    got_lock = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ReportProblem();
            }

            return new_com_ports.contains_ports;
        }

        /// <summary>
        /// Briefly opens the port with System.IO.Ports.SerialPort and uses reflection to read the
        /// stream's non-public commProp object and its dwMaxBaud field. If Open throws, for example
        /// because the port is in use, the exception propagates to the caller's per-device catch.
        /// </summary>
        private bool GetMaxBaudRateForPort(string com_port_name, ref int port_baudrate_chosen, ref int[] port_baudrates_allowed)
        {
            SerialPort port = new SerialPort(com_port_name);
            if (!port.IsOpen)
            {
                port.Open();

                // Max possible baudrate
                object commProp = port.BaseStream.GetType().GetField("commProp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(port.BaseStream);

                // All possible baud rates bitmask - max one will always be on
                int settable_baudrates_bitmask = (int)commProp.GetType().GetField("dwSettableBaud", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(commProp);

                // Max baud rate
                int dwMaximumBaud = (int)commProp.GetType().GetField("dwMaxBaud", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(commProp);

                // The port is closed before returning, so the SerialPortStream created next is not
                // blocked by this handle.
                port.Close();

                // This is the faster setting we can do
                port_baudrates_allowed = new int[] { dwMaximumBaud };
                // The allowed list shrinks to the single maximum rate, and that rate becomes the
                // chosen one.
                port_baudrate_chosen = dwMaximumBaud;
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region WindowsMessage Handler

        /// <summary>
        /// The USB handler sees each message before the base Form processing, which is how
        /// device-change notifications reach the attach and remove handlers.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Pass message to default handler
            _os_usb_handler.ProcessWindowsMessage(ref m);
            base.WndProc(ref m);
        }
        #endregion
    }
}
