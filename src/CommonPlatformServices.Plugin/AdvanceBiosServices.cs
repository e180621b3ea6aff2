namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// A3 functions (AH) of the advanced BIOS services.
    /// </summary>
    internal static class AdvanceBiosServices
    {
        internal enum A3CommandType : byte
        {
            DisableHardwareSMIs = 0x30,
            RestoreHardwareSMIs = 0x31,
            OneTimeBootDevice = 0x32
        }
    }
}
