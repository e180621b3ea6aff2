/*
 * Exposes one thermal sensor, identified by index, type and name, through several hardware access
 * paths. The constructor builds WMI, SW SMI and BIOS interface callers of one shared caller type,
 * plus an EC MMIO caller, and passes them with the handler chain to the base. It then tries to add
 * an EC RAM access path. Each interface method passes the chain, the instances and its own method
 * name to the first handler's Execute. Readings take the first result and cast it with as, giving
 * null when it is not the expected type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Implements the Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.IThermal interface methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ThermalProxy : BaseProxy, IThermal
    {
        /// <inheritdoc/>
        public int Index { get; }
        /// <inheritdoc/>
        public ThermalType Type { get; }
        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc />
        public ThermalProxy(int index, ThermalType thermalType, string name, IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log)
            : base(new()
            {
                WmiInstance = new A3CallerThermal(index, thermalType, name, methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerThermal(index, thermalType, name, methodSet.SwSmiCaller, log),
                BiosIntfInstance = new A3CallerThermal(index, thermalType, name, methodSet.BiosIntfCaller, log),
                ECMmioInstance = new EcMmioThermal(index, thermalType, name, methodSet.EcMmioCaller, log)
            }, handlers)
        {
            Index = index;
            Type = thermalType;
            Name = name;

            // Try to get the ECIO instance after building the rest on construction.
            try
            {
                // The EC RAM path is set only after the base has built the other instances; if
                // creating or assigning it throws, construction still completes without it.
                SetEcRamAccessInstance(new EcRamAccessThermal(methodSet.EcRamAccessor, index, log));
            }
            catch (Exception exception)
            {
                // The null-conditional skips logging when no log is supplied; the exception detail
                // goes only to debug level.
                log?.Info("Could not assign ECIO instance").Debug(exception);
            }
        }

        #region IThermal Interface implementation

        /// <inheritdoc />
        public TemperatureInfo? GetCurrentTemperatureReading()
            => this.Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First() as TemperatureInfo?;

        /// <inheritdoc />
        public int? ReadTemperatureZone()
            => this.Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First() as int?;

        /// <inheritdoc />
        public void ControlTemperatureZoneReadings(ZoneCommand command)
            => this.Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, command);

        #endregion
    }
}
