using System;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for BIOS IQ Offload Destination for BIOS Intf CFDB and IPL layout
    /// </summary>
    public enum BiosIqOffloadDestination
    {
        OffloadToNvram,
        OffloadToHdd,
    }
}
