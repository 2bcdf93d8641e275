/*
 * Holds application-wide settings as observable properties: report layout, contractor details,
 * display units, user mode, theme, navigation pinning, beep-on-fail, dialog placement data and the
 * last run version. Each setter goes through MvvmLight's Set, which stores the value and raises
 * PropertyChanged only when it differs from the current one. CheckAndUpdateVersion compares the
 * running assembly's version with the stored LastRunVersion string and sets FirstRun from the
 * result. It then overwrites LastRunVersion with the current version, so a second call in the same
 * session reports Unchanged. Id is fixed at construction.
 */
using System;
using GalaSoft.MvvmLight;
using Mirotix.Platform.Units;
using Mirotix.Shared.Report.Version2;
using System.Reflection;

namespace IVAApp
{
	public class AppStateModel : ObservableObject
	{
        /// <summary>
        /// Result of CheckAndUpdateVersion: New when there is no stored version or it cannot be
        /// parsed, otherwise how the running version compares with the stored one.
        /// </summary>
        public enum VersionChange
        {
            Unchanged,
            New,
            Upgrade,
            Downgrade
        }

        /// <summary>
        /// These name constants are the strings listeners receive in PropertyChanged, so each must
        /// stay equal to its property's name; renaming a property without its constant leaves
        /// notifications with a stale name.
        /// </summary>
        public const string ReportLayoutPropertyName = "ReportLayout";
        private Orientation m_reportLayout;

        /// <summary>
        /// Chains to the id constructor, so each instance built this way takes its id from
        /// ConfigurationManager.NewId().
        /// </summary>
        public AppStateModel():this(ConfigurationManager.NewId())
        {
        }

        public const string ContractorNamePropertyName = "ContractorName";
        private string m_contractorName;

        public const string ContractorDetailsPropertyName = "ContractorDetails";
        private string m_contractorDetails;

        public const string ContractorLogoPropertyName = "ContractorLogo";
        private string m_contractorLogo;

        public const string LinearPowerUnitPropertyName = "LinearPowerUnit";
        /// <summary>
        /// Unit defaults that hold until a value is assigned: mW for linear power, m for distance,
        /// MHz for frequency, s for time and dBm for PIM.
        /// </summary>
        private Unit m_linearPowerUnit          = Unit.mW;
        public const string DistanceUnitPropertyName = "DistanceUnit";
        private Unit m_distanceUnit             = Unit.m;

        public const string FrequencyUnitPropertyName = "FrequencyUnit";
        private Unit m_frequencyUnit            = Unit.MHz;

        public const string TimeUnitPropertyName = "TimeUnit";
        private Unit m_timeUnit                 = Unit.s;

        public const string PIMUnitPropertyName = "PIMUnit";
        private Unit m_pimUnit                  = Unit.dBm;

        public const string UserModePropertyName = "UserMode";
        private UserMode m_userMode;

        public const string IsLightThemePropertyName = "IsLightTheme";
        private bool m_isLightTheme;

        public const string IsNavPinnedPropertyName = "IsNavPinned";
        private bool m_isNavPinned;

        /// <summary>
        /// BeepOnFail has no name constant; its setter uses the caller-member overload of Set, so
        /// its notification carries "BeepOnFail".
        /// </summary>
        private bool m_beepOnFail;

        /// <summary>
        /// Dialog placement fields stay null until something assigns them.
        /// </summary>
        public const string MainWindowInfoProperty = "MainWindowInfo";
        private DialogInfo m_mainWindowInfo;

        public const string TracesConfigurationDialogInfoProperty = "TracesConfigurationDialogInfo";
        private DialogInfo m_tracesConfigurationDialogInfo;

        public const string ChannelsConfigurationDialogInfoProperty = "ChannelsConfigurationDialogInfo";
        private DialogInfo m_channelsConfigurationDialogInfo;

        public const string MarkersConfigurationDialogInfoProperty = "MarkersConfigurationDialogInfo";
        private DialogInfo m_markersConfigurationDialogInfo;

        public const string TraceHoldConfigurationDialogInfoProperty = "TraceHoldConfigurationDialogInfo";
        private DialogInfo m_traceHoldConfigurationDialogInfo;

        public const string ReportItemEditDialogInfoProperty = "ReportItemEditDialogInfo";
        private DialogInfo m_reportItemEditDialogInfo;

		public AppStateModel(string id)
        {
            this.Id = id;
        }

		public VersionChange CheckAndUpdateVersion()
		{
			// Start from the first-run case; only the Unchanged branch below sets it back to
			// false.
			this.FirstRun = true;

			VersionChange versionChange = VersionChange.New;

			// This is the version of the assembly that contains this class, not that of whichever
			// executable started the process.
			var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
			if (this.LastRunVersion != null)
			{
				Version lastRunVersionAsVersion = null;
				// On failure TryParse leaves the out value null, so a garbled stored string falls
				// through as New, like a missing one.
				Version.TryParse(this.LastRunVersion, out lastRunVersionAsVersion);

				if (null != lastRunVersionAsVersion)
				{
					if (appVersion == lastRunVersionAsVersion)
					{
						this.FirstRun = false;
						versionChange = VersionChange.Unchanged;
					}
					else if (appVersion > lastRunVersionAsVersion)
					{
						versionChange = VersionChange.Upgrade;
					}
					else if (appVersion < lastRunVersionAsVersion)
					{
						versionChange = VersionChange.Downgrade;
					}
				}
			}

			// Written in every outcome and through the property setter, so listeners see
			// LastRunVersion change whenever the version differs.
			this.LastRunVersion = appVersion.ToString();
			return versionChange;
		}

        /// <summary>
        /// Set only by CheckAndUpdateVersion and false until that runs; it raises no change
        /// notification.
        /// </summary>
        public bool FirstRun
		{
			get; 
			private set;
		}

        /// <summary>
        /// Assigned only by the constructor and never changed afterwards.
        /// </summary>
        public string Id
        {
            get;private set;
        }

        public Orientation ReportLayout
        {
            get
            {
                return this.m_reportLayout;
            }
            set
            {
                this.Set(ReportLayoutPropertyName, ref this.m_reportLayout, value);
            }
        }

        public string ContractorName
        {
            get
            {
                return this.m_contractorName;
            }
            set
            {
                this.Set(ContractorNamePropertyName, ref this.m_contractorName, value);
            }
        }

        public string ContractorDetails
        {
            get
            {
                return this.m_contractorDetails;
            }
            set
            {
                this.Set(ContractorDetailsPropertyName, ref this.m_contractorDetails, value);
            }
        }

        public string ContractorLogo
        {
            get
            {
                return this.m_contractorLogo;
            }
            set
            {
                this.Set(ContractorLogoPropertyName, ref this.m_contractorLogo, value);
            }
        }

        public Unit LinearPowerUnit
        {
            get
            {
                return this.m_linearPowerUnit;
            }
            set
            {
                // The expression overload takes the notification name from the lambda, so the name
                // stays correct when the property is renamed.
                this.Set(()=>this.LinearPowerUnit, ref this.m_linearPowerUnit, value);
            }
        }

        public Unit DistanceUnit
        {
            get
            {
                return this.m_distanceUnit;
            }
            set
            {
                base.Set(() => this.DistanceUnit, ref this.m_distanceUnit, value);
            }
        }

        public Unit FrequencyUnit
        {
            get
            {
                return this.m_frequencyUnit;
            }
            set
            {
                this.Set(()=>this.FrequencyUnit,ref this.m_frequencyUnit,value);
            }
        }

        public Unit TimeUnit
        {
            get
            {
                return this.m_timeUnit;
            }
            set
            {
                this.Set(()=>this.TimeUnit,ref this.m_timeUnit,value);
            }
        }

        public Unit PIMUnit
        {
            get
            {
                return this.m_pimUnit;
            }
            set
            {
                this.Set(()=>this.PIMUnit,ref this.m_pimUnit,value);
            }
        }

         public UserMode UserMode
        {
            get
            {
                return this.m_userMode;
            }
            set
            {
                this.Set(()=>this.UserMode,ref this.m_userMode,value);
            }
        }

        public bool IsLightTheme
        {
            get
            {
                return this.m_isLightTheme;
            }
            set
            {
                this.Set(()=>this.IsLightTheme,ref this.m_isLightTheme,value);
            }
        }

        public bool IsNavPinned
        {
            get
            {
                return this.m_isNavPinned;
            }
            set
            {
                this.Set(()=>this.IsNavPinned,ref this.m_isNavPinned,value);
            }
        }

        public bool BeepOnFail
        {
            get
            {
                return this.m_beepOnFail;
            }
            set
            {
                // No name is passed; the compiler supplies "BeepOnFail" as the caller member name.
                this.Set(ref this.m_beepOnFail, value);
            }
        }

        public DialogInfo MainWindowInfo
        {
            get
            {
                return this.m_mainWindowInfo;
            }
            set
            {
                this.Set(() => this.MainWindowInfo, ref this.m_mainWindowInfo, value);
            }
        }

        public DialogInfo TracesConfigurationDialogInfo
        {
            get
            {
                return this.m_tracesConfigurationDialogInfo;
            }
            set
            {
                this.Set(() => this.TracesConfigurationDialogInfo, ref this.m_tracesConfigurationDialogInfo, value);
            }
        }

        public DialogInfo ChannelsConfigurationDialogInfo
        {
            get
            {
                return this.m_channelsConfigurationDialogInfo;
            }
            set
            {
                this.Set(() => this.ChannelsConfigurationDialogInfo, ref this.m_channelsConfigurationDialogInfo, value);
            }
        }

        public DialogInfo MarkersConfigurationDialogInfo
        {
            get
            {
                return this.m_markersConfigurationDialogInfo;
            }
            set
            {
                this.Set(() => this.MarkersConfigurationDialogInfo, ref this.m_markersConfigurationDialogInfo, value);
            }
        }

        public DialogInfo TraceHoldConfigurationDialogInfo
        {
            get
            {
                return this.m_traceHoldConfigurationDialogInfo;
            }
            set
            {
                this.Set(() => this.TraceHoldConfigurationDialogInfo, ref this.m_traceHoldConfigurationDialogInfo, value);
            }
        }

        public DialogInfo ReportItemEditDialogInfo
        {
            get
            {
                return this.m_reportItemEditDialogInfo;
            }
            set
            {
                this.Set(() => this.ReportItemEditDialogInfo, ref this.m_reportItemEditDialogInfo, value);
            }
        }

        public const string LastRunVersionProperty = "LastRunVersion";
        private string m_lastRunVersion;

        public string LastRunVersion
        {
            get
            {
                return this.m_lastRunVersion;
            }
            set
            {
                this.Set(() => this.LastRunVersion, ref this.m_lastRunVersion, value);
            }
        }

        public const string TraceSaveLoadDialogInfoProperty = "TraceSaveLoadDialogInfo";
        /// <summary>
        /// The field name orders its words differently from the property, but notifications use the
        /// lambda's property name, "TraceSaveLoadDialogInfo".
        /// </summary>
        DialogInfo m_traceLoadSaveDialogInfo;

        public DialogInfo TraceSaveLoadDialogInfo
        {
            get
            {
                return this.m_traceLoadSaveDialogInfo;
            }
            set
            {
                this.Set(() => this.TraceSaveLoadDialogInfo, ref this.m_traceLoadSaveDialogInfo, value);
            }
        }
    }
}
