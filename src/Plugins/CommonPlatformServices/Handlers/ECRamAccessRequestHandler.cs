using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    [SupportedOSPlatform("windows")]
    public class ECRamAccessRequestHandler : BaseDataRetrieveRequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public ECRamAccessRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, methods.EcRamAccessor, log, SupportedDataRetrievalInterface.WmiEcRam)
        {
        }

        /// <summary>
        /// throws, this needs to be over-ridden by successors
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            throw new NotImplementedException("ECRamAccessRequestHandler.GetInstances() : Needs to be overridden by successor");
        }

        /// <summary>
        /// executes the method against the Ec Ram Access instance.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="functionName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public override List<Object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params Object[] parameters)
        {
            // sanitize the input parameters
            ValidateExecuteParameters(handler, retrieverInstances, functionName, parameters);

            return ExecuteMethod(handler, retrieverInstances, retrieverInstances?.EcRamAccessInstance, functionName, parameters);
        }
    }
}
