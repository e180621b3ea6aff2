/*
 * Builds the EC RAM fan and thermal handlers. Each GetInstances counts devices through
 * _methodsSet.EcRamAccessor, then builds a wrapper per index to read its type, name and id, and
 * hands these to a proxy that carries the methods set and chain node.
 */
using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Finds the fans that the EC RAM lists.
    /// </summary>
    public class ECRamAccessFanRequestHandler : ECRamAccessRequestHandler
    {
        public ECRamAccessFanRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, log)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var fans = new List<Object>();
            // The count call sits in the loop condition, so it runs before every pass: count plus
            // one times in all.
            for (int index = 0; index < EcRamAccessFan.GetFanCount(_methodsSet.EcRamAccessor); index++)
            {
                var fan = new EcRamAccessFan(_methodsSet.EcRamAccessor, index, _log);
                // Name and item id come from the EC RAM wrapper rather than being built here.
                fans.Add(new FanProxy(index, fan.Type, fan.Name, fan.ItemId, _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {fans.Count} fans from EC RAM access WMI.");
            return fans;
        }
    }

    /// <summary>
    /// Finds the thermal sensors that the EC RAM lists.
    /// </summary>
    public class ECRamAccessThermalRequestHandler : ECRamAccessRequestHandler
    {
        public ECRamAccessThermalRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, log)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var thermals = new List<Object>();
            // As with fans, GetSensorCount runs again before each pass.
            for (int index = 0; index < EcRamAccessThermal.GetSensorCount(_methodsSet.EcRamAccessor); index++)
            {
                var thermal = new EcRamAccessThermal(_methodsSet.EcRamAccessor, index, _log);
                thermals.Add(new ThermalProxy(index, thermal.Type, thermal.Name, _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {thermals.Count} thermal sensors from EC RAM access WMI.");
            return thermals;
        }
    }
}
