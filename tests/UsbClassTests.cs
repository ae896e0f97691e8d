using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using UsbStandIn;
using Xunit;

namespace USBClassLibrary.Tests
{
    public class UsbClassTests : DeviceTest
    {
        [Fact]
        public void ProcessWindowsMessageRaisesAttachedAndRemovedWithVidAndPid()
        {
            UsbClass usb = new UsbClass();
            NewChannel(0x6010, usb);
            List<string> events = new List<string>();
            usb.USBDeviceAttached += (sender, e) => events.Add(String.Format("attached {0:x4}/{1:x4}", e.vid, e.pid));
            usb.USBDeviceRemoved += (sender, e) => events.Add(String.Format("removed {0:x4}/{1:x4}", e.vid, e.pid));

            UsbDevice device = NewDevice(0x6001, 1);
            device.Plug();
            device.Unplug();
            Assert.Equal(new[] { "attached 0403/6001", "removed 0403/6001" }, events);
        }

        [Fact]
        public void ProcessWindowsMessageIgnoresOtherMessages()
        {
            UsbClass usb = new UsbClass();
            int events = 0;
            usb.USBDeviceAttached += (sender, e) => events++;
            IntPtr port_broadcast = Marshal.AllocHGlobal(64);
            // Offset 4 of a DEV_BROADCAST header is the device type. Only that field is written,
            // and the rest of the 64 bytes is left as AllocHGlobal returns it. An arrival whose
            // type is not a device interface (5, as SendDeviceChange writes) must raise no event.
            Marshal.WriteInt32(port_broadcast, 4, 3); // DBT_DEVTYP_PORT
            Message[] messages =
            {
                Message.Create(IntPtr.Zero, 0x000F, IntPtr.Zero, IntPtr.Zero), // WM_PAINT
                Message.Create(IntPtr.Zero, 0x0219, (IntPtr)0x0007, IntPtr.Zero), // WM_DEVICECHANGE, DBT_DEVNODES_CHANGED
                Message.Create(IntPtr.Zero, 0x0219, (IntPtr)0x8000, port_broadcast), // DBT_DEVICEARRIVAL of a port
            };
            for (int i = 0; i < messages.Length; i++)
            {
                usb.ProcessWindowsMessage(ref messages[i]);
            }
            // Freed only after the loop, because the third message still points at this memory.
            Marshal.FreeHGlobal(port_broadcast);
            Assert.Equal(0, events);
        }

        [Fact]
        public void GetUSBDevicesByVidPidListsTheDevicesOrTheirComPorts()
        {
            UsbDevice device = NewDevice(0x6010, 2);
            device.Plug();
            // A second converter of another pid is plugged, so the listing by 0x6010 has to leave
            // it out.
            NewDevice(0x6001, 1).Plug();
            string physical_name = @"USB\VID_0403&PID_6010\" + device.serial_number;
            List<UsbDeviceProperties> found;

            Assert.True(UsbClass.GetUSBDevicesByVidPid(new UsbDescription(0x0403, 0x6010), UsbClass.GetVirtualComPort.YES, out found));
            // With YES, the listing gives one entry per COM port, in the order Plug created them.
            // Each entry names the parent USB device.
            Assert.Equal(device.port_names, found.Select(port => port.COMPort));
            Assert.All(found, port => Assert.Equal(physical_name, port.DevicePhysicalObjectName));

            // With NO, the listing gives the USB device itself, once, even though it has two
            // ports.
            Assert.True(UsbClass.GetUSBDevicesByVidPid(new UsbDescription(0x0403, 0x6010), UsbClass.GetVirtualComPort.NO, out found));
            Assert.Equal(new[] { physical_name }, found.Select(usb_device => usb_device.DevicePhysicalObjectName));

            // With no match, the call returns false and gives an empty list, not null.
            Assert.False(UsbClass.GetUSBDevicesByVidPid(new UsbDescription(0x0403, 0x6011), UsbClass.GetVirtualComPort.NO, out found));
            Assert.Empty(found);
        }

        [Fact]
        public void PlainDataDescribesTheDeviceAndTheTimeSinceAConnection()
        {
            // The text shows the ids in lowercase hex: 0x1A86 becomes "0x1a86".
            Assert.Equal("USB[vid 0x1a86; pid 0x7523]", new UsbDescriptionVCP(0x1A86, 0x7523, new int[] { 9600 }, 1).readable_text);
            CommChannelStateChangedEventArgs connected = new CommChannelStateChangedEventArgs(true);
            // The change time is set 5 seconds back, so time_since_event is at least 5 s. The
            // bound of 60 leaves room for a slow run.
            connected.state_change_time = DateTime.Now.AddSeconds(-5);
            Assert.InRange(connected.time_since_event.TotalSeconds, 5, 60);
            Assert.Equal(TimeSpan.Zero, new CommChannelStateChangedEventArgs(false).time_since_event);
        }
    }
}
