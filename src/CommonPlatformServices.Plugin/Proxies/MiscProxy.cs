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
    /// Implements the Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.IMisc interface methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MiscProxy : BaseProxy, IMisc
    {
        /// <inheritdoc />
        public MiscProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log)
            : base(new()
            {
                WmiInstance = new A3CallerMisc(methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerMisc(methodSet.SwSmiCaller, log)
            }, handlers) { }

        #region IMisc Specific

        /// <inheritdoc />
        public void DisableHardwareSMIs()
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name);

        /// <inheritdoc />
        public int GetDeviceIdAndVendorId(int deviceType, bool deviceId = false)
            => (int)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, deviceType, deviceId).First();

        /// <inheritdoc />
        public int GetDeviceStatus(int deviceType)
            => (int)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, deviceType).First();

        /// <inheritdoc />
        public void RestoreHardwareSMIs()
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name);

        /// <inheritdoc />
        public bool SetOneTimeBootDevice(CommonPlatformServices.BootDevice bootDevice)
            => (bool)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, bootDevice).First();

        /// <inheritdoc />
        public List<InstalledItemStatus> InstalledItemStatusCheck()
            => (List<InstalledItemStatus>)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public ushort? RevisionCheck()
            => (ushort?)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        #endregion
    }
}
