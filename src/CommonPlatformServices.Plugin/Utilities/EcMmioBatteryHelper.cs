using System;
using System.Linq;
using System.Text;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Decodes the EC battery data blocks (EC MMIO battery requests and the EC RAM battery blocks).
    /// Numeric data: manufacturer access, temperature (0.1 K), voltage (mV), current (mA), relative state of charge (%),
    /// reserved, remaining, full charge capacity (mAh), cycle count, design capacity (mAh), design voltage (mV),
    /// manufacture date (packed) and serial number, little endian.
    /// String data: manufacturer (16 bytes), model (16), chemistry (8) and PPID (24), null padded.
    /// </summary>
    public static class EcMmioBatteryHelper
    {
        public const byte NumericDataSize = 24;
        private const int BlockSize = 32;

        public static bool GetPrimaryInstallCheck(byte[] data) => (data[0] & 0x01) != 0;
        public static bool GetSecondaryInstallCheck(byte[] data) => (data[0] & 0x02) != 0;

        /// <summary>
        /// The number of data blocks after block 0, whose first word is the size of the analytics data.
        /// </summary>
        public static uint GetNumberOfDataBlock(byte[] data) => (uint)((BitConverter.ToUInt16(data, 0) + BlockSize - 1) / BlockSize);

        public static ushort GetManufacturingAccess(byte[] data) => BitConverter.ToUInt16(data, 0);
        public static int GetTemperature(byte[] data) => (BitConverter.ToUInt16(data, 2) - 2731) / 10;
        public static short GetVoltage(byte[] data) => BitConverter.ToInt16(data, 4);
        public static short GetCurrent(byte[] data) => BitConverter.ToInt16(data, 6);
        public static byte GetRSOC(byte[] data) => data[8];
        public static ushort GetCapacity(byte[] data) => BitConverter.ToUInt16(data, 10);
        public static ushort GetFullyCapacity(byte[] data) => BitConverter.ToUInt16(data, 12);
        public static ushort GetCycle(byte[] data) => BitConverter.ToUInt16(data, 14);
        public static ushort GetDesignCapacity(byte[] data) => BitConverter.ToUInt16(data, 16);
        public static ushort GetDesignVoltage(byte[] data) => BitConverter.ToUInt16(data, 18);
        public static ushort GetSerialNumber(byte[] data) => BitConverter.ToUInt16(data, 22);

        public static DateTime GetManufactureDate(byte[] data)
        {
            var rawDate = BitConverter.ToUInt16(data, 20);
            return new DateTime(((rawDate & 0xfe00) >> 9) + 1980, (rawDate & 0x01e0) >> 5, rawDate & 0x001f);
        }

        public static string GetManufacturerString(byte[] data) => GetString(data, 0, 16);
        public static string GetModelString(byte[] data) => GetString(data, 16, 16);
        public static string GetChemistryString(byte[] data) => GetString(data, 32, 8);
        public static string GetPpidString(byte[] data) => GetString(data, 40, 24);

        private static string GetString(byte[] data, int offset, int length) =>
            Encoding.ASCII.GetString(data.Skip(offset).Take(length).TakeWhile(b => b != 0).ToArray());
    }
}
