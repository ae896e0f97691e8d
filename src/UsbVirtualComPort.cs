/*
 * Wraps one serial port stream with its name, baud rates, physical object name and an in-use flag.
 * SafelyClose closes the stream if it appears open, waits on it, and swaps in a fresh unopened
 * stream. Destroy, called by the port group, raises NoLongerAvailable, closes the port and then
 * blanks the name.
 */
using System;
using RJCP.IO.Ports;
using Utils;

namespace USBClassLibrary
{
    public class UsbVirtualComPort
    {
        public int baudrate;
        public int[] baudrates_allowed;
        public bool _in_use;
        public RJCP.IO.Ports.SerialPortStream port;

        public event Action<UsbVirtualComPort> NoLongerAvailable;

        public bool in_use
        {
            get { return _in_use; }
            set
            {
                lock (this)
                {
                    _in_use = value;
                }
            }
        }

        public string name = string.Empty;
        public string physical_object_name = string.Empty;

        public UsbVirtualComPort(SerialPortStream port_, string name_, int[] baudrates_allowed_, int baudrate_, string physical_object_name_)
        {
            port = port_;
            name = name_;
            baudrate = baudrate_;
            baudrates_allowed = baudrates_allowed_;
            physical_object_name = physical_object_name_;
        }

        #region Private methods

        /// <summary>
        /// Any exception while probing the state leaves the result at true, so a port whose state
        /// cannot be read is treated as still open.
        /// </summary>
        private bool PortIsOpen(RJCP.IO.Ports.SerialPortStream port)
        {
            bool is_open = true;
            try
            {
                is_open = ((port != null) && !port.IsDisposed && (port.IsOpen || port.PhysicalIsOpen));
            }
            catch
            {
            }
            return is_open;
        }

        //
        // This method may take up to 2 seconds while waiting on the port after closing it.
        //
        public void SafelyClose()
        {
            try
            {
                if (PortIsOpen(port))
                {
                    string port_name = port.PortName;

                    port.Close();
                    Waiter.WaitForConditionWithTimeout<RJCP.IO.Ports.SerialPortStream>(PortIsOpen, port, 2000);
                    // A new stream carrying only the old port name replaces the closed one, so the
                    // object can be opened again later.
                    port = new RJCP.IO.Ports.SerialPortStream();
                    port.PortName = port_name;
                }
            }

            catch (Exception ex)
            {
                ex.ReportProblem();
            }
        }
        #endregion Private methods

        #region Internal methods
        internal void Destroy()
        {
            // Subscribers are told before the port is closed. The name is cleared last, and since
            // groups match ports by name, a destroyed port no longer matches its former name.
            this.NoLongerAvailable.SafeInvoke(this);
            SafelyClose();
            name = string.Empty;
        }
        #endregion
    }
}
