/*
 * Represents one thermal sensor read over EC MMIO. GetCurrentTemperatureReading sends the sensor
 * index as one byte, parses temperature and class from the reply, and keeps only the temperature.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    internal class EcMmioThermal : DebugExProperty, IThermal
    {
        private readonly IMmioCaller _caller;
        private readonly IDtpLog _log;

        public EcMmioThermal(int index, ThermalType type, string name, IMmioCaller caller, IDtpLog log)
        {
            this.Index = index;
            this._log = log;
            this._caller = caller;
            this.Type = type;
            this.Name = name;
        }

        public int Index { get; init; }
        public ThermalType Type { get; init; }
        public string Name { get; init; }

        public TemperatureInfo? GetCurrentTemperatureReading()
        {
            // The parsed class is discarded and both remaining TemperatureInfo values are set to
            // 0.
            return new TemperatureInfo(EcMmioThermalHelper.GetThermalTemperatureAndClass(EcMmioThermalRequest.SendThermalTemperatureAndClassRequest(_caller,
                new byte[] {(byte)Index}).Data.Data).Temperature, 0, 0);

        }

    }
}
