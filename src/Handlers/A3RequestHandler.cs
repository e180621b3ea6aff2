using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public class A3RequestHandler : BaseDataRetrieveRequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public A3RequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// throws, this needs to be over-ridden by successors
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            throw new NotImplementedException("A3RequestHandler.GetInstances() : Needs to be overridden by successor");
        }

        public override List<object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params object[] parameters)
        {
            // sanitize the input parameters
            ValidateExecuteParameters(handler, retrieverInstances, functionName, parameters);

            // which interface do we use to make the query
            object retrievalInstance = _intf switch
            {
                SupportedDataRetrievalInterface.A3Wmi => retrieverInstances?.WmiInstance,
                SupportedDataRetrievalInterface.A3SwSmi => retrieverInstances?.SwSmiInstance,
                SupportedDataRetrievalInterface.InboundCall => retrieverInstances?.BiosIntfInstance,
                _ => null,
            };

            // this is the set of objects that we'll eventually return
            return ExecuteMethod(handler, retrieverInstances, retrievalInstance, functionName, parameters);
        }
    }
}
