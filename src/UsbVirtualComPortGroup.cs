/*
 * Keeps a list of virtual COM ports as a set keyed by port name and reconciles it against a
 * freshly built group. Matches tells whether two groups hold the same names. AddNew appends names
 * not yet present. RemoveMissing destroys and drops ports whose names are absent from the new
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RJCP.IO.Ports;
using Utils;

namespace USBClassLibrary
{
    // A group of virtual COM ports, such as USB physical interfaces that implement more than one port.
    internal class UsbVirtualComPortGroup
    {
        private List<UsbVirtualComPort> _ports;

        public bool contains_ports
        {
            get { return ((_ports != null) && (_ports.Count > 0)); }
        }
        public List<UsbVirtualComPort> serial_ports
        {
            get { return _ports; }
        }

        public UsbVirtualComPortGroup()
        {
            _ports = new List<UsbVirtualComPort>();
        }

        #region Public methods
        /// <summary>
        /// Each port is destroyed in turn. A failure is reported and the loop goes on, so one
        /// faulty port does not stop the others, and the list is emptied afterwards.
        /// </summary>
        public void DiscardAll()
        {
            if (_ports.Count > 0)
            {
                for (int i = 0; i < _ports.Count; i++)
                {
                    try
                    {
                        _ports[i].Destroy();
                    }
                    catch (Exception ex)
                    {
                        ex.ReportProblem();
                    }
                }
                _ports.Clear();
            }
        }
        /// <summary>
        /// Returns false and leaves the list unchanged when a port with the same name is already
        /// held.
        /// </summary>
        internal bool Add(UsbVirtualComPort usb_port)
        {
            if (!PortIsInGroup(usb_port))
            {
                _ports.Add(usb_port);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Counts must be equal and every name here must be found in the other group. For example,
        /// COM3, COM4 against COM4, COM3 matches, while COM3 against COM3, COM5 fails on the
        /// counts.
        /// </summary>
        internal bool Matches(UsbVirtualComPortGroup new_com_ports)
        {
            bool matches = false;
            if (_ports.Count == new_com_ports._ports.Count)
            {
                matches = true;
                int i = 0;
                while (matches && (i < _ports.Count))
                {
                    matches = new_com_ports.PortIsInGroup(_ports[i]);
                 
                    i++;
                }
            }
            return matches;
        }
        internal bool AddNew(UsbVirtualComPortGroup new_com_ports)
        {
            bool changed = false;
            foreach (UsbVirtualComPort port in new_com_ports.serial_ports)
            {
                if (!PortIsInGroup(port))
                {
                    _ports.Add(port);
                    changed = true;
                }
            }
            return changed;
        }
        internal bool RemoveMissing(UsbVirtualComPortGroup new_com_ports)
        {
            bool changed = false;
            if (_ports != null && new_com_ports != null)
            {
                int index = 0;
                // The index only advances when a port is kept, because RemoveAt shifts the next
                // port into the current slot. With COM3, COM4, COM5 and COM4 missing, index stays
                // at 1 after the removal and then reads COM5.
                while (index < _ports.Count)
                {
                    UsbVirtualComPort port = _ports[index];
                    lock (port) // Block USBCommChannel.Write() and Read() for finishing writing and reading request prior to destruction of the port
                    {
                        if (!new_com_ports.PortIsInGroup(port))
                        {
                            port.Destroy();

                            _ports.RemoveAt(index);
                            changed = true;
                        }
                        else
                        {
                            index++;
                        }
                    }
                }
            }
            return changed;
        }
        #endregion

        #region Private methods

        private bool PortIsInGroup(UsbVirtualComPort usb_port)
        {
            int index;
            return PortIsInGroup(usb_port, out index);
        }
       
        private bool PortIsInGroup(UsbVirtualComPort usb_port, out int index)
        {
            
            bool found = false;
            index = -1;
            // Names are compared case-sensitively with string.Compare. The scan stops at the first
            // hit, and index stays -1 when nothing matches.
            for (int i = 0; (!found) && (i < _ports.Count); i++)
            {
                if (string.Compare(usb_port.name, _ports[i].name) == 0)
                {
                    found = true;
                    index = i;
                }
            }
            return found;
        }

        #endregion
    }
}
