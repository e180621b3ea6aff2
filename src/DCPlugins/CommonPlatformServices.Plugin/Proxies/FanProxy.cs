/*
 * Represents one fan and forwards state and speed requests by method name through the handler
 * chain. The instance set holds WMI, SW SMI, BIOS interface and EC MMIO sources, plus EC RAM
 * access when it can be built. Index, type and name are kept on the proxy and also passed to each
 * per-source instance, while the item ID is only kept on the proxy.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;



namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class FanProxy : BaseProxy, IFan
    {
        public int Index { get; }
        public FanType Type { get; }
        public string Name { get; }
        public ItemId ItemId { get; }

        public FanProxy(int index, FanType fanType, string name, ItemId itemId, IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log) :
            base(new DataRetrieverInstanceSet()
            {
                WmiInstance = new A3CallerFan(index, fanType, name, methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerFan(index, fanType, name, methodSet.SwSmiCaller, log),
                BiosIntfInstance = new A3CallerFan(index, fanType, name, methodSet.BiosIntfCaller, log),
                ECMmioInstance = new EcMmioFan(index, fanType, name, methodSet.EcMmioCaller, log)
            }, handlers)
        {
            Index = index;
            Type = fanType;
            Name = name;
            ItemId = itemId;

            // EC RAM access is optional; a failure to build it is logged and the proxy is built
            // without it.
            try
            {
                SetEcRamAccessInstance(new EcRamAccessFan(methodSet.EcRamAccessor, index, log));
            }
            catch (Exception ex)
            {
                log?.Info("Could not assign ECIO instance").Debug(ex);
            }
        }

        public FanState GetCurrentState()
        {
            return (FanState)Handlers.Value.Execute(Handlers, Instances, "GetCurrentState").First();
        }

        /// <summary>
        /// Sends the new state; the returned sequence is ignored.
        /// </summary>
        public void SetCurrentState(FanState fanState)
        {
            Handlers.Value.Execute(Handlers, Instances, "SetCurrentState", fanState);
        }

        /// <summary>
        /// The nullable cast lets a null result come back as null. A boxed int also unboxes to
        /// int?, but any other boxed type throws.
        /// </summary>
        public int? GetCurrentSpeed()
        {
            return (int?)Handlers.Value.Execute(Handlers, Instances, "GetCurrentSpeed").First();
        }

        /// <summary>
        /// The nominal speed is looked up for the state passed in, not for the fan's current state;
        /// the tolerance below works the same way.
        /// </summary>
        public int? GetNominalSpeed(FanState fanState)
        {
            return (int?)Handlers.Value.Execute(Handlers, Instances, "GetNominalSpeed", fanState).First();
        }

        public int? GetSpeedTolerance(FanState fanState)
        {
            return (int?)Handlers.Value.Execute(Handlers, Instances, "GetSpeedTolerance", fanState).First();
        }

        public int? GetNumberValidSamples()
        {
            return (int?)Handlers.Value.Execute(Handlers, Instances, "GetNumberValidSamples").First();
        }

        public int? GetNumberSamplingIntervals()
        {
            return (int?)Handlers.Value.Execute(Handlers, Instances, "GetNumberSamplingIntervals").First();
        }
    }
}
