using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Mirotix.Platform;
using Mirotix.Platform.Units;

namespace IVAApp
{
    /// <summary>
    /// View model of the settings page. The settings themselves live in the app state of
    /// <see cref="AppResources.ConfigurationManager"/>, so they persist with it.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The program's legal text, an embedded resource under Resources.
        /// </summary>
        private static readonly string LegalTextFile = Path.Combine("Legal", "Legal.txt");

        private RelayCommand m_viewWhatsNewCommand;
        private RelayCommand m_viewLicensingCommand;

        /// <summary>
        /// Created by <see cref="AppResources.Init"/> after the configuration manager.
        /// </summary>
        public SettingsViewModel()
        {
            Reports = new ReportsViewModel(AppResources.ConfigurationManager);
        }

        /// <summary>
        /// Asks the view to show the given legal text.
        /// </summary>
        public event EventHandler<string> ViewLicensingRequest;

        /// <summary>
        /// Asks the view to show the given features.
        /// </summary>
        public event EventHandler<List<Feature>> ViewWhatsNewRequest;

        /// <summary>
        /// Asks the view to show the features of this version.
        /// </summary>
        public RelayCommand ViewWhatsNewCommand
        {
            get
            {
                return m_viewWhatsNewCommand ?? (m_viewWhatsNewCommand = new RelayCommand(() =>
                {
                    EventHandler<List<Feature>> handler = ViewWhatsNewRequest;

                    if (handler != null)
                    {
                        handler(this, AppResources.FeatureManager.LatestFeatures);
                    }
                }));
            }
        }

        /// <summary>
        /// Asks the view to show the program's legal text.
        /// </summary>
        public RelayCommand ViewLicensingCommand
        {
            get
            {
                return m_viewLicensingCommand ?? (m_viewLicensingCommand = new RelayCommand(() =>
                {
                    string legalText;
                    using (StreamReader reader = new StreamReader(AppResources.EmbeddedResourceProvider.GetStream(LegalTextFile, FileMode.Open, FileAccess.Read)))
                    {
                        legalText = reader.ReadToEnd();
                    }

                    EventHandler<string> handler = ViewLicensingRequest;

                    if (handler != null)
                    {
                        handler(this, legalText);
                    }
                }));
            }
        }

        /// <summary>
        /// Gets the report settings.
        /// </summary>
        public ReportsViewModel Reports { get; private set; }

        /// <summary>
        /// The report settings panel.
        /// </summary>
        [Preserve(AllMembers = true)]
        public class ReportsViewModel : ViewModelBase
        {
            private readonly ConfigurationManager m_configurationManager;

            public ReportsViewModel(ConfigurationManager configurationManager)
            {
                m_configurationManager = configurationManager;
                m_configurationManager.AppState.PropertyChanged += OnAppStatePropertyChanged;
            }

            /// <summary>
            /// Gets or sets the page layout of generated reports.
            /// </summary>
            public Orientation Layout
            {
                get { return m_configurationManager.AppState.ReportLayout; }
                set { m_configurationManager.AppState.ReportLayout = value; }
            }

            private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == null || e.PropertyName == AppStateModel.ReportLayoutPropertyName)
                {
                    RaisePropertyChanged(() => Layout);
                }
            }
        }
    }
}
