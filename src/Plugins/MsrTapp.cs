using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Reaches the CPU's model specific registers through the driver API.
    /// </summary>
    public class MsrCaller : IMsrCaller
    {
        public MsrCaller(IDtpLog log)
        {
        }
    }

    public class MsrTapp : IMsrTapp, ITappMarker
    {
        private IMsrCaller msrCaller;

        public MsrTapp(IMsrCaller msrCaller)
        {
            this.msrCaller = msrCaller;
        }
    }
}
