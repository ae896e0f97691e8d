// Stand-in for a USB device with virtual COM ports (an FTDI converter), on a machine with neither Windows nor the device:
// Plug() does what Windows does when it is plugged in: a pseudo-terminal per port, linked as a free COMn in the working
// directory (so that "COM7" opens as on Windows), its Win32_PnPEntity rows in the stand-in WMI table, the WMI arrival
// event, and WM_DEVICECHANGE DBT_DEVICEARRIVAL sent to each window registered in the stand-in user32 (user32.c),
// through Mono's message dispatch. Unplug() undoes each step and sends DBT_DEVICEREMOVECOMPLETE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UsbStandIn
{
    public class UsbDevice
    {
        public ushort vid { get; private set; }
        public ushort pid { get; private set; }
        public string serial_number { get; private set; }
        public List<string> port_names { get; private set; }

        // The product id that the device enumerates with (FTDI devices keep it in their EEPROM)
        internal ushort eeprom_product_id;

        // The devices plugged now, in order of arrival
        internal static readonly List<UsbDevice> plugged = new List<UsbDevice>();

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const string PORTS_CLASS_GUID = "{4D36E978-E325-11CE-BFC1-08002BE10318}";
        private const string USB_CLASS_GUID = "{36FC9E60-C465-11CF-8056-444553540000}";
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        private readonly int _port_count;
        private readonly List<int> _pty_masters = new List<int>();
        private readonly List<ManagementObject> _wmi_rows = new List<ManagementObject>();

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int symlink(string target, string link_path);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("user32.dll")] private static extern int registered_windows(IntPtr[] windows, int max);

        public UsbDevice(ushort vid_, ushort pid_, string serial_number_, int port_count)
        {
            vid = vid_;
            pid = pid_;
            eeprom_product_id = pid_;
            serial_number = serial_number_;
            _port_count = port_count;
            port_names = new List<string>();
        }

        public void Plug()
        {
            pid = eeprom_product_id;
            string device_id = String.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}", vid, pid, serial_number);
            _wmi_rows.Add(WmiRow(device_id, "USB Serial Converter", USB_CLASS_GUID));
            for (int i = 0; i < _port_count; i++)
            {
                int master = posix_openpt(O_RDWR | O_NOCTTY);
                if ((master < 0) || (grantpt(master) != 0) || (unlockpt(master) != 0))
                {
                    throw new IOException("No pseudo-terminal for a stand-in COM port");
                }
                _pty_masters.Add(master);
                string pty = Marshal.PtrToStringAnsi(ptsname(master));
                int n = 1;
                // Windows keeps one COM number for each device instance across plugs. Here each
                // port takes the lowest COMn whose link does not yet exist in the working
                // directory, starting at COM1, so a replug can get a different name.
                while (symlink(pty, "COM" + n) != 0)
                {
                    if (++n > 255) throw new IOException("No free COM name in " + Directory.GetCurrentDirectory());
                }
                port_names.Add("COM" + n);
                _wmi_rows.Add(WmiRow(String.Format(@"FTDIBUS\VID_{0:X4}+PID_{1:X4}+{2}{3}\0000", vid, pid, serial_number, (char)('A' + i)),
                    String.Format("USB Serial Port (COM{0})", n), PORTS_CLASS_GUID));
            }
            lock (ManagementObjectSearcher.pnp_entities) ManagementObjectSearcher.pnp_entities.AddRange(_wmi_rows);
            lock (plugged) plugged.Add(this);
            ManagementEventWatcher.RaiseDeviceChange(2);
            SendDeviceChange(DBT_DEVICEARRIVAL);
        }

        public void Unplug()
        {
            lock (plugged) plugged.Remove(this);
            lock (ManagementObjectSearcher.pnp_entities) ManagementObjectSearcher.pnp_entities.RemoveAll(_wmi_rows.Contains);
            _wmi_rows.Clear();
            port_names.ForEach(File.Delete);
            port_names.Clear();
            _pty_masters.ForEach(master => close(master));
            _pty_masters.Clear();
            ManagementEventWatcher.RaiseDeviceChange(3);
            SendDeviceChange(DBT_DEVICEREMOVECOMPLETE);
        }

        private static ManagementObject WmiRow(string device_id, string caption, string class_guid)
        {
            // Rows carry only DeviceID, Caption and ClassGuid. A real Win32_PnPEntity row has many
            // more properties, but a query or read of any other property finds null here.
            return new ManagementObject(new Dictionary<string, object> { { "DeviceID", device_id }, { "Caption", caption }, { "ClassGuid", class_guid } });
        }

        // WM_DEVICECHANGE with a DEV_BROADCAST_DEVICEINTERFACE, as Windows sends it, to each registered window
        private void SendDeviceChange(int event_type)
        {
            string name = String.Format(@"\\?\USB#VID_{0:X4}&PID_{1:X4}#{2}#{{{3}}}", vid, pid, serial_number, GUID_DEVINTERFACE_USB_DEVICE.ToString().ToUpper()) + "\0";
            int size = 28 + 2 * name.Length;
            IntPtr broadcast = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.WriteInt32(broadcast, 0, size);
                Marshal.WriteInt32(broadcast, 4, DBT_DEVTYP_DEVICEINTERFACE);
                Marshal.WriteInt32(broadcast, 8, 0);
                Marshal.Copy(GUID_DEVINTERFACE_USB_DEVICE.ToByteArray(), 0, broadcast + 12, 16);
                Marshal.Copy(name.ToCharArray(), 0, broadcast + 28, name.Length);

                Assembly forms = typeof(Form).Assembly;
                Type msg = forms.GetType("System.Windows.Forms.Msg");
                MethodInfo send_message = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic,
                    null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
                IntPtr[] windows = new IntPtr[256];
                int count = registered_windows(windows, windows.Length);
                for (int i = 0; i < count; i++)
                {
                    send_message.Invoke(null, new object[] { windows[i], Enum.ToObject(msg, WM_DEVICECHANGE), (IntPtr)event_type, broadcast });
                }
            }
            finally
            {
                Marshal.FreeHGlobal(broadcast);
            }
        }
    }
}
