using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
