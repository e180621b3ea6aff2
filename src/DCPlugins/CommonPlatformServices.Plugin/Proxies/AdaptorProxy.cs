/*
 * Exposes adaptor readings by passing each method name to the current handler, with an instance
 * set holding WMI and SW SMI adaptor callers. Each getter unboxes the first element of the
 * handler's result to ushort.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class AdaptorProxy : BaseProxy, IAdaptor
    {
        public AdaptorProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers) :
            base(new DataRetrieverInstanceSet()
            {
                WmiInstance = new A3CallerAdaptor(methodSet.WmiCaller),
                SwSmiInstance = new A3CallerAdaptor(methodSet.SwSmiCaller)
            }, handlers)
        { }
        public ushort GetId()
        {
            // Unboxing needs a boxed ushort exactly, and First throws if the returned sequence is
            // empty.
            return (ushort)Handlers.Value.Execute(Handlers, Instances, "GetId").First();
        }
        public ushort GetDesignPower()
        {
            return (ushort)Handlers.Value.Execute(Handlers, Instances, "GetDesignPower").First();
        }
    }
}
