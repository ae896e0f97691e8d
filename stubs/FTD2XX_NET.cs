// Stand-in for FTD2XX_NET, the .NET wrapper of FTDI's D2XX driver (not served by the package registries here): only the
// members UsbClass calls, acting on the stand-in USB device (UsbDevice.cs). Its EEPROM holds the product id that the
// device enumerates with; CyclePort makes it leave under its old product id and arrive under the one in its EEPROM.
using System.Linq;
using UsbStandIn;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND }

        public class FT2232H_EEPROM_STRUCTURE
        {
            public ushort VendorID;
            public ushort ProductID;
        }

        private const ushort FTDI_VID = 0x0403;

        private UsbDevice _device;

        public FT_STATUS OpenByIndex(uint index)
        {
            lock (UsbDevice.plugged) _device = UsbDevice.plugged.Where(device => device.vid == FTDI_VID).ElementAtOrDefault((int)index);
            return (_device == null) ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            if (_device == null) return FT_STATUS.FT_INVALID_HANDLE;
            ee2232h.VendorID = _device.vid;
            ee2232h.ProductID = _device.eeprom_product_id;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            if (_device == null) return FT_STATUS.FT_INVALID_HANDLE;
            _device.eeprom_product_id = ee2232h.ProductID;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS CyclePort()
        {
            if (_device == null) return FT_STATUS.FT_INVALID_HANDLE;
            _device.Unplug();
            _device.Plug();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            _device = null;
            return FT_STATUS.FT_OK;
        }
    }
}
