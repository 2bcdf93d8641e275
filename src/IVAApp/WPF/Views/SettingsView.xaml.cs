/*
 * Opens the windows the settings view model asks for, a legal text viewer and a slider of
 * new-feature images, and stores a chosen photo as the contractor logo in the app state. The view
 * model comes from the XAML-set DataContext, read after InitializeComponent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using IVAApp.Data;
using IVAApp.Dialogs;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            m_vm = DataContext as SettingsViewModel;
            m_vm.ViewLicensingRequest += OnViewLicensingRequest;
            m_vm.ViewWhatsNewRequest += OnViewWhatsNewRequest;
        }

        private void OnViewLicensingRequest(object sender, string legalText)
        {
            // A plain modal window with the text read-only inside a scroll viewer; no owner is
            // set.
            Window legalWindow = new Window() {
                Title = Strings.T("About_Legal"),
                Content = new ScrollViewer() {
                    Content = new TextBox() {
                        Text = legalText,
                        IsReadOnly = true
                    }
                }
            };

            legalWindow.ShowDialog();
        }

        private void OnViewWhatsNewRequest(object sender, List<Feature> feautres)
        {
            // Features whose info has no ResourceId are dropped. The query is deferred, so Any and
            // ToList each run it and GetInfo can be called twice for a feature.
            var resIds = from f in feautres
                         let info = f.GetInfo()
                         where info.ResourceId != null
                         select info.ResourceId;

            // If no feature has an image, nothing opens.
            if ( resIds.Any())
            {
                var vm = new ImageSliderViewModel(resIds.ToList());
                vm.Title = Strings.T("LatestFeatures");

                var slider = new ImageSliderView() { DataContext = vm };
                // The slider is modeless and closes itself when its view model raises
                // CloseRequest.
                vm.CloseRequest += (a, b) =>
                {
                    if (slider != null)
                    {
                        slider.Close();
                    }
                };

                slider.Owner = Application.Current.MainWindow;
                slider.Show();
            }
        }

        private async void OnChooseLogoClick(object sender, RoutedEventArgs e)
        {
            // Kept as a data URI, which the site test report decodes (ReportModel).
            string file = await AppResources.Camera.ChoosePhoto();
            // A null path means no photo was chosen, and the logo stays as it was. Otherwise the
            // whole file is read into memory, and Path.GetExtension keeps the dot, for example
            // ".png" for logo.png.
            if (file != null)
            {
                AppResources.ConfigurationManager.AppState.ContractorLogo = new Base64File("image", Path.GetExtension(file), File.ReadAllBytes(file)).Encode();
            }
        }

        SettingsViewModel m_vm;
    }
}
