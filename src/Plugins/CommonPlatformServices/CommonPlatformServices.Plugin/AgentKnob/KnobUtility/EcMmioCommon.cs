/*
 * Extension helpers for EC MMIO responses: a two-byte read and checks on a response's header and
 * payload.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public static class EcMmioCommon
{
    public static UInt16 GetUInt16FromOffset(this byte[] byteArray, int offset)
    {
        // BitConverter uses the machine's byte order.
        return BitConverter.ToUInt16(byteArray, offset);
    }

    public static bool Success(this MmioBuffer response)
    {
        return response.Header.Status == MmioHeader.MmioStatus.MmioStatusSuccess &&
               response.Header.DataLength != 0;
    }

    public static bool IsDataValid(this MmioBuffer response)
    {
        if (response.Data.Data == null)
        {
            return false;
        }

        // An empty or all-zero payload counts as invalid.
        return response.Data.Data.Any(val => val != 0);
    }
}
