using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for BIOS IQ namespace category knob for BIOS Intf CFDB and IPL layout
    /// </summary>
    public enum BiosIqNamespaceCategoryKnob
    {
        LogAllCategories,
        LogWarningToErrorOnly,
        LogErrorOnly,
    }
}
