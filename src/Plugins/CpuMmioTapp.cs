/*
 * Exposes CPU register values read through the injected MMIO caller at fixed MCHBAR offsets. Raw
 * 32- or 64-bit reads are either wrapped in typed values or masked down. Every property read goes
 * to the caller again, and nothing is cached. Only the two configurable TDP levels go through the
 * zero check.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public class CpuMmioTapp : ICpuMmioTapp, ITappMarker
    {
        private ICpuMmioCaller mmioCaller;

        public CpuMmioTapp(ICpuMmioCaller mmioCaller)
        {
            this.mmioCaller = mmioCaller;
        }

        /// <summary>
        /// A read of exactly zero is taken to mean the register is absent, so it throws instead of
        /// returning. The offset prints as four hex digits, so 0x5F40 gives MCHBAR+5F40h.
        /// </summary>
        private UInt64 ReadAndCheckMmio64(int offset)
        {
            Int64 value = mmioCaller.ReadCpuMmio64(offset);
            if (value == 0)
            {
                throw new NotSupportedException($"MCHBAR+{offset:X04}h is not supported on this SKU");
            }

            return (ulong)value;
        }

        public ThermalStatus ThermalStatusGT
        {
            get { return new ThermalStatus(BitConverter.GetBytes(mmioCaller.ReadCpuMmio32(0x59C0))); }
        }

        public TemperatureTarget TemperatureTarget
        {
            get { return new TemperatureTarget(BitConverter.GetBytes(mmioCaller.ReadCpuMmio32(0x599C))); }
        }

        public UInt32 PrimaryPlane0Temperature
        {
            // Keeps only the low 8 bits of the 32-bit read, so 0x00001234 yields 0x34.
            get { return (UInt32)(mmioCaller.ReadCpuMmio32(0x597C) & 0x000000FF); }
        }

        public PackagePowerLimit PackagePowerLimit
        {
            get { return new PackagePowerLimit((ulong)mmioCaller.ReadCpuMmio64(0x59A0)); }
        }

        public ConfigurableTDPLevel ConfigurableTDPLevel1
        {
            get { return new ConfigurableTDPLevel(ReadAndCheckMmio64(0x5F40)); }
        }

        public ConfigurableTDPLevel ConfigurableTDPLevel2
        {
            get { return new ConfigurableTDPLevel(ReadAndCheckMmio64(0x5F48)); }
        }
    }
}
