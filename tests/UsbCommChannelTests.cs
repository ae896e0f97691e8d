using System.Collections.Generic;
using System.Linq;
using RJCP.IO.Ports;
using UsbStandIn;
using Xunit;

namespace USBClassLibrary.Tests
{
    public class UsbCommChannelTests : DeviceTest
    {
        [Fact]
        public void AttachesToADevicePluggedBefore()
        {
            UsbDevice device = NewDevice();
            device.Plug();
            UsbCommChannel channel = NewChannel();
            // The device was plugged before the channel existed, so the attach must come from the
            // channel's constructor, not from a device message.
            Assert.True(channel.is_attached);
            Assert.Equal(device.port_names, channel.virtual_serial_ports.Select(port => port.name));
            // Each port gets the single baud rate from the list passed to NewChannel, and
            // attaching leaves the ports closed.
            Assert.All(channel.virtual_serial_ports, port => Assert.Equal(115200, port.port.BaudRate));
            Assert.All(channel.virtual_serial_ports, port => Assert.False(port.port.IsOpen));
            Assert.Equal("USB[vid 0x0403; pid 0x6010]", channel.usb_description.readable_text);
        }

        [Fact]
        public void FollowsADevicePluggedInAndPulledOut()
        {
            UsbDevice device = NewDevice();
            UsbCommChannel channel = NewChannel();
            int attached = 0;
            channel.Attached += () => attached++;
            Assert.False(channel.is_attached);

            device.Plug();
            Assert.True(channel.is_attached);
            Assert.Equal(1, attached);
            // A copy is taken, because Unplug clears device.port_names in place.
            List<string> port_names = device.port_names.ToList();
            List<string> gone = new List<string>();
            // The handlers can only be hooked after the attach, since the ports exist only from
            // then on.
            channel.virtual_serial_ports.ForEach(port => port.NoLongerAvailable += p => gone.Add(p.name));

            device.Unplug();
            Assert.False(channel.is_attached);
            Assert.Empty(channel.virtual_serial_ports);
            // NoLongerAvailable fires once for each port, in port order, with the port itself as
            // its argument.
            Assert.Equal(port_names, gone);
        }

        [Fact]
        public void IgnoresADeviceOfAnotherPid()
        {
            UsbCommChannel channel = NewChannel(0x6011);
            int attached = 0;
            channel.Attached += () => attached++;
            NewDevice(0x6010).Plug();
            Assert.False(channel.is_attached);
            Assert.Equal(0, attached);
        }

        [Fact]
        public void KeepsThePortsOfOnePhysicalDevice()
        {
            // Two identical converters give four COM ports, yet the channel must keep the two that
            // belong to a single physical device.
            NewDevice().Plug();
            NewDevice().Plug();
            UsbCommChannel channel = NewChannel();
            Assert.Equal(2, channel.virtual_serial_ports.Count);
            Assert.Single(channel.virtual_serial_ports.Select(port => port.physical_object_name).Distinct());
        }

        [Fact]
        public void HeldPortKeepsTheChannelDetachedUntilReloadedAfterItsRelease()
        {
            UsbDevice device = NewDevice();
            device.Plug();
            SerialPortStream holder = new SerialPortStream(device.port_names[1]);
            holder.Open();
            UsbCommChannel channel = NewChannel();
            Assert.False(channel.is_attached);

            holder.Close();
            // Closing the holder raises no device message, so the channel only notices the release
            // when ReloadDevices is called.
            channel.ReloadDevices();
            Assert.True(channel.is_attached);
        }

        [Fact]
        public void PausedMonitoringIgnoresAPlugUntilResumed()
        {
            UsbCommChannel channel = NewChannel();
            channel.PauseMonitoring();
            Assert.False(channel.IsMonitoring());
            NewDevice().Plug();
            Assert.False(channel.is_attached);

            // No new plug happens after the resume. The attach comes from ResumeMonitoring finding
            // the device that was plugged while monitoring was paused.
            channel.ResumeMonitoring();
            Assert.True(channel.IsMonitoring());
            Assert.True(channel.is_attached);
        }

        [Fact]
        public void ChangePIDMovesTheDeviceToTheNewProductId()
        {
            NewDevice().Plug();
            UsbCommChannel channel = NewChannel();
            UsbWatcherByVidPid watcher = Track(new UsbWatcherByVidPid(0x0403, 0x6011));
            Assert.True(channel.is_attached);
            Assert.Equal(0, watcher.connected_count);

            channel.ChangePID(0x6011);
            Assert.False(channel.is_attached);
            Assert.Equal(1, watcher.connected_count);
        }
    }
}
