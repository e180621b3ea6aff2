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
    /// Implements the Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.ISEeprom interface methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SEepromProxy : BaseProxy, ISEeprom
    {
        /// <inheritdoc />
        public SEepromProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log)
            : base(new()
            {
                WmiInstance = new A3CallerSEeprom(methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerSEeprom(methodSet.SwSmiCaller, log)
            }, handlers) { }

        #region ISEeprom Specific

        /// <inheritdoc />
        public ushort GetSEepromReservedBlockSize()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public ushort GetSEepromPageSize()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public BitArray ReadSEepromPage(ushort page)
            => (BitArray)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, page).First();

        #endregion

    }
}
