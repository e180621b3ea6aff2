namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// A3 request codes (AH) of the battery functions.
    /// </summary>
    public enum ACPI_REQUEST_CODE : byte
    {
        BATTERY = 0x21
    }

    /// <summary>
    /// Battery information selectors (BH): GET_INFO asks for the battery's first information word.
    /// </summary>
    public enum BATTERY_SELECTOR : byte
    {
        GET_INFO = 0x00
    }
}
