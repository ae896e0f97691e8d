using System;
using System.Threading;
using System.Windows.Forms;
using USBClassLibrary;
using UsbStandIn;

namespace Example
{
    // Follows an FTDI dual-port converter (0x0403/0x6010) and its virtual COM ports, as a Windows program would.
    // On a machine with neither Windows nor the device, it also does the host's part: it plugs and pulls a stand-in device.
    public static class Program
    {
        public static void Main()
        {
            UsbCommChannel channel = new UsbCommChannel(new UsbClass(), 0x0403, 0x6010, new int[] { 115200 });
            UsbWatcherByVidPidSingleDevice watcher = new UsbWatcherByVidPidSingleDevice(0x0403, 0x6010);
            channel.Attached += () =>
            {
                Console.WriteLine("Attached " + channel.usb_description.readable_text);
                foreach (UsbVirtualComPort port in channel.virtual_serial_ports)
                {
                    Console.WriteLine("  {0} at {1} baud, device {2}", port.name, port.baudrate, port.physical_object_name);
                    port.NoLongerAvailable += gone => Console.WriteLine("  {0} no longer available", gone.name);
                }
            };
            watcher.OnAttached += () => Console.WriteLine("Watcher: device connected");
            watcher.OnDettached += () => Console.WriteLine("Watcher: device disconnected");

            // The host's part
            UsbDevice device = new UsbDevice(0x0403, 0x6010, "FT123456", 2);
            device.Plug();
            RunMessagesUntil(() => channel.is_attached);
            Console.WriteLine("is_attached: {0}, is_connected: {1}", channel.is_attached, watcher.is_connected);
            device.Unplug();
            RunMessagesUntil(() => !channel.is_attached);
            Console.WriteLine("is_attached: {0}, is_connected: {1}", channel.is_attached, watcher.is_connected);
        }

        // Lets the window messages run until the condition holds, or for three seconds
        private static void RunMessagesUntil(Func<bool> condition)
        {
            for (int i = 0; (i < 300) && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
