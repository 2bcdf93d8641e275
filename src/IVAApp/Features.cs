namespace IVAApp
{
    using System;
    using System.Collections.Generic;

    #region Feature info

    /// <summary>
    /// Different subscription features.
    /// </summary>
    public class FeatureInfo
    {
        /// <summary>
        /// The title / unique name of the feature.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// The subscription this feature requires.
        /// </summary>
        /// <value>
        /// The subscription.
        /// </value>
        public Subscription Subscription { get; private set; }

        /// <summary>
        /// The release version that introduced this feature.
        /// </summary>
        /// <value>
        /// The first version.
        /// </value>
        public System.Version FirstVersion { get; private set; }

        /// <summary>
        /// The feature resource identifier.
        /// </summary>
        /// <value>
        /// The feature resource identifier.
        /// </value>
        public string ResourceId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureInfo"/> class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="subscription">The subscription.</param>
        /// <param name="firstVersion">The first version.</param>
        /// <param name="resourceId">The resource identifier.</param>
        public FeatureInfo(string title, Subscription subscription, Version firstVersion, string resourceId)
        {
            this.Title = title;
            this.Subscription = subscription;
            this.FirstVersion = firstVersion;
            this.ResourceId = resourceId;
        }

        /// <summary>
        /// The features by key.
        /// </summary>
        public static readonly Dictionary<Feature, FeatureInfo> All = new Dictionary<Feature, FeatureInfo>
        {
            { 
                Feature.TraceMath, 
                new FeatureInfo("TraceMath", Subscription.Tier1, new Version(1, 6, 0), "featureTraceMath")
            },
            { 
                Feature.EditReportPlots, 
                new FeatureInfo("EditReportPlots", Subscription.None, new Version(1, 6, 0), "featureEditReportPlots")
            },
            {
                Feature.TransmissionMeasurement,
                new FeatureInfo("TransmissionMeasurements", Subscription.Tier1, new Version(1, 6, 0), null)
            }
        };

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// Shortens the lookup into FeatureInfo.All to a call on the Feature value.
    /// </summary>
    public static class FeatureExtensions
    {
        /// <summary>
        /// Gets the information.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <returns></returns>
        public static FeatureInfo GetInfo(this Feature feature)
        {
            // Throws KeyNotFoundException for a feature with no entry in All.
            return FeatureInfo.All[feature];
        }
    }

    #endregion

    /// <summary>
    /// Links an item with its feature.
    /// </summary>
    [Mirotix.Platform.Preserve(AllMembers = true)]
    public class ItemFeaturePair
    {
        /// <summary>
        /// Gets or sets the item such as a command, object, tool, etc.
        /// </summary>
        public object Item { get; set; }

        /// <summary>
        /// Gets or sets the feature the <see cref="Item"/> belongs to.
        /// </summary>
        public Feature Feature { get; set; }
    }
}
