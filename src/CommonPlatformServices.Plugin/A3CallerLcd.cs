using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Exceptions;



namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// LCD and inverter functions reached through SMI with AL=0xA3 and AH=0x52. BL picks the
    /// function. Failures reported in AX become a DtpException rather than a return value.
    /// </summary>
    public class A3CallerLcd(IA3Caller caller) : ILcd
    {
        private readonly IA3Caller _caller = caller;
        // A3 Parameter Values(AL = 0xA3, AH = 0x52, BL submember ?BL?):
        const int _RetrievePanelId = 0;// Retrieve Panel ID.
        const int _RetrieveMaxLcdBrightnessLevel = 2;// Retrieve Max LCD Brightness Level.
        const int _RetrieveLcdCurrentBrightnessLevel = 3;// Retrieve LCD current brightness level.
        const int _SetLcdCurrentBrightnessLevel = 4;// Set LCD current brightness level.
        const int _LcdLidCurrentState = 5;//  Retrieve LCD Lid current state.

        // Panel Testing:
        // Operation: Start the panel test mode which is invisible to the user.This is intended to run as a background function to
        // continuously test during the burn in cycle.
        // *AL: 0A3h
        // *AH: 052h
        // *BL: Submember(06h)
        // // Start Panel Self Test.
        // *Registers used: AL, BL, AH, BH, and CH.

        // Operation: Stop the panel test mode.
        // *AL: 0A3h
        // *AH: 052h
        // *BL: Submember(07h)
        // // Stop Panel Self Test.
        // *Registers used: AL, BL, AH, BH, and CH.

        // Inverter functions:
        // Inverter Manisfacturer needs to implement A3 command for LCD BIOS support.
        // // Operation: Read Inverter Lamp Status.
        // *AL: 0A3h
        // *AH: 052h
        // *BL: Submember(08h)

        const int _RetrieveInverterLampStatus = 8;// Read Inverter Lamp Status.
        const int _ReadInverterType = 9;// Read Inverter Type
        const int _ReadInverterMode = 10;// Read Inverter Mode.
        const int _SetInverterMode = 11;// Set Inverter Mode.
                                        // Note: The Retrieve Inverter Fault Staus function is deprecated. All panels should be
                                        // Interface compliant. According to DAS document, all interface's inverters respond to
                                        // query protocol: address FA, command sequence 80h, 20h to get normal ("OK", 01h) vs.
                                        // faulted (80h) state.
        const int _RetrieveInverterVendorId = 13;// Retrieve Inverter Vendor ID.
        const int _RetrieveInverterALSBrightness = 14;// Retrieve Inverter ALS Brightness.
        const int _SetInverterALSLowLimit = 16;// Set Inverter ALS Low Limit.
        const int _SetInverterALSHighLimit = 18; // Set Inverter ALS High Limit.
        const int _LampControl = 19; // Lamp Control.


        /// <summary>
        /// BX is written as a whole word, so BL carries the submember and BH is zero. The reply is
        /// read back from the same BX register.
        /// </summary>
        private ushort SendA3Call(ushort bx)
        {
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x52;
            callRegs.W.Bx = bx;
            _caller.ExecSmi(ref callRegs);

            // BX is only returned after AX passes this check, because on failure BX holds no
            // result.
            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                throw new DtpException($"No panel detected or function is not supported (AX is 0x{callRegs.W.Ax:X})");
            }
            return callRegs.W.Bx;
        }
        /// <summary>
        /// Setter form: the new value travels in CX, and no register is read back after the status
        /// check.
        /// </summary>
        private void SendA3Call(ushort bx, ushort cx)
        {
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x52;
            callRegs.W.Bx = bx;
            callRegs.W.Cx = cx;
            _caller.ExecSmi(ref callRegs);

            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                throw new DtpException($"No panel detected or function is not supported (AX is 0x{callRegs.W.Ax:X})");
            }
        }
        public ushort RetrievePanelId()
        {
            // LCD Get Panel ID
            return SendA3Call(_RetrievePanelId);
        }

        public ushort RetrieveMaxLcdBrightnessLevel()
        {
            return SendA3Call(_RetrieveMaxLcdBrightnessLevel);
        }

        public ushort RetrieveLcdCurrentBrightnessLevel()
        {
            return SendA3Call(_RetrieveLcdCurrentBrightnessLevel);
        }

        public void SetLcdCurrentBrightnessLevel(ushort brightnessLevel)
        {

            SendA3Call(_SetLcdCurrentBrightnessLevel, brightnessLevel);
        }

        public LidSwitchState GetLcdLidCurrentState()
        {

            // The raw BX word becomes the enum as it is. A C# cast does not require it to match a
            // named member.
            return (LidSwitchState)SendA3Call(_LcdLidCurrentState);

        }

        public void StartPanelSelfTest()
        {
            // 0x52 and 6 match AH and submember 06h listed above. The returned status is dropped,
            // so this method never checks AX.
            _ = _caller.SendA3Cmd(0x52, 6, 0x00);
        }

        public void StopPanelSelfTest()
        {
            _ = _caller.SendA3Cmd(0x52, 7, 0x00);
        }

        public InverterLampStatus ReadInverterLampStatus()
        {

            return (InverterLampStatus)SendA3Call(_RetrieveInverterLampStatus);

        }

        public InverterType ReadInverterType()
        {

            return (InverterType)SendA3Call(_ReadInverterType);

        }

        public InverterMode RetrieveInverterMode()
        {

            return (InverterMode)SendA3Call(_ReadInverterMode);

        }

        public void SetInverterMode(InverterMode inverterMode)
        {
            SendA3Call(_SetInverterMode, (ushort)inverterMode);
        }

        /// <summary>
        /// Submember 12 is written straight into BL and has no named constant.
        /// </summary>
        public FaultStatusFlag RetrieveInverterFaultStatus()
        {

            Regs callRegs = new();
            // LCD Inverter Fault Status 
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x52;
            callRegs.H.Bl = 12;
            _caller.ExecSmi(ref callRegs);

            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                throw new DtpException(
                    $"{nameof(RetrieveInverterFaultStatus)}: No panel detected or function is not supported (AX is 0x{callRegs.W.Ax:X})");
            }
            else
            {
                // Bits 0 to 3 of BX are each shifted down to 0 or 1. For example, BX = 0x000A
                // (binary 1010) gives SomeFault 0, ThermalFault 1, OverCurrentFailure 0 and
                // LampStatus 1. Higher bits are ignored.
                return new FaultStatusFlag
                {
                    SomeFault = callRegs.W.Bx & (1 << 0),
                    ThermalFault = (callRegs.W.Bx & (1 << 1)) >> 1,
                    OverCurrentFailure = (callRegs.W.Bx & (1 << 2)) >> 2,
                    LampStatus = (InverterLampStatus)((callRegs.W.Bx & (1 << 3)) >> 3),

                };

            }
        }

        public InverterVendorId RetrieveInverterVendorId()
        {

            return (InverterVendorId)SendA3Call(_RetrieveInverterVendorId);

        }

        public ushort RetrieveInverterALSBrightness()
        {


            return SendA3Call(_RetrieveInverterALSBrightness);

        }

        /// <summary>
        /// Submember 15 sits between the named ALS read (14) and the low-limit set (16). Unlike
        /// SendA3Call, this read needs both BX and CX back.
        /// </summary>
        public InverterALSLimit RetrieveInverterALSLowLimit()
        {

            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x52;
            callRegs.H.Bl = 15;
            _caller.ExecSmi(ref callRegs);

            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                throw new DtpException(
                    $"{nameof(RetrieveInverterALSLowLimit)}: No panel detected or function is not supported (AX is 0x{callRegs.W.Ax:X})");
            }
            else
            {
                // BX goes to CurrentLowHighBrightnessValue and CX to
                // AbsoluteLowHighBrightnessValue. The high-limit read uses the same layout.
                return new InverterALSLimit()
                {
                    CurrentLowHighBrightnessValue = callRegs.W.Bx,
                    AbsoluteLowHighBrightnessValue = callRegs.W.Cx
                };
            }

        }

        /// <summary>
        /// Submember 16 is sent with the limit in CX. Nothing is read back, so confirming the
        /// change requires a separate call to RetrieveInverterALSLowLimit.
        /// </summary>
        public void SetInverterALSLowLimit(ushort limit)
        {
            SendA3Call(_SetInverterALSLowLimit, limit);

        }

        /// <summary>
        /// Submember 17 pairs with the high-limit set (18), just as 15 pairs with 16.
        /// </summary>
        public InverterALSLimit RetrieveInverterALSHighLimit()
        {
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x52;
            callRegs.H.Bl = 17;
            _caller.ExecSmi(ref callRegs);

            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                throw new DtpException(
                    $"{nameof(RetrieveInverterALSHighLimit)}: No panel detected or function is not supported (AX is 0x{callRegs.W.Ax:X})");
            }
            else
            {
                return new InverterALSLimit()
                {
                    CurrentLowHighBrightnessValue = callRegs.W.Bx,
                    AbsoluteLowHighBrightnessValue = callRegs.W.Cx
                };
            }
        }

        public void SetInverterALSHighLimit(ushort limit)
        {
            SendA3Call(_SetInverterALSHighLimit, limit);
        }

        /// <summary>
        /// The value is passed through to CX unchanged. This code gives it no range or meaning.
        /// </summary>
        public void LampControl(ushort value)
        {
            SendA3Call(_LampControl, value);

        }
    }

}
