/*
 * Holds a USB vendor and product ID pair with an optional description text. The values are set
 * only through the constructor, and the IDs can be rendered as a short readable label.
 */
using System;

namespace USBClassLibrary
{
    /// <summary>
    /// 
    /// Stores USB device description - VID/PID 
    /// 
    /// </summary>
    public class UsbDescription
    {
        public string ftdi_description
        {
            get { return _ftdi_description; }
        }
        public uint pid
        {
            get { return _pid; }
        }
        public uint vid
        {
            get { return _vid; }
        }
        public string readable_text
        {
            // Each ID is printed as lowercase hex padded to four digits, so vid 0x1a2 and pid 0x3
            // give USB[vid 0x01a2; pid 0x0003].
            get { return "USB[vid " + String.Format("0x{0:x4}",vid) + "; " + "pid " + String.Format("0x{0:x4}",pid) + "]"; }
        }

        private string _ftdi_description;
        private uint _pid;
        private uint _vid;

        public UsbDescription(uint vid, uint pid, string ftdi_description = "")
        {
            _vid = vid;
            _pid = pid;
            _ftdi_description = ftdi_description;
        }
    }
}
