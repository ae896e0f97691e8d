using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Utils;

namespace USBClassLibrary
{
    /// <summary>
    /// Watches for USB connections based on a VID and PID provided in the constructor. Reports list of currently 
    /// connected devices matching the VID PID (attached in the past in case your app had started after USB device insertion). 
    /// Will notify callback functions when devices are inserted or removed.
    /// </summary>
    /// <remarks>
    /// Use OnMatchingDeviceAttached event to receive notifications of USB insertions matching the VID/PID pair. Use connected_devices to retrieve
    /// a list of UsbDeviceProperties currently attached matching the VID/PID pair.
    /// </remarks>
    public class UsbWatcherByVidPid : Form
    {
        // Instance / public
        public event Action<UsbDeviceProperties> OnMatchingDeviceAttached, OnMatchingDeviceDettached;

        public int connected_count
        {
            get { return _connected_devices.Count; }
        }
        public List<UsbDeviceProperties> connected_devices
        {
            get { return _connected_devices; }
        }

        // Instance / private
        private List<UsbDeviceProperties> _connected_devices = new List<UsbDeviceProperties>();
        private UsbDescription _usb_description;
        private UsbClass _os_usb_handler;

        #region Initialization
        public UsbWatcherByVidPid(uint vendor_id, uint product_id)
        {
            _usb_description = new UsbDescription(vendor_id, product_id);

            // OS USB Events handling
            _os_usb_handler = new UsbClass();
            _os_usb_handler.RegisterForDeviceChange(this);
            _os_usb_handler.USBDeviceAttached += _os_usb_handler_USBDeviceAttached;
            _os_usb_handler.USBDeviceRemoved += _os_usb_handler_USBDeviceRemoved;
            AddNewMatchingDevices();
        }
        ~UsbWatcherByVidPid()
        {
            _os_usb_handler.USBDeviceAttached -= _os_usb_handler_USBDeviceAttached;
            _os_usb_handler.USBDeviceRemoved -= _os_usb_handler_USBDeviceRemoved;
        }

        private void AddNewMatchingDevices()
        {
            List<UsbDeviceProperties> devices_in_system;

            if (UsbClass.GetUSBDevicesByVidPid(_usb_description, UsbClass.GetVirtualComPort.NO, out devices_in_system))
            {
                foreach (var device in devices_in_system)
                {
                    if (!_connected_devices.Contains(device))
                    {
                        _connected_devices.Add(device);
                        OnMatchingDeviceAttached.SafeInvoke(device);
                        DebugUtils.Trace(String.Format("UsbWatcherByVidPid - Connected vid_x{0} pid_x{1} @ {2}", _usb_description.vid.ToString("X4"), _usb_description.pid.ToString("X4"), device.DevicePhysicalObjectName));
                    }
                }
            }
        }
        private void DiscardMatchingDevicesNoLongerPresent()
        {
            List<UsbDeviceProperties> devices_in_system;
            List<UsbDeviceProperties> not_connected_anymore;

            if (UsbClass.GetUSBDevicesByVidPid(_usb_description, UsbClass.GetVirtualComPort.NO, out devices_in_system))
            {
                not_connected_anymore = new List<UsbDeviceProperties>();
                foreach (var old_device in _connected_devices)
                {
                    if (!devices_in_system.Contains(old_device))
                    {
                        not_connected_anymore.Add(old_device);
                    }
                }
            }
            else
            {
                not_connected_anymore = new List<UsbDeviceProperties>(_connected_devices);
            }

            foreach (var device in not_connected_anymore)
            {
                _connected_devices.Remove(device);
                OnMatchingDeviceDettached.SafeInvoke(device);
                DebugUtils.Trace(String.Format("UsbWatcherByVidPid - Disconnected vid_x{0} pid_x{1} @ {2}", _usb_description.vid.ToString("X4"), _usb_description.pid.ToString("X4"), device.DevicePhysicalObjectName));
            }
        }

        #endregion

        #region Event handlers

        void _os_usb_handler_USBDeviceAttached(object sender, UsbDeviceEventArgs e)
        {
            // we listen only for events that match this channels VID/PID
            if ((e.vid == _usb_description.vid) && (e.pid == _usb_description.pid))
            {
                AddNewMatchingDevices();
            }
        }

        void _os_usb_handler_USBDeviceRemoved(object sender, UsbDeviceEventArgs e)
        {
            // we listen only for events that match this channels VID/PID
            if ((e.vid == _usb_description.vid) && (e.pid == _usb_description.pid))
            {
                DiscardMatchingDevicesNoLongerPresent();
            }
        }

        #endregion

        #region WindowsMessage Handler

        protected override void WndProc(ref Message m)
        {
            // Pass message to default handler
            _os_usb_handler.ProcessWindowsMessage(ref m);
            base.WndProc(ref m);
        }

        #endregion
    }
}
