/*
 * Reads the battery PPID string, with a buffer size of 256 on ARM, else _buffSize.
 */
namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public partial class A3CallerBattery
{
    public string GetEppid()
    {
        return GetBatteryString(BatteryLocation, StringRequestDataCode.BatteryPpidString, _isRunOnArmOS ? 256u : _buffSize);
    }
}
