namespace IVAApp
{
    #region Using Directives

    using System.Linq;
    using System;
    using System.Collections.Generic;
    using Gardezo.IVACore;

    #endregion

    /// <summary>
    /// Useful representation of the result of sofware upgrade.
    /// </summary>
    public class UpgradeResult
    {
        #region PUBLIC properties

        /// <summary>
        /// Gets a value indicating whether this <see cref="UpgradeResult"/> succeeded..
        /// </summary>
        /// <value>
        ///   <c>true</c> if success; otherwise, <c>false</c>.
        /// </value>
        public bool Success { get; private set; }

        /// <summary>
        /// The notifications
        /// </summary>
        public readonly List<IVAApp.Notifications.Notification> Notifications =
            new List<IVAApp.Notifications.Notification>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeResult" /> class.
        /// </summary>
        /// <param name="success">if set to <c>true</c> [success].</param>
        /// <param name="notifications">The notifications.</param>
        public UpgradeResult(bool success, params IVAApp.Notifications.Notification[] notifications)
        {
            Success = success;

            // An explicit null for the params array leaves the list empty instead of throwing.
            if (notifications != null)
            {
                Notifications.AddRange(notifications);
            }
        }
    }

    /// <summary>
    /// Manages application subscription features.
    /// </summary>
    public class FeatureManager : GalaSoft.MvvmLight.ObservableObject
    {
        public const string ActiveSubscriptionPropertyName = "ActiveSubscription";
        private Subscription m_activeSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureManager"/> class.
        /// </summary>
        public FeatureManager()
        {           
            ActiveSubscription = Subscription.None;
        }

        /// <summary>
        /// Gets the level of subscription active on the device.
        /// </summary>
        public Subscription ActiveSubscription
        {
            get { return m_activeSubscription; }
            private set
            {
                // Set returns false when the value is unchanged, so notifications only go out on a
                // real change.
                if (Set(ActiveSubscriptionPropertyName, ref m_activeSubscription, value))
                {
                    // Force change notification for all properties.
                    RaisePropertyChanged(null);
                }
            }
        }

        /// <summary>
        /// Debug method to set active subscription.
        /// </summary>
        /// <param name="subscription">The subscription.</param>
        public void Debug_SetActiveSubscription(Subscription subscription)
        {
            ActiveSubscription = subscription;
        }

        /// <summary>
        /// Indicates whether the specified feature is supported with the current subscription level.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <returns></returns>
        public bool Supports(Feature feature)
        {
            // Basic has no entry in FeatureInfo.All, so it must be handled before GetInfo, which
            // would throw for it.
            if (feature == Feature.Basic)
            {
                return true;
            }

            // The subscription levels are compared by enum order, so a higher tier includes the
            // lower ones.
            return ActiveSubscription >= feature.GetInfo().Subscription;
        }

        /// <summary>
        /// Gets the subscription required to support the specified feature.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <returns></returns>
        public Subscription Requires(Feature feature)
        {
            if (feature == Feature.Basic)
            {
                // Matches Supports, which treats Basic as always available.
                return Subscription.None;
            }

            return feature.GetInfo().Subscription;
        }

        /// <summary>
        /// Coerces the user state by modifying its data to conform its features subscription level.
        /// N.b. the state is updated in place: the caller should save the state after calling this function.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="result">The result.</param>
        public void CoerceUserState(UserStateModel state, UpgradeResult result = null)
        {
            // The query is deferred, so Any and the foreach below each walk all modes, channels
            // and traces again.
            var tracesWithMath = from mode in state.Modes
                                 from channel in mode.Channels
                                 from trace in channel.Traces
                                 where !trace.TraceMath.IsNop
                                 select trace;

            // Trace math is removed only when the subscription lacks it and at least one trace
            // uses it. Otherwise the state is left unchanged and no notification is added.
            if (!Supports(Feature.TraceMath) && tracesWithMath.Any())
            {
                foreach (var trace in tracesWithMath)
                {
                    trace.ClearTraceMath();
                }

                // With no result passed, the math is still cleared, but the user is not told.
                if (result != null)
                {
                    result.Notifications.Add(
                        new IVAApp.Notifications.Notification(
                        IVAApp.Notifications.NotificationType.Error, 
                        Strings.T("Error"), 
                        Strings.T("Notification_CannotLoadTraceMathInStateFileDueToSubscriptionLevel"),
                        null));
                }
            }
        }

        /// <summary>
        /// The collection of features that the user hasn't yet used despite being available.
        /// </summary>
        public List<Feature> UnseenFeatures 
        {
            get { return m_unseenFeatures; }
        }

        /// <summary>
        /// The property name for the <see cref="UnseenFeatures"/> property.
        /// </summary>
        public const string UnseenFeaturesPropertyName = "UnseenFeatures";

        private List<Feature> m_unseenFeatures = new List<Feature>();

        /// <summary>
        /// Invoked when the software is upgraded.
        /// </summary>
        /// <param name="lastVersion">Version of the app prior to the upgrade.</param>
        internal void FireSoftwareUpgraded(string lastVersion)
        {
            // The list is rebuilt on each call, not appended to.
            m_unseenFeatures.Clear();

            System.Version version = null;
            // If lastVersion is null or cannot be parsed, version stays null and every known
            // feature counts as unseen.
            System.Version.TryParse(lastVersion, out version);

            // A feature is unseen when it came after the previous version. For example, coming
            // from 1.5.2, a feature first in 1.6.0 is listed, but coming from 1.6.0 it is not.
            var unseenFeatures =
                from feature in FeatureInfo.All.Keys
                where version == null || version < feature.GetInfo().FirstVersion
                select feature;

            if (unseenFeatures.Any())
            {
                m_unseenFeatures.AddRange(unseenFeatures);

                // Notification is raised only when something was added. A call that empties a
                // non-empty list raises nothing.
                RaisePropertyChanged(UnseenFeaturesPropertyName);
            }
        }

        /// <summary>
        /// Gets the latest features available. These are based on the version of the current assembly.
        /// </summary>
        public List<Feature> LatestFeatures
        {
            get
            {
                var version = Mirotix.Platform.SoftwareInfo.Assembly.GetName().Version;

                // An odd minor number marks a development build. It matches features of the next
                // release, so 1.7.x looks for 1.8.0.
                if (version.Minor % 2 == 1)
                {
                    // If we're in a dev version (i.e. not a release version) then look
                    // for features for that dev version.
                    version = new System.Version(version.Major, version.Minor + 1, 0);
                }
                else
                {
                    version = new System.Version(version.Major, version.Minor, version.Build);
                }

                // Features match only when FirstVersion is equal, so newer or older features are
                // never listed.
                return new List<Feature>(
                    from feature in FeatureInfo.All.Keys
                    where feature.GetInfo().FirstVersion.Equals(version)
                    select feature);
            }
        }
    }
}
