namespace IVAApp.WPF.Services
{
    /// <summary>
    /// Permissions on the desktop: files need none; there is no location source to permit.
    /// </summary>
    public class Permitter : IPermitter
    {
        /// <summary>
        /// No location source on the desktop.
        /// </summary>
        public bool RequestLocationPermission()
        {
            return false;
        }

        /// <summary>
        /// The user's own folders need no permission.
        /// </summary>
        public bool RequestStoragePermission()
        {
            return true;
        }
    }
}
