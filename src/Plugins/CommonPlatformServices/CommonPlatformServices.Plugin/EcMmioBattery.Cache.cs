using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    public sealed partial class EcMmioBattery
    {
        /// <summary>
        /// Reads the battery's numeric data, updates the cache with all of it and returns the parsed value.
        /// </summary>
        private object GetAndUpdateCacheNumeric<T>(Func<byte[], T> bufferParser) =>
            GetAndUpdateCache(_caller.SendBatteryNumericDataRequest, bufferParser, UpdateBatteryNumericDataCache)!;

        /// <summary>
        /// Reads the battery's string data, updates the cache with all of it and returns the parsed value.
        /// </summary>
        private object GetAndUpdateCacheString(Func<byte[], string> bufferParser) =>
            GetAndUpdateCache(_caller.SendBatteryStringDataRequest, bufferParser, UpdateBatteryStringDataCache);
    }
}
