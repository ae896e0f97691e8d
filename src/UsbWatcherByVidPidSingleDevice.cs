using System;
using Utils;

namespace USBClassLibrary
{
    /// <summary>
    /// Watches for connection of a USB device with the provided VID and PID and will call an event after attaching/dettaching. If device
    /// is already present when object is created, will track it (but won't report attach event).
    /// </summary>
    /// <remarks>
    /// Use OnAttached and OnDetached events for receiving notifications of USB insertions and removals matching the VID PID pair. Use is_connected
    /// property to check attach/dettach state.
    /// </remarks>
    public class UsbWatcherByVidPidSingleDevice
    {
        // Instance / public
        public event Action OnAttached, OnDettached;

        public bool is_connected
        {
            get { return (_current_device != null); }
        }
        private UsbDeviceProperties device_properties
        {
            get { return _current_device; }
        }

        // Instance / private
        private UsbWatcherByVidPid _watcher;
        private UsbDeviceProperties _current_device;

        public UsbWatcherByVidPidSingleDevice(uint vid_, uint pid_)
        {
            _watcher = new UsbWatcherByVidPid(vid_, pid_);
            _watcher.OnMatchingDeviceAttached += _watcher_OnMatchingDeviceAttached;
            _watcher.OnMatchingDeviceDettached += _watcher_OnMatchingDeviceDettached;

            if (_watcher.connected_count > 0)
            {
                TrackDevice(_watcher.connected_devices[0]);
            }
        }
        ~UsbWatcherByVidPidSingleDevice()
        {
            _watcher.OnMatchingDeviceAttached -= _watcher_OnMatchingDeviceAttached;
            _watcher.OnMatchingDeviceDettached -= _watcher_OnMatchingDeviceDettached;
        }

        private void _watcher_OnMatchingDeviceDettached(UsbDeviceProperties device)
        {
            lock (this)
            {
                if ((_current_device != null) && (_current_device == device))
                {
                    _current_device = null;
                    OnDettached.SafeInvoke();
                }
            }
        }

        private void _watcher_OnMatchingDeviceAttached(UsbDeviceProperties device)
        {
            TrackDevice(device);
        }

        private void TrackDevice(UsbDeviceProperties device)
        {
            lock (this)
            {
                if (_current_device == null)
                {
                    _current_device = device;
                    OnAttached.SafeInvoke();
                }
            }
        }
    }
}
