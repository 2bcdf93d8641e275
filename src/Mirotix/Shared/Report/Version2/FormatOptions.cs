/*
 * Holds the unit, culture, decimal-place, null-label and time-zone settings used to format report
 * values. It gives value equality so two option sets can be compared, and a T helper that
 * translates text for the chosen culture.
 */
using System;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2 {
    public class FormatOptions {
        public Unit DistanceUnit;
        public Unit FrequencyUnit;
        public Unit? PowerUnit;
        public Unit? LossGainUnit;
        public Unit? PIMUnit;
        public System.Globalization.CultureInfo Culture;
        public string NullValueLabel;
        public int DecimalPlaces;
        public string TimeZone;
        /// <summary>
        /// The defaults are metres, MHz, no power or loss/gain unit, the current culture, an empty
        /// null label, two decimal places and the Europe/London time zone; PIMUnit keeps its field
        /// default of null.
        /// </summary>
        public FormatOptions() {
            this.DistanceUnit = Unit.m;
            this.FrequencyUnit = Unit.MHz;
            this.PowerUnit = null;
            this.LossGainUnit = null;
            this.Culture = System.Globalization.CultureInfo.CurrentCulture;
            this.NullValueLabel = String.Empty;
            this.DecimalPlaces = 2;
            this.TimeZone = "Europe/London";
        }
        /// <summary>
        /// PIMUnit takes no part in Equals or GetHashCode, and Culture is compared by reference
        /// because CultureInfo does not overload ==.
        /// </summary>
        public override bool Equals(object obj) {
            FormatOptions fo = obj as FormatOptions;
            return
                fo != null &&
                this.DistanceUnit == fo.DistanceUnit &&
                this.FrequencyUnit == fo.FrequencyUnit &&
                this.PowerUnit == fo.PowerUnit &&
                this.LossGainUnit == fo.LossGainUnit &&
                this.Culture == fo.Culture &&
                this.NullValueLabel == fo.NullValueLabel &&
                this.DecimalPlaces == fo.DecimalPlaces &&
                this.TimeZone == fo.TimeZone;
        }
        /// <summary>
        /// Combines the field hashes with XOR; a null nullable unit contributes 0.
        /// </summary>
        public override int GetHashCode() {
            return 
                this.DistanceUnit.GetHashCode() ^
                this.FrequencyUnit.GetHashCode() ^
                this.PowerUnit.GetHashCode() ^
                this.LossGainUnit.GetHashCode() ^
                this.Culture.GetHashCode() ^
                this.NullValueLabel.GetHashCode() ^
                this.DecimalPlaces.GetHashCode() ^
                this.TimeZone.GetHashCode();
        }
        public String T(String t) {
            return IVAApp.Strings.T(this.Culture, t);
        }
    }
}
