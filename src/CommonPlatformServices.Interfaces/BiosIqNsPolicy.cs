/*
 * Defines numeric codes for BIOS event scenarios, with explicit values running consecutively from
 * 1 to 0x1E (30), so every integer in that range maps to one named case.
 */
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Enum for Scenario - based from IL Generic BIOS Policy (10+BIOS Event columns) – Master
    /// </summary>

    public enum Scenario
    {
        /// <summary>
        /// Numbering starts at 1, so default(Scenario) is 0 and matches no named member.
        /// </summary>
        AtBoot = 1,
        FlashStart = 2,
        FlashEnd = 3,
        ComponentStatus = 4,
        RecoveryTrigger = 5,
        SetupFieldChange = 6,
        LoadDefault = 7,
        F12Flash = 8,
        F12Diag = 9,
        /// <summary>
        /// Values switch to hex here but keep counting by one, 0x0A being 10.
        /// </summary>
        F12OnetimeBoot = 0x0A,
        DiagTrigger = 0x0B,
        DiagErrorEvents = 0x0C,
        DiagInfoEvents = 0x0D,
        UefiVariable = 0x0E,
        RunFlatTire = 0x0F,
        NvramReclaim = 0x10,
        F12BiosSetup = 0x11,
        SystemLog = 0x12,
        PasswordUnlock = 0x13,
        PasswordChange = 0x14,
        GenericMsg = 0x15,
        UefiImageVerification = 0x16,
        SecureBootKeyChange = 0x17,
        DimmChange = 0x18,
        MemoryRx = 0x19,
        IncompleteBoot = 0x1A,
        ServiceOsBoot = 0x1B,
        NoBootMitigationAttempt = 0x1C,
        OcpFuseFaultDetection = 0x1D,
        MitigationFlashPart = 0x1E
    }
}
