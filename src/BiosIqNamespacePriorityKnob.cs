using System;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for BIOS IQ namespace priority knob for BIOS Intf CFDB and IPL layout
    /// </summary>
    public enum BiosIqNamespacePriorityKnob
    {
        LogAllPriorities,
        LogMediumToCriticalOnly,
        LogHighToCriticalOnly,
        LogCriticalOnly
    }
}
