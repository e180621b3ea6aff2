using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;


namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// This proxy is created to enable the client to get BIOS log information
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class BiosLogProxy : BaseProxy, IBiosLog
    {

        public BiosLogProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log) :
            base(new DataRetrieverInstanceSet()
            {
                WmiInstance = new A3CallerBiosLog(methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerBiosLog(methodSet.SwSmiCaller, log),
                ECMmioInstance = new EcMmioBiosLog(methodSet.EcMmioCaller, log)
            }, handlers)
        {

        }

        /// <summary>
        /// This function is used to return system design power information.
        /// </summary>
        public ushort GetDesignPower()
        {
            return (ushort)Handlers.Value.Execute(Handlers, Instances, "GetDesignPower").First();
        }

        /// <summary>
        /// Gets BIOS logs of the given type.
        /// </summary>
        public List<IBiosLogInstance> EnumerateBiosLogByType(BiosLogType type)
        {
            return (List<IBiosLogInstance>)Handlers.Value.Execute(Handlers, Instances, "EnumerateBiosLogByType", type).First();
        }
        /// <summary>
        /// This interface will clear BIOS Log.
        /// </summary>
        /// <returns>True if log cleared, else false</returns>
        public bool ClearBiosLog()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "ClearBiosLog").First();
        }

        /// <summary>
        /// This function is used to get Current and Previous POST codes.
        /// </summary>
        /// <returns>Returns the list of POST codes.</returns>
        public List<ushort> GetProgressCode(bool current = false, bool pwrEvent = false)
        {
            return (List<ushort>)Handlers.Value.Execute(Handlers, Instances, "GetProgressCode", current, pwrEvent).First();
        }

        /// <summary>
        /// This function is used to set Progress code.
        /// </summary>
        /// <param name="index">It specifies which index to set progress code to.</param>
        /// <param name="setCode">Progress code to set.</param>
        /// <returns>True if successful, else false.</returns>
        public bool SetProgressCode(int index, ushort setCode)
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "SetProgressCode", index, setCode).First();
        }
    }
}
