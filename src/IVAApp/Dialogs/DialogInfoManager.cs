namespace IVAApp.Dialogs
{
    using System;
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Follows a window's place, size and open state and reports each change as a
    /// <see cref="DialogInfo"/>, for the window to save.
    /// </summary>
    public class DialogInfoManager
    {
        private readonly Window m_window;
        private bool m_mainWindowClosing;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogInfoManager"/> class.
        /// </summary>
        /// <param name="window">The window to follow.</param>
        public DialogInfoManager(Window window)
        {
            this.m_window = window;
            window.LocationChanged += this.FireChangedHandler;
            window.SizeChanged += this.FireChangedHandler;
            window.StateChanged += this.FireChangedHandler;
            window.Closed += this.OnClosed;

            // A dialog closed because the application ends stays recorded as open, so it opens
            // again on the next start.
            Window mainWindow = Application.Current.MainWindow;
            if (mainWindow != null && mainWindow != window)
            {
                mainWindow.Closing += this.OnMainWindowClosing;
            }
        }

        /// <summary>
        /// Places a window at its saved position, kept on the screen with its title bar in reach,
        /// or centred on its owner when nothing is saved.
        /// </summary>
        /// <param name="window">The window, not yet shown.</param>
        /// <param name="info">The saved information, or null.</param>
        public static void ApplyPosition(Window window, DialogInfo info)
        {
            if (info != null)
            {
                window.Left = Math.Max(0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - window.Width));
                window.Top = Math.Max(0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        /// <summary>
        /// Occurs when the window's information changes.
        /// </summary>
        public event EventHandler<DialogInfo> Changed;

        /// <summary>
        /// Reports the window's current information; also a handler for any other change the
        /// window wants saved.
        /// </summary>
        public void FireChangedHandler(object sender, EventArgs e)
        {
            this.FireChanged(DialogInfo.DialogState.Normal);
        }

        private void FireChanged(DialogInfo.DialogState state)
        {
            // A maximized or minimized window is saved with the bounds it returns to.
            Rect bounds = this.m_window.WindowState == WindowState.Normal
                ? new Rect(this.m_window.Left, this.m_window.Top, this.m_window.ActualWidth, this.m_window.ActualHeight)
                : this.m_window.RestoreBounds;

            var handler = this.Changed;
            if (handler != null && !bounds.IsEmpty)
            {
                handler(this, new DialogInfo
                {
                    State = state,
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height
                });
            }
        }

        private void OnMainWindowClosing(object sender, CancelEventArgs e)
        {
            this.m_mainWindowClosing = !e.Cancel;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            if (!this.m_mainWindowClosing)
            {
                this.FireChanged(DialogInfo.DialogState.Closed);
            }

            this.m_window.LocationChanged -= this.FireChangedHandler;
            this.m_window.SizeChanged -= this.FireChangedHandler;
            this.m_window.StateChanged -= this.FireChangedHandler;
            this.m_window.Closed -= this.OnClosed;
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Closing -= this.OnMainWindowClosing;
            }
        }
    }
}
