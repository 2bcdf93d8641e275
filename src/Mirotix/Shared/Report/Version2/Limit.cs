/*
 * Describes a pass/fail limit for report measurements: LimitType says how the limit applies, and
 * MeasurementType is always derived from the Unit through GetMeasurementType. Limits are built
 * directly or read from XML written by Serialize, checked for completeness with IsValid, and
 * compared with Matches, which can allow differing units and can round reference values before
 * comparing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Units;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2 {
    public enum LimitType {
        Complex,
        Minimum,
        Maximum,
        Tolerance,
        Ripple
    };
    public enum MeasurementType {
        Complex,
        LossGain,
        Phase,
        Power       
    };
    public static class MeasurementTypeExtensions {
        /// <summary>
        /// Groups units into measurement categories; any unit outside the listed cases throws, so
        /// both Limit constructors throw for such a unit.
        /// </summary>
        public static MeasurementType GetMeasurementType(this Unit unit) {
            switch (unit) {
                case Unit.dBc:
                case Unit.dBm:
                case Unit.mW:
                case Unit.W:
                    return MeasurementType.Power;
                case Unit.dB:
                case Unit.Mag:
                case Unit.VSWR:
                    return MeasurementType.LossGain;
                case Unit.Real:
                case Unit.Imaginary:
                    return MeasurementType.Complex;
                case Unit.deg:
                case Unit.rad:
                    return MeasurementType.Phase;
                default:
                    throw new Exception("No measurement type matches unit " + unit);
            }
        }
    }
    public class Limit {
        public LimitType Type;
        public MeasurementType MeasurementType;
        public Unit Unit;
        public String Name;
        public Range Range;
        public double? Reference, Tolerance, Ripple;
        /// <summary>
        /// Ripple is never set here, so a Ripple limit made with this constructor stays invalid
        /// until Ripple is assigned.
        /// </summary>
        public Limit(LimitType type, Unit unit, string name = null, Range range = null, double? reference = null, double? tolerance = null)  {
            this.Type = type;
            this.MeasurementType = unit.GetMeasurementType();
            this.Unit = unit;
            this.Name = name;
            this.Range = range;
            this.Reference = reference;
            this.Tolerance = tolerance;
        }
        public Limit(XElement element) {
            if (element.Name.LocalName != "Limit") {
                throw new ArgumentException();
            }
            this.Type = element.Attribute("Type").Convert<LimitType>();
            this.Unit = element.Attribute("Unit").Convert<Unit>();
            // The MeasurementType attribute that Serialize writes is not read back; it is
            // recomputed from the unit.
            this.MeasurementType = this.Unit.GetMeasurementType();
            element.TryConvertValue("Name", out this.Name);
            element.TryConvertValue("Range", out this.Range);
            element.TryConvertValue("Reference", out this.Reference);
            element.TryConvertValue("Tolerance", out this.Tolerance);
            element.TryConvertValue("Ripple", out this.Ripple);
            // Accepts ripple limits that keep the ripple value under Tolerance: for Type Ripple
            // with Tolerance 1.5 and no Ripple, Ripple becomes 1.5 and Tolerance becomes null.
            if (this.Type == LimitType.Ripple && !this.Ripple.HasValue && this.Tolerance.HasValue) {
                this.Ripple = this.Tolerance;
                this.Tolerance = null;
            }
        }
        public XElement Serialize() {
            XElement element = new XElement("Limit",
                new XAttribute("Type", this.Type),
                new XAttribute("MeasurementType", this.MeasurementType),
                new XAttribute("Unit", this.Unit));
            element.TryAdd("Name", this.Name);
            element.TryAdd("Range", this.Range);
            element.TryAdd("Reference", this.Reference);
            element.TryAdd("Tolerance", this.Tolerance);
            element.TryAdd("Ripple", this.Ripple);
            return element;
        }
        /// <summary>
        /// Minimum and Maximum need a Reference, Tolerance needs both Reference and Tolerance,
        /// Ripple needs Ripple, and Complex is never valid.
        /// </summary>
        public bool IsValid() {
            switch (this.Type) {
                case LimitType.Minimum:
                case LimitType.Maximum:
                    return this.Reference.HasValue;
                case LimitType.Ripple:
                    return this.Ripple.HasValue;
                case LimitType.Tolerance:
                    return this.Reference.HasValue && this.Tolerance.HasValue;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Type, MeasurementType, Name and Range must agree, and Unit must agree too unless convert
        /// is set; after that, the value check depends on Type.
        /// </summary>
        public bool Matches(Limit other, bool convert = false, int? decimalPlaces = null) {
            if (ReferenceEquals(other, this)) {
                return true;
            }

            try {
                if (!(
                    other != null &&
                    other.Type == this.Type &&
                    other.MeasurementType == this.MeasurementType &&
                    (convert || other.Unit == this.Unit) &&
                    other.Name == this.Name &&
                    (ReferenceEquals(other.Range, this.Range) || (other.Range != null && other.Range.Equals(this.Range))))) {
                    return false;
                }

                switch (this.Type) {
                    case LimitType.Minimum:
                    case LimitType.Maximum:
                        // A missing Reference becomes NaN, and NaN never equals anything, so a
                        // Minimum or Maximum limit without a Reference matches only itself by
                        // reference.
                        double thatNum = other.Reference != null ? other.Reference.GetValueOrDefault(Double.NaN) : Double.NaN;
                        double thisNum = this.Reference != null ? this.Reference.GetValueOrDefault(Double.NaN) : Double.NaN;
                        // This limit's reference and unit go to other.Unit.Convert, and the result
                        // is compared with the other reference; with decimalPlaces 2, values of
                        // 3.004 and 3.001 both round to 3.00 and match.
                        if (convert) {
                            return decimalPlaces != null 
                                ? Math.Round(thatNum, decimalPlaces.Value) == Math.Round(other.Unit.Convert(thisNum, this.Unit), decimalPlaces.Value) 
                                : thatNum == other.Unit.Convert(thisNum, this.Unit);
                        } else {
                            return decimalPlaces != null 
                                ? Math.Round(thatNum, decimalPlaces.Value) == Math.Round(thisNum, decimalPlaces.Value)
                                : thatNum == thisNum;
                        }
                    // Tolerance and Ripple values are compared exactly, with no unit conversion or
                    // rounding even when convert is set.
                    case LimitType.Tolerance:
                        return other.Reference == this.Reference && other.Tolerance == this.Tolerance;
                    case LimitType.Ripple:
                        return other.Ripple == this.Ripple;
                    default:
                        return true;
                }
            }
            catch (ArgumentException) {
                // Math.Round throws ArgumentOutOfRangeException, which is an ArgumentException,
                // when decimalPlaces is outside 0 to 15, so such a call reports no match instead
                // of throwing.
                return false;
            }
        }
    }
}
