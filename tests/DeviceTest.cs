using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using UsbStandIn;

namespace USBClassLibrary.Tests
{
    // Each test gets its own stand-in devices and forms; the devices are pulled and the forms disposed after it
    public abstract class DeviceTest : IDisposable
    {
        /// <summary>
        /// Static and bumped with Interlocked, so every instance of every test class draws from one
        /// counter: the first device is "FT0001", the second "FT0002". Distinct serials give
        /// distinct device ids, WMI rows and broadcast names.
        /// </summary>
        private static int _serial_count;
        private readonly List<UsbDevice> _devices = new List<UsbDevice>();
        private readonly List<Form> _forms = new List<Form>();

        protected UsbDevice NewDevice(ushort pid = 0x6010, int port_count = 2)
        {
            UsbDevice device = new UsbDevice(0x0403, pid, "FT" + Interlocked.Increment(ref _serial_count).ToString("D4"), port_count);
            _devices.Add(device);
            return device;
        }

        protected T Track<T>(T form) where T : Form
        {
            _forms.Add(form);
            return form;
        }

        /// <summary>
        /// Track's Form constraint shows that UsbCommChannel is a form. A test passes its own
        /// UsbClass when it wants to hook that object's events.
        /// </summary>
        protected UsbCommChannel NewChannel(uint pid = 0x6010, UsbClass usb = null)
        {
            return Track(new UsbCommChannel(usb ?? new UsbClass(), 0x0403, pid, new int[] { 115200 }));
        }

        public void Dispose()
        {
            _forms.ForEach(form => form.Dispose());
            // The forms go first. port_names is filled by Plug and cleared by Unplug, so this
            // unplugs only the devices a test left plugged.
            _devices.FindAll(device => device.port_names.Count > 0).ForEach(device => device.Unplug());
        }
    }
}
