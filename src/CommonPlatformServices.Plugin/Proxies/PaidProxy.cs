using System.Collections;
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
    /// Implements the Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.IPaid interface methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class PaidProxy : BaseProxy, IPaid
    {
        /// <inheritdoc />
        public PaidProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log)
            : base(new()
            {
                WmiInstance = new A3CallerPaid(methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerPaid(methodSet.SwSmiCaller, log)
            }, handlers) { }

        #region IPaid related methods

        /// <inheritdoc />
        public BitArray GetTestsResults()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray GetTestsBlocked()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray GetTestsSupported()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray GetTestsResultsHistory()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray GetFeaturesSupported()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray GetFeaturesStatus()
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        #endregion

    }
}
