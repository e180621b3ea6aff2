using System.Linq;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public class WmiBiosLogInstance : IBiosLogInstance
    {
        public BiosLogType Type { get; }

        /// <summary>
        /// index corresponds to the log index as specified to the interface
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// contains a copy of the log retrieved by <see cref="IBiosLog"/>
        /// </summary>
        public byte[] RawBuffer { get; }

        /// <summary>
        /// contains the remaining size of the log
        /// </summary>
        public ushort Status { get; }

        public WmiBiosLogInstance(ushort status, int index, BiosLogType type, byte[] buffer)
        {
            Status = status;
            Index = index;
            Type = type;
            RawBuffer = buffer;
        }

        /// <summary>
        /// used after <see cref="IBiosLog.EnumerateBiosLogByType"/> to determine if we hit the end of log
        /// </summary>
        public bool EndOfLog()
        {
            // EOL is marked with all null characters in Biolog
            if (Status == 0xFFFF) return true;
            // The buffer counts as end of log when it holds no non-zero byte, so an empty buffer
            // also ends the log. A null buffer would throw here.
            return RawBuffer.Any(b => b != 0) == false;
        }
    }
}
