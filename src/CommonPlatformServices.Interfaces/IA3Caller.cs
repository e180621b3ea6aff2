using System;
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// The registers of an SMI call, readable as double words (D), words (W) and bytes (H).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Regs
    {
        [FieldOffset(0)] public DWordRegs D;
        [FieldOffset(0)] public WordRegs W;
        [FieldOffset(0)] public ByteRegs H;

        [StructLayout(LayoutKind.Sequential)]
        public struct DWordRegs
        {
            public uint Eax;
            public uint Ebx;
            public uint Ecx;
            public uint Edx;
            public uint Esi;
            public uint Edi;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct WordRegs
        {
            [FieldOffset(0)] public ushort Ax;
            [FieldOffset(4)] public ushort Bx;
            [FieldOffset(8)] public ushort Cx;
            [FieldOffset(12)] public ushort Dx;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct ByteRegs
        {
            [FieldOffset(0)] public byte Al;
            [FieldOffset(1)] public byte Ah;
            [FieldOffset(4)] public byte Bl;
            [FieldOffset(5)] public byte Bh;
            [FieldOffset(8)] public byte Cl;
            [FieldOffset(9)] public byte Ch;
            [FieldOffset(12)] public byte Dl;
            [FieldOffset(13)] public byte Dh;
        }
    }

    /// <summary>
    /// Makes A3 SMI calls to the BIOS through one transport.
    /// </summary>
    public interface IA3Caller
    {
        /// <summary>
        /// Raised after each SMI.
        /// </summary>
        event EventHandler<SmiEventArgs>? SmiOccurred;

        /// <summary>
        /// Executes the SMI with the given registers; the BIOS's answer is left in them.
        /// </summary>
        void ExecSmi(ref Regs regs);

        /// <summary>
        /// Executes the SMI with a data buffer of the given size and returns the buffer the BIOS filled.
        /// </summary>
        /// <param name="keepBufferOnError">Whether to return the buffer when AX holds an error code (else an empty buffer is returned)</param>
        byte[] SendA3WithRetBuff(ref Regs regs, uint bufferSize, bool keepBufferOnError = false);

        /// <summary>
        /// Executes the A3 function (AH) with BL and BH and returns the registers.
        /// </summary>
        Regs SendA3Cmd(byte function, byte bl, byte bh);

        /// <summary>
        /// Executes the A3 function (AH) with BL and BH and returns AX.
        /// </summary>
        ushort SendA3CmdRetVal(byte function, byte bl, byte bh);

        /// <summary>
        /// Executes the A3 function (AH) with BL and BH and returns AX and BX.
        /// </summary>
        (ushort AX, ushort BX) SendA3CmdRetAxBxVal(byte function, byte bl, byte bh);

        /// <summary>
        /// Whether AX holds a success answer rather than an error code (0xFFF0 to 0xFFFF).
        /// </summary>
        bool IsCommandSuccess(ushort ax);
    }
}
