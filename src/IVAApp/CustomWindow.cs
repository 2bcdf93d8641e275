namespace IVAApp
{
    using System.Windows;

    /// <summary>
    /// A window whose header and title-bar buttons its subclass sets.
    /// </summary>
    public class CustomWindow : Window
    {
        /// <summary>
        /// The title-bar buttons a window can offer.
        /// </summary>
        public enum ActionButtonCollection
        {
            /// <summary>
            /// Only the close button.
            /// </summary>
            CloseButton,
        }

        /// <summary>
        /// Sets which title-bar buttons show.
        /// </summary>
        /// <param name="buttons">The buttons.</param>
        protected void SetActionButtons(ActionButtonCollection buttons)
        {
            // Without minimize and maximize buttons the window keeps its size.
            this.ResizeMode = ResizeMode.NoResize;
        }

        /// <summary>
        /// Sets the window's header.
        /// </summary>
        /// <param name="header">The header, or its string key.</param>
        /// <param name="isLocalized">True when the header is a string key to translate.</param>
        protected void SetHeader(string header, bool isLocalized = true)
        {
            this.Title = isLocalized ? Strings.T(header) : header;
        }
    }
}
