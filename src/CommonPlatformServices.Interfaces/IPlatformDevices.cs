using System;
using System.Collections;
using System.Collections.Generic;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// The system's battery charger.
    /// </summary>
    public interface ICharger
    {
        BitArray GetStatus();
        int GetId();
        int GetDesignVoltage();
        int GetDesignCurrent();
        int GetDesignPowerDynamic();
        DateTime GetManufactureDate();
        int GetSerialNumber();
        int GetDesignPowerStatic();
        bool IsPsidValid();
        bool GetAcPresent();
    }

    /// <summary>
    /// The system's AC adaptor.
    /// </summary>
    public interface IAdaptor
    {
        ushort GetId();
        ushort GetDesignPower();
    }

    /// <summary>
    /// A3 functions (AH) of the PAID diagnostics.
    /// </summary>
    public enum PaidRequest : byte
    {
        TestsResults = 0x40,
        TestsBlocked = 0x41,
        TestsSupported = 0x42,
        TestsResultsHistory = 0x43,
        FeaturesSupported = 0x44,
        FeaturesStatus = 0x45
    }

    /// <summary>
    /// PAID diagnostics: each answer is the bits of EBX, ECX and EDX.
    /// </summary>
    public interface IPaid
    {
        BitArray? GetTestsResults();
        BitArray? GetTestsBlocked();
        BitArray? GetTestsSupported();
        BitArray? GetTestsResultsHistory();
        BitArray? GetFeaturesSupported();
        BitArray? GetFeaturesStatus();
    }

    /// <summary>
    /// The system's serial EEPROM.
    /// </summary>
    public interface ISEeprom
    {
        ushort GetSEepromReservedBlockSize();
        ushort GetSEepromPageSize();
        BitArray? ReadSEepromPage(ushort page);
    }

    public enum LidSwitchState
    {
        Closed = 0,
        Open = 1
    }

    public enum InverterLampStatus
    {
        Off = 0,
        On = 1
    }

    public enum InverterType
    {
    }

    public enum InverterMode
    {
    }

    public enum InverterVendorId
    {
    }

    public record struct FaultStatusFlag
    {
        public int SomeFault;
        public int ThermalFault;
        public int OverCurrentFailure;
        public InverterLampStatus LampStatus;
    }

    public record struct InverterALSLimit
    {
        public ushort CurrentLowHighBrightnessValue;
        public ushort AbsoluteLowHighBrightnessValue;
    }

    /// <summary>
    /// The LCD panel and its inverter.
    /// </summary>
    public interface ILcd
    {
        ushort RetrievePanelId();
        ushort RetrieveMaxLcdBrightnessLevel();
        ushort RetrieveLcdCurrentBrightnessLevel();
        void SetLcdCurrentBrightnessLevel(ushort brightnessLevel);
        LidSwitchState GetLcdLidCurrentState();
        void StartPanelSelfTest();
        void StopPanelSelfTest();
        InverterLampStatus ReadInverterLampStatus();
        InverterType ReadInverterType();
        InverterMode RetrieveInverterMode();
        void SetInverterMode(InverterMode inverterMode);
        FaultStatusFlag RetrieveInverterFaultStatus();
        InverterVendorId RetrieveInverterVendorId();
        ushort RetrieveInverterALSBrightness();
        InverterALSLimit RetrieveInverterALSLowLimit();
        void SetInverterALSLowLimit(ushort limit);
        InverterALSLimit RetrieveInverterALSHighLimit();
        void SetInverterALSHighLimit(ushort limit);
        void LampControl(ushort value);
    }

    /// <summary>
    /// An installed item: its type (BL), status (BH), data (ECX) and asset information.
    /// </summary>
    public record InstalledItemStatus(byte Type, byte Status, uint Data, string AssetInfo);

    /// <summary>
    /// Miscellaneous BIOS services.
    /// </summary>
    public interface IMisc
    {
        void DisableHardwareSMIs();
        void RestoreHardwareSMIs();
        bool SetOneTimeBootDevice(CommonPlatformServices.BootDevice bootDevice);
        int GetDeviceIdAndVendorId(int deviceType, bool deviceId = false);
        int GetDeviceStatus(int deviceType);
        List<InstalledItemStatus>? InstalledItemStatusCheck();
        ushort? RevisionCheck();
    }

    public enum BiosLogType
    {
        General = 0,
        Power = 1,
        Crisis = 2,
        Thermal = 3,
        BiosLed = 4
    }

    /// <summary>
    /// An entry of the BIOS log.
    /// </summary>
    public interface IBiosLogInstance
    {
        BiosLogType Type { get; }
        int Index { get; }
        byte[] RawBuffer { get; }
    }

    /// <summary>
    /// The BIOS log and the POST progress codes.
    /// </summary>
    public interface IBiosLog
    {
        List<IBiosLogInstance>? EnumerateBiosLogByType(BiosLogType type);
        bool ClearBiosLog() => throw new NotImplementedException();
        List<ushort> GetProgressCode(bool current = false, bool pwrEvent = false) => throw new NotImplementedException();
        bool SetProgressCode(int index, ushort setCode) => throw new NotImplementedException();
    }

    /// <summary>
    /// The memory SPD of one memory device (SMBIOS type 17 handle).
    /// </summary>
    public interface ISpd
    {
        int Handle { get; }
        byte[] GetData(int baseBlocks, int count);
        int GetSize();
        int GetCustomerUseAreaBase();
        int GetCustomerUseAreaSize();
    }

    /// <summary>
    /// The system's SMBIOS tables.
    /// </summary>
    public interface ISmBios
    {
        /// <summary>
        /// The SPD of each memory device (type 17 structure) of the tables.
        /// </summary>
        List<ISpd> GetMemoryDeviceSpds();
    }
}
