/*
 * Holds the state every proxy shares: a set of data-retriever instances and the linked-list node
 * of the handler that receives requests. Derived constructors fill the set through the base call.
 * They may then add more instances with the protected setters, which write into that same set
 * object.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class BaseProxy
    {
        /// <summary>
        /// The setters below change this object in place rather than replacing it.
        /// </summary>
        protected DataRetrieverInstanceSet Instances { get; private set; }
        protected LinkedListNode<BaseDataRetrieveRequestHandler> Handlers { get; private set; }

        public BaseProxy(DataRetrieverInstanceSet instances, LinkedListNode<BaseDataRetrieveRequestHandler> handlers)
        {
            Instances = instances;
            Handlers = handlers;
        }

        protected void SetEcRamAccessInstance(object instance)
        {
            Instances.EcRamAccessInstance = instance;
        }

        protected void SetA3WmiInstance(object instance)
        {
            Instances.WmiInstance = instance;
        }

        protected void SetA3SwSmiInstance(object instance)
        {
            Instances.SwSmiInstance = instance;
        }

        protected void SetOsApiInstance(object instance)
        {
            Instances.OsApiInstance = instance;
        }
    }
}
