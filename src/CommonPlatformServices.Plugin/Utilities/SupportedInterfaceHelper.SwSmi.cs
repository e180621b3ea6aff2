namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    internal partial class SupportedInterfaceHelper
    {
        /// <summary>
        /// Check the availability of the A3SwSmi interface: the BIOS answers the revision check through SW SMI
        /// </summary>
        private bool IsA3SwSmiSupported()
        {
            if (!IsTorritixPlatform() || IsRunOnArmOS || _swA3MiscData == null) return false;

            return _swA3MiscData.RevisionCheck() != null;
        }
    }
}
