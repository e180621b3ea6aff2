using System;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for BIOS IQ namespace storage knob for BIOS Intf CFDB and IPL layout
    /// </summary>
    public enum BiosIqNamespaceStorageDestinationKnob
    {
        UseIqAgentStorageValue,
        Nvram,
    }
}
