/*
 * Exposes charger readings by sending each method name to the current handler, with an instance
 * set of WMI and SW SMI charger callers. The first element of the result is then cast to the
 * declared type. Unlike the battery and fan proxies, it adds no instances after construction, so
 * those two callers are the only ones it provides.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class ChargerProxy : BaseProxy, ICharger
    {
        public ChargerProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers) :
            base(new DataRetrieverInstanceSet()
            {
                WmiInstance = new A3CallerCharger(methodSet.WmiCaller),
                SwSmiInstance = new A3CallerCharger(methodSet.SwSmiCaller)
            }, handlers)
        { }
        /// <summary>
        /// A null from the handler comes back as a null BitArray; the value-type getters below
        /// throw in that case instead.
        /// </summary>
        public BitArray GetStatus()
        {
            return (BitArray)Handlers.Value.Execute(Handlers, Instances, "GetStatus").First();
        }
        /// <summary>
        /// Cast to int here, whereas the adaptor proxy reads its GetId as ushort. Unboxing succeeds
        /// only if the handler boxed the matching type for each.
        /// </summary>
        public int GetId()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetId").First();
        }
        public int GetDesignVoltage()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignVoltage").First();
        }
        public int GetDesignCurrent()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignCurrent").First();
        }
        public int GetDesignPowerDynamic()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignPowerDynamic").First();
        }
        public DateTime GetManufactureDate()
        {
            return (DateTime)Handlers.Value.Execute(Handlers, Instances, "GetManufactureDate").First();
        }
        public int GetSerialNumber()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetSerialNumber").First();
        }
        public int GetDesignPowerStatic()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignPowerStatic").First();
        }
        public bool IsPsidValid()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "IsPsidValid").First();
        }
        public bool GetAcPresent()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetAcPresent").First();
        }
    }
}
