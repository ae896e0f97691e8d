/*
 * Extends a USB device description, which the base builds from vendor id, product id and an
 * optional description string, with supported baud rates and a COM port order value.
 */
using System;

namespace USBClassLibrary
{
    public class UsbDescriptionVCP : UsbDescription
    {
        private int[] _baudrates;
        public int[] baudrates { get { return _baudrates; } }

        private UInt32 _port_com_order;
        public UInt32 port_com_order { get { return _port_com_order; } }

        public UsbDescriptionVCP(UInt32 vid_, UInt32 pid_, int[] baudrates_, UInt32 port_com_order_, string ftdi_description_ = "")
            : base(vid_, pid_, ftdi_description_)
        {
            _baudrates = baudrates_;
            _port_com_order = port_com_order_;
        }
    }
}
