// Stand-in for RJCP.IO.Ports, the SerialPortStream package (not served by the package registries here): only the members
// USBClassLibrary calls. Open opens the port's device file (COM7 is a link in the working directory) for reading and
// writing, shared with no other opener, as Windows refuses a second opener of a COM port. Close closes and disposes it.
using System.IO;

namespace RJCP.IO.Ports
{
    public enum Parity { None }
    public enum StopBits { One }
    public enum Handshake { Rts }

    public class SerialPortStream
    {
        private FileStream _file;

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public bool DiscardNull { get; set; }
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public int ReadBufferSize { get; set; }
        public int WriteBufferSize { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsDisposed { get; private set; }
        public bool IsOpen { get { return _file != null; } }
        public bool PhysicalIsOpen { get { return _file != null; } }

        public SerialPortStream()
        {
        }

        public SerialPortStream(string port)
        {
            PortName = port;
        }

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits, Handshake handshake)
        {
            PortName = port;
            BaudRate = baud;
        }

        public void Open()
        {
            _file = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }

        public void Close()
        {
            if (_file != null) _file.Dispose();
            _file = null;
            IsDisposed = true;
        }
    }
}
