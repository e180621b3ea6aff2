/*
 * Holds byte-sized subcommand codes as an enum nested in a static class that has no other members.
 */
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using System.Security.Cryptography;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public static class EcMmioBiosLogHelper
    {
        public enum SubCmd : byte
        {
            Power = 0x1,
            /// <summary>
            /// Value 2 is skipped, so casting 2 to SubCmd gives an unnamed value.
            /// </summary>
            Thermal = 0x3,
            BiosLed = 0x4
        }
    }
}
