using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Decodes the EC fan data: the install check (number of fans, then the type of each) and the speed (RPM word).
    /// </summary>
    public static class EcMmioFanHelper
    {
        public static IEnumerable<(int Index, FanType Type)> GetInstalledFans(byte[] data) =>
            Enumerable.Range(0, data[0]).Select(index => (index, (FanType)data[1 + index]));

        public static int? GetCurrentSpeed(byte[] data) => BitConverter.ToUInt16(data, 0);
    }

    /// <summary>
    /// Decodes the EC thermal data: the number of installed sensors, and a sensor's temperature (°C) and class.
    /// </summary>
    public static class EcMmioThermalHelper
    {
        public static int GetNumberOfInstalledSensors(byte[] data) => data[0];

        public static (sbyte Temperature, ThermalType Class) GetThermalTemperatureAndClass(byte[] data) => ((sbyte)data[0], (ThermalType)data[1]);
    }
}
