/*
 * Lists the BIOS IQ feature namespaces as an enum for selecting which namespace a setting or
 * record applies to.
 */
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Microsoft.Win32;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// BIOS IQ Feature Namespace ID
    /// Defined in "Namespaces Table" (Updated: 9-7-2023)
    /// </summary>
    public enum BiosIqNamespaceId
    {
        /// <summary>
        /// Members take implicit values counting up from 0 in declaration order, so inserting or
        /// reordering members shifts every later value.
        /// </summary>
        NamespaceIdConfiguration,
        NamespaceIdPowerManagement,
        NamespaceIdPerformance,
        NamespaceIdContextual,
        NamespaceIdSecurity,
        NamespaceIdUpdateAndRecovery,
        NamespaceIdDiagnostics,
        NamespaceIdSystemManagement,
    }
}
