/*
 * Shows an ImageSliderViewModel in a window whose only action button is Close. Whenever the
 * DataContext becomes such a model, its Title becomes the header without localization, and its
 * CloseRequest event closes the window. The subscription is dropped when the context is cleared or
 * the window starts closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace IVAApp
{
    public partial class ImageSliderView : CustomWindow
    {
        public ImageSliderView()
        {
            InitializeComponent();
            SetActionButtons(ActionButtonCollection.CloseButton);

            DataContextChanged += (sender, e) =>
            {
                var m = DataContext as ImageSliderViewModel;
                if (m != null)
                {
                    SetHeader(m.Title, isLocalized: false);
                    m.CloseRequest += OnCloseRequest;
                }
                else
                {
                    var o = e.OldValue as ImageSliderViewModel;
                    if (o != null)
                    {
                        o.CloseRequest -= OnCloseRequest;
                    }
                }
            };
        }

        private void OnCloseRequest(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            var m = DataContext as ImageSliderViewModel;
            if (m != null)
            {
                // Unsubscribing before the base call leaves the view model with no handler
                // pointing back at this closing window.
                m.CloseRequest -= OnCloseRequest;
            }
            base.OnClosing(e);
        }
    }
}
