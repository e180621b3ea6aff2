using System;
using System.Linq;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// Sends EC MMIO request buffers to the embedded controller.
    /// </summary>
    public interface IMmioCaller
    {
        MmioBuffer SendRequestBuffer(MmioBuffer requestBuffer);

        bool IsEcMmioWmiInstancePresent { get; }
    }

    /// <summary>
    /// Header of an EC MMIO buffer: command class, status and the length of the data after the sub-commands.
    /// </summary>
    public class MmioHeader
    {
        public enum MmioStatus : byte
        {
            MmioStatusSuccess = 0
        }

        public const int Size = 4;

        public byte CommandClass { get; }
        public MmioStatus Status { get; }
        public ushort DataLength { get; }

        public MmioHeader(byte commandClass, MmioStatus status, ushort dataLength)
        {
            CommandClass = commandClass;
            Status = status;
            DataLength = dataLength;
        }

        public byte[] GetBytes() => [CommandClass, (byte)Status, .. BitConverter.GetBytes(DataLength)];
    }

    /// <summary>
    /// Sub-commands of an EC MMIO request, echoed in its response, and the data that follows them.
    /// </summary>
    public class MmioData
    {
        public byte[] SubCmds { get; }
        public byte[] Data { get; }

        public MmioData(byte[] subCmds, byte[] data)
        {
            SubCmds = subCmds;
            Data = data;
        }

        public byte[] GetBytes() => [.. SubCmds, .. Data];
    }

    /// <summary>
    /// An EC MMIO request (header and sub-commands) or response (header, sub-commands, data and SHA-256 digest).
    /// </summary>
    public class MmioBuffer
    {
        public const int DigestSize = 32;

        public MmioHeader Header { get; }
        public MmioData Data { get; }
        public byte[] Digest { get; }

        /// <summary>
        /// Builds a request of a command class with its sub-commands.
        /// </summary>
        public MmioBuffer(byte commandClass, byte[] subCmds)
        {
            Header = new MmioHeader(commandClass, MmioHeader.MmioStatus.MmioStatusSuccess, (ushort)subCmds.Length);
            Data = new MmioData(subCmds, []);
            Digest = [];
        }

        /// <summary>
        /// Reads a buffer of bytes whose sub-commands have the given length.
        /// </summary>
        /// <param name="isRequest">Whether the bytes are a request (no data and no digest follow the sub-commands)</param>
        public MmioBuffer(byte[] bytes, int subCmdLength, bool isRequest)
        {
            Header = new MmioHeader(bytes[0], (MmioHeader.MmioStatus)bytes[1], BitConverter.ToUInt16(bytes, 2));
            var dataStart = MmioHeader.Size + subCmdLength;
            var dataLength = isRequest ? 0 : Header.DataLength;
            Data = new MmioData(bytes[MmioHeader.Size..dataStart], bytes[dataStart..(dataStart + dataLength)]);
            Digest = isRequest ? [] : bytes[(dataStart + dataLength)..(dataStart + dataLength + DigestSize)];
        }

        public byte[] GetBytes() => [.. Header.GetBytes(), .. Data.GetBytes(), .. Digest];
    }
}
