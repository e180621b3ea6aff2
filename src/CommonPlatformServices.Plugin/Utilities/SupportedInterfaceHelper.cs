using System;
using Microsoft.Win32;
using System.Management;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Helper class to check if different data retrieval interface is supported or not on the system
    /// </summary>
    internal partial class SupportedInterfaceHelper
    {
        #region Private fields
        /// <summary>
        /// Object to call SWSMI 0xA3/ 0xA0 with sub command 0x67
        /// </summary>
        private readonly IMisc _swA3MiscData;
        /// <summary>
        /// Whether the OS architecture is ARM64
        /// </summary>
        private static bool IsRunOnArmOS;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="swSmiCaller">SWSMI interface to call SWSMI 0xA3/ 0xA0 with sub command 0x67</param>
        public SupportedInterfaceHelper(IA3Caller swSmiCaller, IDtpLog log)
        {
            // Without a caller no A3 misc object is created, and the log line states that A3SwSmi
            // is then treated as unsupported.
            if (swSmiCaller != null)
            {
                _swA3MiscData = new A3CallerMisc(swSmiCaller, log);
            }
            else
            {
                log.Error("A3SwSmi will be evaluated as not supported since swSmiCaller is null");
            }

            // IsRunOnArmOS is static, so each new instance overwrites the value that all instances
            // and the static checks read.
            IsRunOnArmOS = CheckIfArmOSArchitecture();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Get the supported status of the interface method
        /// </summary>
        /// <param name="supportedInterface">Target interface method</param>
        /// <returns>Supported status of the target interface method</returns>
        public bool IsSupported(SupportedDataRetrievalInterface supportedInterface)
        {
            // Unrecognised interface values report unsupported rather than throwing.
            return supportedInterface switch
            {
                SupportedDataRetrievalInterface.A3SwSmi => IsA3SwSmiSupported(),
                SupportedDataRetrievalInterface.A3Wmi => IsA3WmiSupported(),
                SupportedDataRetrievalInterface.WmiEcRam => IsEcIoSupported(),
                SupportedDataRetrievalInterface.EcMmio => IsEcMmIoSupported(),
                SupportedDataRetrievalInterface.OsCimWmi => IsOsApiSupported(),
                SupportedDataRetrievalInterface.Msr => IsMsrSupported(),
                SupportedDataRetrievalInterface.CpuMmio => IsCpuMmioSupported(),
                SupportedDataRetrievalInterface.InboundCall => IsBiosIntfSupported(),
                _ => false,
            };
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Check the availability of the A3Wmi interface
        /// </summary>
        private static bool IsA3WmiSupported()
        {
            // The WMI probe runs only on a matching manufacturer and a non-ARM64 OS.
            if (!IsTorritixPlatform() || IsRunOnArmOS) return false;

            try
            {
                using (var classInstance = new ManagementClass("root\\dcim\\sysman\\diagnostics:LegacyDiags"))
                using (var instances = classInstance.GetInstances())
                {
                    // First() throws when the class has no instances, and the catch turns that
                    // into false. Opening and disposing the first instance is the whole probe, and
                    // any WMI error, such as a missing namespace or class, also yields false.
                    using (instances.OfType<ManagementObject>().First())
                    {
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check the availability of the Direct Flash IO interface
        /// </summary>
        private static bool IsEcIoSupported()
        {
            // Same probe as IsA3WmiSupported, made against the DDV WMI class.
            if (!IsTorritixPlatform() || IsRunOnArmOS) return false;

            try
            {
                using (var classInstance = new ManagementClass("ROOT\\WMI:DDVWmiMethodFunction"))
                using (var instances = classInstance.GetInstances())
                {
                    using (instances.OfType<ManagementObject>().First())
                    {
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check the availability of the ECMMIo interface
        /// </summary>
        private static bool IsEcMmIoSupported()
        {
            if (!IsTorritixPlatform() || IsRunOnArmOS) return false;

            try
            {
                // Names the same namespace and class as MmioCaller.MmioNamespace and MmioClass, so
                // change them together.
                using (var classInstance = new ManagementClass("root/dcim/sysman/ecinterface:OpaqueAccess"))
                using (var instances = classInstance.GetInstances())
                {
                    using (instances.OfType<ManagementObject>().First())
                    {
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check the availability of the BIOSINTF interface
        /// </summary>
        private static bool IsBiosIntfSupported()
        {
            // Depends only on the manufacturer, not on the OS architecture.
            return IsTorritixPlatform();
        }

        /// <summary>
        /// Check the availability of the OSApi interface
        /// </summary>
        private static bool IsOsApiSupported()
        {
            // Reported available on every system without a probe.
            return true;
        }

        /// <summary>
        /// Check the availability of the Msr interface
        /// </summary>
        private static bool IsMsrSupported()
        {
            // Unavailable only on ARM64; the manufacturer is not checked.
            return !IsRunOnArmOS;
        }

        /// <summary>
        /// Check the availability of the CpuMmio interface
        /// </summary>
        private static bool IsCpuMmioSupported()
        {
            return !IsRunOnArmOS;
        }

        /// <summary>
        /// Check whether the OS architecture is ARM64
        /// </summary>
        /// <returns> bool flag whether OS is ARM or not</returns>
        private bool CheckIfArmOSArchitecture()
        {
            // Only Arm64 counts here; 32-bit ARM is treated as non-ARM.
            return OSArchitecture.GetOSArchitecture() == Architecture.Arm64;
        }

        /// <summary>
		/// Get the system manufacturer from the registry
		/// </summary>
		/// <returns>Manufactuerer</returns>
		public static string GetManufacturer()
        {
            try
            {
                // A missing key, a registry exception or a non-string value (through 'as') all
                // give null.
                using (var subKey = RegistryHelper.OpenRegistryKeyFromFullName(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SystemInformation"))
                {
                    if (subKey != null)
                        return subKey.GetValue("SystemManufacturer") as string;
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Check if the system manufacturer is Torritix or Cyberel
        /// </summary>
        /// <returns>Whether the platform is Torritix or Cyberel</returns>
        public static bool IsTorritixPlatform()
        {
            var manufacturer = GetManufacturer();
            // A null manufacturer gives false. Otherwise this is a case-insensitive prefix match
            // on the upper-cased name, so both TORRITIX and CYBEREL names qualify.
            return !(manufacturer == null || (!manufacturer.ToUpper().StartsWith("TORRITIX") && !manufacturer.ToUpper().StartsWith("CYBEREL")));
        }

        
        /// <summary>
        /// Check if the platform is torritix CybeRel
        /// </summary>
        public static bool IsTorritixCyberelPlatform()
        {
            var manufacturer = GetManufacturer();
            // Only the CYBEREL prefix counts here.
            return !(manufacturer == null || (!manufacturer.ToUpper().StartsWith("CYBEREL")));
        }

        #endregion

    }
}
