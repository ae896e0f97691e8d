/*
 * Finds USB devices of a given VID/PID and their virtual COM ports through WMI queries of
 * Win32_PnPEntity, and turns Windows device-change messages into attach and removal events. A
 * window is registered with RegisterForDeviceChange, and its WndProc passes each message to
 * ProcessWindowsMessage. That method parses the broadcast and raises USBDeviceAttached or
 * USBDeviceRemoved with the VID and PID read from the device name. UnregisterFromDeviceChange ends
 * a registration, using the handle kept per form in a dictionary shared by those two calls.
 * ChangePID separately rewrites the product id of an FTDI device through FTD2XX_NET.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FTD2XX_NET;
using Utils;

namespace USBClassLibrary
{
    /// <summary>
    /// One hit of GetUSBDevicesByVidPid: the COM port name (empty when ports were not asked for)
    /// and the WMI DeviceID of the USB device it belongs to.
    /// </summary>
    public class UsbDeviceProperties
    {
        public string COMPort;
        public string DevicePhysicalObjectName;

        public UsbDeviceProperties(string com_port, string device_physical_object_name)
        {
            COMPort = com_port;
            DevicePhysicalObjectName = device_physical_object_name;
        }

        // Each enumeration makes new objects: the same port of the same physical device is the same device
        public override bool Equals(object obj)
        {
            UsbDeviceProperties other = obj as UsbDeviceProperties;
            return (other != null) && (other.COMPort == COMPort) && (other.DevicePhysicalObjectName == DevicePhysicalObjectName);
        }

        public override int GetHashCode()
        {
            // Built from the same two fields as Equals, so equal objects hash alike; a null field
            // joins as an empty string.
            return (COMPort + "|" + DevicePhysicalObjectName).GetHashCode();
        }
    }

    /// <summary>
    /// Carries the VID and PID that ProcessWindowsMessage parses as hexadecimal from the device
    /// name.
    /// </summary>
    public class UsbDeviceEventArgs : EventArgs
    {
        public uint vid { get; private set; }
        public uint pid { get; private set; }

        public UsbDeviceEventArgs(uint vid_, uint pid_)
        {
            vid = vid_;
            pid = pid_;
        }
    }

    /// <summary>
    /// Windows USB device handling: enumerates USB devices and their virtual COM ports (WMI), and turns the WM_DEVICECHANGE
    /// messages of the windows registered with RegisterForDeviceChange into USBDeviceAttached / USBDeviceRemoved events.
    /// </summary>
    public class UsbClass
    {
        /// <summary>
        /// YES asks GetUSBDevicesByVidPid for one entry per virtual COM port, NO for one entry per
        /// USB device.
        /// </summary>
        public enum GetVirtualComPort { YES, NO }

        public event EventHandler<UsbDeviceEventArgs> USBDeviceAttached;
        public event EventHandler<UsbDeviceEventArgs> USBDeviceRemoved;

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        private const string PORTS_CLASS_GUID = "{4D36E978-E325-11CE-BFC1-08002BE10318}";

        /// <summary>
        /// The RegisterDeviceNotification handle of each registered form, kept so the form can be
        /// unregistered; a form whose registration failed has no entry.
        /// </summary>
        private Dictionary<Form, IntPtr> _notification_handles = new Dictionary<Form, IntPtr>();

        #region Win32

        /// <summary>
        /// Sequential layout lets Marshal copy it into the filter buffer and keeps its field
        /// offsets in line with the broadcast that ProcessWindowsMessage reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Marks where the variable-length, null-terminated UTF-16 device name starts; only its
            /// offset is used.
            /// </summary>
            public short dbcc_name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);

        #endregion

        #region Public methods

        // Lists the attached USB devices of that VID/PID (NO), or their virtual COM ports (YES); false when there is none.
        public static bool GetUSBDevicesByVidPid(UsbDescription usb_description, GetVirtualComPort get_virtual_com_port, out List<UsbDeviceProperties> devices)
        {
            devices = new List<UsbDeviceProperties>();
            // X4 gives four upper-case hex digits, so vid 0x403 and pid 0x6010 become
            // VID_0403&PID_6010.
            string vid_pid = String.Format("VID_{0:X4}&PID_{1:X4}", usb_description.vid, usb_description.pid);
            try
            {
                // The port list is queried only for YES, once, and then scanned again for each
                // matching USB device; for NO it stays null and is never read.
                System.Collections.IEnumerable com_ports = (get_virtual_com_port == GetVirtualComPort.YES)
                    ? new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"" + PORTS_CLASS_GUID + "\"").Get() : null;
                foreach (ManagementObject usb_device in new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_PnPEntity").Get())
                {
                    string device_id = Convert.ToString(usb_device["DeviceID"]);
                    // Group 1 is the rest of the DeviceID after the VID/PID part, e.g. FT123456
                    // from USB\VID_0403&PID_6010\FT123456.
                    Match usb_match = Regex.Match(device_id, @"^USB\\" + vid_pid + @"\\(.+)$", RegexOptions.IgnoreCase);
                    if (!usb_match.Success)
                    {
                        continue;
                    }
                    if (get_virtual_com_port == GetVirtualComPort.NO)
                    {
                        devices.Add(new UsbDeviceProperties(string.Empty, device_id));
                        continue;
                    }

                    // A virtual COM port names the VID, PID and serial number of its device: FTDIBUS\VID_0403+PID_6010+FT1234A\0000
                    string port_pattern = vid_pid.Replace("&", ".") + "." + Regex.Escape(usb_match.Groups[1].Value);
                    foreach (ManagementObject port in com_ports)
                    {
                        // The first COMn in the caption is taken as the port name, e.g. COM7 from
                        // a caption ending (COM7); ports without one are skipped.
                        Match com_match = Regex.Match(Convert.ToString(port["Caption"]), @"COM\d+");
                        if (com_match.Success && Regex.IsMatch(Convert.ToString(port["DeviceID"]), port_pattern, RegexOptions.IgnoreCase))
                        {
                            // A device with two ports yields two entries that share its device_id.
                            devices.Add(new UsbDeviceProperties(com_match.Value, device_id));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any WMI failure is only traced, and the entries found before it are still
                // returned.
                ex.ReportProblem();
            }
            // Both modes report success only when at least one entry was found.
            return devices.Count > 0;
        }

        public void RegisterForDeviceChange(Form form)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            filter.dbcc_size = Marshal.SizeOf(filter);
            // Asks only for device interface notifications of the USB device interface class.
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            // The buffer only carries the filter into the call and is freed in finally, also when
            // the call throws.
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                // Reading form.Handle creates the window handle if it does not exist yet, and
                // notifications go to that window's WndProc.
                IntPtr handle = RegisterDeviceNotification(form.Handle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
                if (handle == IntPtr.Zero)
                {
                    // On failure the form is not stored, so it gets no notifications and
                    // UnregisterFromDeviceChange finds nothing for it.
                    DebugUtils.Trace("UsbClass - RegisterDeviceNotification failed, error " + Marshal.GetLastWin32Error());
                }
                else
                {
                    // The indexer is used, so registering the same form again replaces its stored
                    // handle.
                    _notification_handles[form] = handle;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void UnregisterFromDeviceChange(Form form)
        {
            IntPtr handle;
            // Forms never registered, or whose registration failed, are ignored.
            if (_notification_handles.TryGetValue(form, out handle))
            {
                UnregisterDeviceNotification(handle);
                _notification_handles.Remove(form);
            }
        }

        // To be called from the WndProc of a registered window
        public void ProcessWindowsMessage(ref Message m)
        {
            // Other messages and device changes without a broadcast structure (zero LParam) are
            // ignored.
            if ((m.Msg != WM_DEVICECHANGE) || (m.LParam == IntPtr.Zero))
            {
                return;
            }
            int event_type = m.WParam.ToInt32();
            // The int at byte offset 4 is the device type that follows the size field in the
            // broadcast header; only device interface broadcasts carry the name read below.
            if (((event_type == DBT_DEVICEARRIVAL) || (event_type == DBT_DEVICEREMOVECOMPLETE)) && (Marshal.ReadInt32(m.LParam, 4) == DBT_DEVTYP_DEVICEINTERFACE))
            {
                // Reads the UTF-16 name from the offset of dbcc_name up to its terminating null.
                string device_name = Marshal.PtrToStringUni(m.LParam + (int)Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name"));
                // A name containing VID_0403&PID_6010 gives vid 0x403 and pid 0x6010; names
                // without a VID/PID raise no event.
                Match match = Regex.Match(device_name, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    DebugUtils.Trace(String.Format("UsbClass - {0} {1}", (event_type == DBT_DEVICEARRIVAL) ? "arrival of" : "removal of", device_name));
                    // Handlers run synchronously on the thread that called ProcessWindowsMessage,
                    // and nothing happens when no handler is subscribed.
                    UsbDeviceEventArgs args = new UsbDeviceEventArgs(Convert.ToUInt32(match.Groups[1].Value, 16), Convert.ToUInt32(match.Groups[2].Value, 16));
                    (event_type == DBT_DEVICEARRIVAL ? USBDeviceAttached : USBDeviceRemoved).SafeInvoke(this, args);
                }
            }
        }

        // Writes the product id into the EEPROM of the first FTDI device, then cycles its port so that it enumerates again under the new id
        public void ChangePID(ushort newpid)
        {
            FTDI ftdi = new FTDI();
            FTDI.FT2232H_EEPROM_STRUCTURE eeprom = new FTDI.FT2232H_EEPROM_STRUCTURE();
            // Index 0 takes the first device listed; if opening fails, nothing else runs and only
            // that status is traced.
            FTDI.FT_STATUS status = ftdi.OpenByIndex(0);
            if (status == FTDI.FT_STATUS.FT_OK)
            {
                // Each step runs only when the one before it returned FT_OK, so status ends as the
                // first failure or as the CyclePort result.
                status = ftdi.ReadFT2232HEEPROM(eeprom);
                if (status == FTDI.FT_STATUS.FT_OK)
                {
                    // Only the product id changes; the rest of the EEPROM, as read, is written
                    // back.
                    eeprom.ProductID = newpid;
                    status = ftdi.WriteFT2232HEEPROM(eeprom);
                }
                if (status == FTDI.FT_STATUS.FT_OK)
                {
                    status = ftdi.CyclePort();
                }
                // Closed whenever opening succeeded, also after a failed read, write or cycle.
                ftdi.Close();
            }
            DebugUtils.Trace(String.Format("UsbClass::ChangePID - pid 0x{0:x4}: {1}", newpid, status));
        }

        #endregion
    }
}
