using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using RJCP.IO.Ports;
using UsbStandIn;
using Xunit;

namespace USBClassLibrary.Tests
{
    public class WatcherAndPortTests : DeviceTest
    {
        [Fact]
        public void UsbWatcherByVidPidReportsEachMatchingDeviceAttachedAndDettached()
        {
            // Tracked as a form, so it is disposed after the test.
            UsbWatcherByVidPid watcher = Track(new UsbWatcherByVidPid(0x0403, 0x6010));
            List<string> events = new List<string>();
            watcher.OnMatchingDeviceAttached += device => events.Add("attached " + device.DevicePhysicalObjectName);
            watcher.OnMatchingDeviceDettached += device => events.Add("dettached " + device.DevicePhysicalObjectName);
            UsbDevice first = NewDevice(), second = NewDevice();
            string first_name = @"USB\VID_0403&PID_6010\" + first.serial_number, second_name = @"USB\VID_0403&PID_6010\" + second.serial_number;

            first.Plug();
            second.Plug();
            Assert.Equal(2, watcher.connected_count);
            first.Unplug();
            // After the first device leaves, only the second remains in the watcher's list, found
            // by its DeviceID.
            Assert.Equal(new[] { second_name }, watcher.connected_devices.Select(device => device.DevicePhysicalObjectName));
            // The events come in plug and unplug order, each naming the device's USB DeviceID.
            Assert.Equal(new[] { "attached " + first_name, "attached " + second_name, "dettached " + first_name }, events);
        }

        [Fact]
        public void UsbWatcherByVidPidSingleDeviceReportsAttachAndDetach()
        {
            UsbWatcherByVidPidSingleDevice watcher = new UsbWatcherByVidPidSingleDevice(0x0403, 0x6010);
            List<string> events = new List<string>();
            watcher.OnAttached += () => events.Add("attached");
            watcher.OnDettached += () => events.Add("dettached");
            UsbDevice device = NewDevice();

            device.Plug();
            Assert.True(watcher.is_connected);
            device.Unplug();
            Assert.False(watcher.is_connected);
            Assert.Equal(new[] { "attached", "dettached" }, events);
        }

        [Fact]
        public async Task SerialPortServiceListsComPortsAndRaisesInsertionAndRemoval()
        {
            SerialPortService service = new SerialPortService();
            List<SerialPortsChangedArgs> changes = new List<SerialPortsChangedArgs>();
            // Plug queues the WMI arrival handlers on the thread pool and returns, so PortsChanged
            // may run later. The test waits up to two seconds for each change.
            AutoResetEvent changed = new AutoResetEvent(false);
            service.PortsChanged += (sender, e) => { changes.Add(e); changed.Set(); };
            UsbDevice device = NewDevice();

            device.Plug();
            Assert.True(changed.WaitOne(2000));
            Assert.Equal(SerialPortService.EventType.Insertion, changes[0].EventType);
            Assert.Equal(device.port_names, changes[0].SerialPorts);
            device.Unplug();
            Assert.True(changed.WaitOne(2000));
            Assert.Equal(SerialPortService.EventType.Removal, changes[1].EventType);
            // The removal reports no ports, because the device's rows are gone from the WMI table
            // before the event is raised.
            Assert.Empty(changes[1].SerialPorts);

            // After CleanUp, a new plug raises no change within 300 ms. The device stays plugged,
            // so its ports exist for the queries below and Dispose unplugs it later.
            service.CleanUp();
            device.Plug();
            Assert.False(changed.WaitOne(300));
            // A port entry without a caption fails that query but leaves the list to later ones, from any thread
            ManagementObject no_caption = new ManagementObject(new Dictionary<string, object> { { "ClassGuid", "{4D36E978-E325-11CE-BFC1-08002BE10318}" } });
            lock (ManagementObjectSearcher.pnp_entities) ManagementObjectSearcher.pnp_entities.Add(no_caption);
            Assert.Throws<System.NullReferenceException>(() => service.GetAvailableSerialPorts());
            lock (ManagementObjectSearcher.pnp_entities) ManagementObjectSearcher.pnp_entities.Remove(no_caption);
            Assert.Equal(device.port_names, await Task.Run(() => service.GetAvailableSerialPorts()));
            Assert.Equal(device.port_names, service.GetAvailableSerialPorts());
        }

        [Fact]
        public void AvailabilityCheckerAcceptsOnlyAFreePort()
        {
            UsbDevice device = NewDevice();
            device.Plug();
            SerialPortStream holder = new SerialPortStream(device.port_names[1]);
            holder.Open();
            // The first port is free and opens.
            Assert.True(new SerialPortStreamAvailabilityChecker(device.port_names[0]).IsAvailable());
            // The held port cannot be opened a second time.
            Assert.False(new SerialPortStreamAvailabilityChecker(device.port_names[1]).IsAvailable());
            // No link named COM255 exists in the working directory, so opening it fails.
            Assert.False(new SerialPortStreamAvailabilityChecker("COM255").IsAvailable());
            // The handle is released before Dispose unplugs the device and deletes its links.
            holder.Close();
        }

        [Fact]
        public void SafelyCloseClosesAnOpenPortAndKeepsItsName()
        {
            UsbDevice device = NewDevice();
            device.Plug();
            string name = device.port_names[0];
            UsbVirtualComPort port = new UsbVirtualComPort(new SerialPortStream(name), name, new int[] { 115200 }, 115200, "");
            port.port.Open();

            port.SafelyClose();
            Assert.False(port.port.IsOpen);
            Assert.Equal(name, port.port.PortName);
            // The checker can open the port again, so SafelyClose released the underlying handle
            // and did not only mark the port closed.
            Assert.True(new SerialPortStreamAvailabilityChecker(name).IsAvailable());
        }
    }
}
