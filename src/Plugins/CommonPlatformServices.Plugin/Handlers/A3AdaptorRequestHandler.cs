using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// This is an A3 Retrieval Handler that creates an instance of AdaptorProxy
    /// </summary>
    public class A3AdaptorRequestHandler : A3RequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public A3AdaptorRequestHandler(IDataRetrieverMethodsSet methods, object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// the virtual of this generates an AdaptorProxy device rather than a NULL device
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            // it's literally the entire point of this to make an adaptor, because this successor only exists for AdaptorProxy
            // return it as a list, so callers can iterate over it happily.
            return new List<Object>() { new AdaptorProxy(_methodsSet, handler) };
        }
    }
}
