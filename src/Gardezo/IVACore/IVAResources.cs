using System.IO;
using Mirotix.Platform;
using Mirotix.Platform.Resources;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Holds application-wide settings that remain null or false until the host application assigns
    /// them.
    /// </summary>
    public static class IVAResources
    {
        /// <summary>
        /// Provides paths to save Control & Reflected Power Logs and similar stuff to save
        /// </summary>
        public static string DATA_PATH;

        /// <summary>
        /// Provides paths to save Device Logs
        /// </summary>
        public static string LOG_PATH;

        /// <summary>
        /// Defines the path to the IVA Reflected Power Cal Data (XML) Directory
        /// </summary>
        public static string CALIBRATION_PATH;

        /// <summary>
        /// Resource provider of the application
        /// </summary>
        public static IResourceProvider APP_RESOURCE_PROVIDER;

        /// <summary>
        /// Whether or not to save Forward Power in the Control and Reflected Power Logs
        /// </summary>
        public static bool INCLUDE_FOWARD_POWER_IN_LOGS;
    }
}
