using System;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for BIOS IQ policy main control knob for BIOS Intf CFDB and IPL layout
    /// </summary>
    public enum BiosIqPolicyMainControlKnob
    {
        DisableLogging,
        EnableLogging
    }
}
