/*
 * Converts and formats measurement values between units grouped into power, loss/gain, phase,
 * distance, frequency and time, plus the real and imaginary parts of complex numbers. Each
 * category class either goes through one base unit (dBm, magnitude, kHz, seconds) or uses a direct
 * pair formula, and throws ArgumentException for units outside its set. Units dispatches on the
 * output unit to the right category, and CanConvert answers in advance whether a pair is
 * supported. UnitExtensions exposes these as extension methods and adds culture-aware text
 * formatting. A null Unit stands for a raw complex value, and dBc needs carrier powers in dBm.
 */
using System;
using System.Linq;

namespace Mirotix.Platform.Units
{
  public static class Phase
  {
    public static readonly Unit[] Units = { Unit.deg, Unit.rad };

    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      if (valueUnit == Unit.rad && outputUnit == Unit.deg)
      { //value in radians, output in degrees
        // Example: Math.PI rad gives 180 deg, and 90 deg gives Math.PI / 2 rad on the next branch.
        return value * 180.0 / Math.PI;
      }
      else if (valueUnit == Unit.deg && outputUnit == Unit.rad)
      { //value in degrees, output in radians
        return value * Math.PI / 180.0;
      }
      else
      {
        // Reached for any unit other than deg or rad on either side. The message names valueUnit
        // even when outputUnit is the foreign one.
        throw new ArgumentException("Unknown phase unit: " + valueUnit);
      }
    }

    //Handle conversion from a complex number
    //Treat as if complex number represents degrees, rad or real part of magnitude
    //When valueUnit is null then compute the angle of the complex number before converting
    //  from radians to the outputUnit
    public static double FromComplex(Unit outputUnit, ComplexNumber value, Unit? valueUnit)
    {
      //Don't assume what the complex number represents
      if (valueUnit != null)
        return Convert(outputUnit, value.Real, valueUnit.Value);

      return Convert(outputUnit, ComplexMath.Phase(value), Unit.rad);
    }
  }

  public static class Power
  {
    public static readonly Unit[] Units = { Unit.dBc, Unit.dBm, Unit.mW, Unit.W };
    public static readonly Unit[] PIMUnits = { Unit.dBm, Unit.dBc };

    /// <summary>
    /// Goes through dBm, so any conversion touching dBc throws here; the overload taking carrier
    /// powers handles dBc. Example: 1 W becomes 30 dBm, then 1000 mW.
    /// </summary>
    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      //Convert via a base unit
      var dBm = ToDBm(value, valueUnit);

      return FromDBm(outputUnit, dBm);
    }

    /// <summary>
    /// dBc is resolved against the carrier powers on entry and on exit, while other units still
    /// pass through dBm. Example: 20 dBm to dBc with carriers of 43 and 43 dBm gives 20 - 43 = -23
    /// dBc.
    /// </summary>
    public static double Convert(Unit outputUnit, double value, Unit valueUnit, double? p1_dBm, double? p2_dBm)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      double dBm;
      switch (valueUnit)
      {
        case Unit.dBc:
          dBm = FromDBc(Unit.dBm, value, p1_dBm, p2_dBm);
          break;
        default:
          dBm = ToDBm(value, valueUnit);
          break;
      }

      //Convert and return
      switch (outputUnit)
      {
        case Unit.dBc:
          return ToDBc(dBm, Unit.dBm, p1_dBm, p2_dBm);
        default:
          return FromDBm(outputUnit, dBm);
      }
    }

    //Handle conversion from a complex number
    //Treat as if complex number represents mW, W or dBm real value
    //Throw an exception when valueUnit is null, because there is no
    //single value to convert from (i.e. complex magnitude in power units
    //forms a continuous type rather than a discreet one)
    public static double FromComplex(Unit outputUnit, ComplexNumber value, Unit? valueUnit, double? p1_dBm, double? p2_dBm)
    {
      // A raw complex value has no power unit to start from, in line with CanConvert returning
      // false for power outputs when valueUnit is null. Otherwise only the real part is converted.
      if (valueUnit == null)
        throw new ArgumentException("Cannot convert complex numbers to power units");

      return Convert(outputUnit, value.Real, valueUnit.Value, p1_dBm, p2_dBm);
    }

    /// <summary>
    /// Accepts mW, W or dBm. dBc is rejected because it is relative to carriers this method does
    /// not receive.
    /// </summary>
    static double ToDBm(double value, Unit inputUnit)
    {
      if (inputUnit == Unit.dBc)
        throw new ArgumentException("Cannot convert value to dBc without knowing carrier powers");
      if (inputUnit == Unit.dBm)
        return value;

      //Get mW value
      double mW;
      switch (inputUnit)
      {
        case Unit.mW:
          mW = value;
          break;
        case Unit.W:
          mW = value * 1000.0;
          break;
        default:
          throw new ArgumentException("Unknown power unit: " + inputUnit);
      }

      // Takes 10 log10 of the milliwatts, so 1000 mW gives 30 dBm and 1 mW gives 0 dBm. Zero mW
      // gives negative infinity and a negative value gives NaN, with no exception.
      return 10.0 * Math.Log10(mW);
    }
    /// <summary>
    /// Inverse of ToDBm using mW = 10^(dBm/10), so 30 dBm gives 1000 mW or 1 W.
    /// </summary>
    static double FromDBm(Unit outputUnit, double value)
    {
      if (outputUnit == Unit.dBc)
        throw new ArgumentException("Cannot convert value from dBc without knowing carrier powers");
      if (outputUnit == Unit.dBm)
        return value;

      //Get mW value
      double mW = Math.Pow(10.0, value / 10.0);

      //Convert and return
      switch (outputUnit)
      {
        case Unit.mW:
          return mW;
        case Unit.W:
          return mW / 1000.0;
        default:
          throw new ArgumentException("Unknown power unit: " + outputUnit);
      }
    }
    /// <summary>
    /// Turns an absolute power into dBc relative to the carrier level. The value is first brought
    /// to dBm, so inputUnit may be any non-dBc power unit.
    /// </summary>
    static double ToDBc(double value, Unit inputUnit, double? p1_dBm, double? p2_dBm)
    {
      if (inputUnit == Unit.dBc)
        return value;

      var hasP1 = p1_dBm.HasValue && !double.IsNaN(p1_dBm.Value);
      var hasP2 = p2_dBm.HasValue && !double.IsNaN(p2_dBm.Value);
      if (!hasP1 && !hasP2)
        throw new ArgumentException("Cannot convert value to dBc without knowing carrier powers");

      // A missing or NaN carrier power is replaced by the other one, so a single known carrier is
      // used as both. Only when both are missing does the check above throw.
      var power1_dBm = (hasP1) ? p1_dBm.Value : p2_dBm.Value;
      var power2_dBm = (hasP2) ? p2_dBm.Value : p1_dBm.Value;
      // The carrier level is the arithmetic mean of the two dBm values, not of their powers in mW:
      // carriers of 40 and 46 dBm give 43 dBm.
      var carriers_dBm = (power1_dBm + power2_dBm) / 2.0;
      return ToDBm(value, inputUnit) - carriers_dBm;
    }
    /// <summary>
    /// Inverse of ToDBc with the same carrier rules. The dBc value plus the carrier mean gives dBm,
    /// which FromDBm then turns into outputUnit.
    /// </summary>
    static double FromDBc(Unit outputUnit, double value, double? p1_dBm, double? p2_dBm)
    {
      if (outputUnit == Unit.dBc)
        return value;

      var hasP1 = p1_dBm.HasValue && !double.IsNaN(p1_dBm.Value);
      var hasP2 = p2_dBm.HasValue && !double.IsNaN(p2_dBm.Value);
      if (!hasP1 && !hasP2)
        throw new ArgumentException("Cannot convert value to dBc without knowing carrier powers");

      var power1_dBm = (hasP1) ? p1_dBm.Value : p2_dBm.Value;
      var power2_dBm = (hasP2) ? p2_dBm.Value : p1_dBm.Value;
      var carriers_dBm = (power1_dBm + power2_dBm) / 2.0;
      // Example: -120 dBc with carriers of 43 and 43 dBm gives -77 dBm.
      return FromDBm(outputUnit, value + carriers_dBm);
    }
  }

  public static class Frequency
  {
    public static readonly Unit[] Units = { Unit.Hz, Unit.kHz, Unit.MHz, Unit.GHz };

    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      //Convert via a base unit
      var freq_kHz = TokHz(value, valueUnit);

      return FromkHz(outputUnit, freq_kHz);
    }

    /// <summary>
    /// kHz is the base unit, and each unit is a power of 1000 away from it. So 2.4 GHz becomes
    /// 2,400,000 kHz and 500 Hz becomes 0.5 kHz; FromkHz reverses the factors.
    /// </summary>
    static double TokHz(double value, Unit valueUnit)
    {
      switch (valueUnit)
      {
        case Unit.Hz:
          return value / 1000.0;
        case Unit.kHz:
          return value;
        case Unit.MHz:
          return value * 1000.0;
        case Unit.GHz:
          return value * 1000000.0;
        default:
          throw new ArgumentException("Unknown frequency unit: " + valueUnit);
      }
    }
    static double FromkHz(Unit outputUnit, double value)
    {
      switch (outputUnit)
      {
        case Unit.Hz:
          return value * 1000.0;
        case Unit.kHz:
          return value;
        case Unit.MHz:
          return value / 1000.0;
        case Unit.GHz:
          return value / 1000000.0;
        default:
          throw new ArgumentException("Unknown frequency unit: " + outputUnit);
      }
    }

    /// <summary>
    /// Picks the largest unit in which the value is at least 1 and formats it with
    /// UnitExtensions.ConvertAndFormat. Example: 2,400,000,000 Hz is 2,400,000 kHz, which reaches
    /// the GHz threshold. With the defaults and a culture using '.', it prints as "2.4 GHz".
    /// </summary>
    public static string FormatPretty(double value, Unit valueUnit, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string whitespace = " ")
    {
      //Convert value to kHz
      var value_kHz = TokHz(value, valueUnit);

      //Figure pretty "nice" display unit
      Unit displayUnit;
      // Thresholds are in kHz. Zero, negative values and NaN fail every comparison and fall
      // through to Hz.
      if (value_kHz >= 1000000.0)
      {
        displayUnit = Unit.GHz;
      }
      else if (value_kHz >= 1000.0)
      {
        displayUnit = Unit.MHz;
      }
      else if (value_kHz >= 1.0)
      {
        displayUnit = Unit.kHz;
      }
      else
      {
        displayUnit = Unit.Hz;
      }

      //Convert and format value for display
      return displayUnit.ConvertAndFormat(value_kHz, Unit.kHz, decimalPlaces, translate, cultureInfo, whitespace);
    }
  }

  public static class Distance
  {
    public static readonly Unit[] Units = { Unit.m, Unit.ft };

    /// <summary>
    /// Feet per metre: 10 m times this gives 32.808399 ft, and feet are divided by it to get
    /// metres.
    /// </summary>
    const double FT_IN_M = 3.2808399;

    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      if (valueUnit == Unit.m && outputUnit == Unit.ft)
      { //value in metres, output in feet
        return value * FT_IN_M;
      }
      else if (valueUnit == Unit.ft && outputUnit == Unit.m)
      { //value in feet, output in metres
        return value / FT_IN_M;
      }
      else
      {
        throw new ArgumentException("Unknown distance unit: " + valueUnit);
      }
    }
  }

  public static class LossGain
  {
    public static readonly Unit[] Units = { Unit.dB, Unit.Mag, Unit.VSWR };

    //Conversions use magnitude as a base unit
    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      // Magnitude is the base. For example, 6 dB becomes about 1.995, which FromMag then turns
      // into VSWR or back into dB.
      var mag = ToMag(value, valueUnit);
      return FromMag(outputUnit, mag);
    }

    //Handle conversion from a complex number
    //Treat as if complex number represents dB, magnitude or real part of VSWR
    //When valueUnit is null then take magnitude of the complex number before converting
    public static double FromComplex(Unit outputUnit, ComplexNumber value, Unit? valueUnit)
    {
      double mag;
      //Don't assume what the complex number represents
      if (valueUnit != null)
      {
        // With a unit given, only the real part is used and the imaginary part is ignored.
        mag = ToMag(value.Real, valueUnit.Value);
      }
      else
      {
        mag = ComplexMath.Mag(value);
      }

      return FromMag(outputUnit, mag);
    }

    static double ToMag(double value, Unit valueUnit)
    {
      switch (valueUnit)
      {
        case Unit.Mag:
          return value;
        case Unit.dB:
          // An amplitude ratio, hence 20 rather than 10: -6 dB gives about 0.501.
          return Math.Pow(10.0, value / 20.0);
        case Unit.VSWR:
          // VSWR becomes a reflection magnitude |(v-1)/(v+1)|, so VSWR 1.5 gives 0.2 and VSWR 1
          // gives 0.
          return Math.Abs((value - 1.0) / (value + 1.0));
        default:
          throw new ArgumentException("Unknown loss/gain unit: " + valueUnit);
      }
    }
    static double FromMag(Unit outputUnit, double value)
    {
      switch (outputUnit)
      {
        case Unit.Mag:
          return value;
        case Unit.dB:
          // Magnitude 0.5 gives about -6.02 dB, and magnitude 0 gives negative infinity.
          return 20.0 * Math.Log10(value);
        case Unit.VSWR:
          // Inverse of the VSWR branch of ToMag using |value|: 0.2 gives 1.2 / 0.8 = 1.5. A
          // magnitude of 1 divides by zero and yields positive infinity.
          return (1.0 + Math.Abs(value)) / (1.0 - Math.Abs(value));
        default:
          throw new ArgumentException("Unknown loss/gain unit: " + outputUnit);
      }
    }
  }

  public static class Time
  {
    public static readonly Unit[] Units = { Unit.ms, Unit.s, Unit.min };

    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      //Convert via a base unit
      var seconds = ToSeconds(value, valueUnit);

      return FromSeconds(outputUnit, seconds);
    }

    /// <summary>
    /// Seconds are the base, so 250 ms gives 0.25 s and 2 min gives 120 s. FromSeconds reverses
    /// this, turning 90 s into 1.5 min.
    /// </summary>
    static double ToSeconds(double value, Unit valueUnit)
    {
      switch (valueUnit)
      {
        case Unit.ms:
          return value / 1000.0;
        case Unit.s:
          return value;
        case Unit.min:
          return value * 60.0;
        default:
          throw new ArgumentException("Unknown time unit: " + valueUnit);
      }
    }
    static double FromSeconds(Unit outputUnit, double value)
    {
      switch (outputUnit)
      {
        case Unit.ms:
          return value * 1000.0;
        case Unit.s:
          return value;
        case Unit.min:
          return value / 60.0;
        default:
          throw new ArgumentException("Unknown time unit: " + outputUnit);
      }
    }
  }

  /// <summary>
  /// Forwards conversions to Units as extension methods on Unit and Unit?, and adds culture-aware
  /// formatting of single values and ranges.
  /// </summary>
  public static class UnitExtensions
  {
    public static bool CanConvert(this Unit outputUnit, Unit? valueUnit)
    {
      return Units.CanConvert(outputUnit, valueUnit);
    }

    public static bool CanConvert(this Unit? outputUnit, Unit? valueUnit)
    {
      return Units.CanConvert(outputUnit, valueUnit);
    }

    public static double Convert(this Unit outputUnit, double value, Unit valueUnit)
    {
      return Units.Convert(outputUnit, value, valueUnit);
    }

    public static Range Convert(this Unit outputUnit, Range value, Unit valueUnit)
    {
      // Start, End and Step each pass through the same scalar conversion on their own. For
      // example, 700 to 2700 MHz with a 5 MHz step, converted to kHz, gives 700,000 to 2,700,000
      // with a 5,000 step.
      return new Range(
        Units.Convert(outputUnit, value.Start, valueUnit),
        Units.Convert(outputUnit, value.End, valueUnit),
        Units.Convert(outputUnit, value.Step, valueUnit)
      );
    }

    /// <summary>
    /// Carrier powers in dBm are needed whenever either side is dBc.
    /// </summary>
    public static double Convert(this Unit outputUnit, double value, Unit valueUnit, double? p1_dBm, double? p2_dBm)
    {
      return Units.Convert(outputUnit, value, valueUnit, p1_dBm, p2_dBm);
    }

    public static ComplexNumber Convert(this Unit outputUnit, ComplexNumber value, Unit? valueUnit)
    {
      return Units.Convert(outputUnit, value, valueUnit);
    }

    public static ComplexNumber Convert(this Unit? outputUnit, ComplexNumber value, Unit? valueUnit)
    {
      return Units.Convert(outputUnit, value, valueUnit);
    }

    public static string Format(this Unit outputUnit, double value, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string whitespace = " ")
    {
      // A null culture falls back to the current thread culture, so group and decimal separators
      // follow that locale.
      cultureInfo = cultureInfo ?? System.Globalization.CultureInfo.CurrentCulture;

      // Builds a custom format with group separators and up to decimalPlaces optional digits. A
      // value of 1 gives "#,0.#", so 1234.56 prints as 1,234.6 and 2.0 prints as 2. A negative
      // decimalPlaces makes the string constructor throw.
      var format = "#,0." + new string('#', decimalPlaces);
      var valueS = value.ToString(format, cultureInfo);
      var whitespaceS = (whitespace != null) ? whitespace : String.Empty;
      var unit = outputUnit.ToString();

      if (translate != null)
      {
        unit = translate(unit);
        // The unit name is always translated when translate is given. The number text is passed to
        // translate only for NaN and infinities, whose text is words or symbols rather than
        // digits.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
          valueS = translate(valueS);
        }
      }

      // Example: 30 with unit dBm and the defaults gives "30 dBm". A null whitespace joins the
      // parts with nothing.
      return String.Format("{0}{1}{2}", valueS, whitespaceS, unit);
    }
    /// <summary>
    /// Converts without carrier powers, so dBc on either side throws; the overload below takes
    /// p1_dBm and p2_dBm for that case.
    /// </summary>
    public static string ConvertAndFormat(this Unit outputUnit, double value, Unit valueUnit, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string whitespace = " ")
    {
      //Convert
      var converted = Convert(outputUnit, value, valueUnit);
      //Format
      return Format(outputUnit, converted, decimalPlaces, translate, cultureInfo, whitespace);
    }
    public static string ConvertAndFormat(this Unit outputUnit, double value, Unit valueUnit, double? p1_dBm, double? p2_dBm, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string whitespace = " ")
    {
      //Convert
      var converted = Convert(outputUnit, value, valueUnit, p1_dBm, p2_dBm);
      //Format
      return Format(outputUnit, converted, decimalPlaces, translate, cultureInfo, whitespace);
    }

    public static string Format(this Unit outputUnit, Range range, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string rangeSeperator = "-", string whitespace = " ")
    {
      // When Range.IsNullOrEmpty reports the range, an empty string is returned instead of any
      // text.
      if (Range.IsNullOrEmpty(range))
      {
        return String.Empty;
      }

      cultureInfo = cultureInfo ?? System.Globalization.CultureInfo.CurrentCulture;

      var format = "#,0." + new string('#', decimalPlaces);
      var startS = range.Start.ToString(format, cultureInfo);
      var endS = range.End.ToString(format, cultureInfo);
      var whitespaceS = (whitespace != null) ? whitespace : String.Empty;
      var rangeS = (rangeSeperator != null) ? rangeSeperator : String.Empty;
      var unit = outputUnit.ToString();

      if (translate != null)
      {
        unit = translate(unit);
        if (double.IsNaN(range.Start) || double.IsInfinity(range.Start))
        {
          startS = translate(startS);
        }
        if (double.IsNaN(range.End) || double.IsInfinity(range.End))
        {
          endS = translate(endS);
        }
      }

      // The whitespace goes on both sides of the separator and before the unit. For example, 700
      // to 2700 with MHz and the defaults gives "700 - 2,700 MHz", and the step is not printed.
      return String.Format("{0}{1}{2}{3}{4}{5}{6}", startS, whitespaceS, rangeS, whitespaceS, endS, whitespaceS, unit);
    }
    public static string ConvertAndFormat(this Unit outputUnit, Range range, Unit valueUnit, int decimalPlaces = 1, Func<string, string> translate = null, System.Globalization.CultureInfo cultureInfo = null, string rangeSeperator = "-", string whitespace = " ")
    {
      if (Range.IsNullOrEmpty(range))
      {
        return String.Empty;
      }

      // A range with zero Span is printed as a single value taken from Start, without a separator.
      if (range.Span == 0)
      {
        return outputUnit.ConvertAndFormat(range.Start, valueUnit, decimalPlaces, translate, cultureInfo, whitespace);
      }

      //Convert
      var converted = Convert(outputUnit, range, valueUnit);
      //Format
      return Format(outputUnit, converted, decimalPlaces, translate, cultureInfo, rangeSeperator, whitespace);
    }

    public static string GetCategory(this Unit unit)
    {
      return Units.GetCategory(unit);
    }
    public static string GetCategory(this Unit? unit)
    {
      return Units.GetCategory(unit);
    }
  }

  public static class Units
  {
    /// <summary>
    /// A null unit means a complex value and is labelled "Complex". dBc is grouped with power, and
    /// VSWR and Mag are grouped under "Loss".
    /// </summary>
    public static string GetCategory(Unit? unit)
    {
      if (unit == null)
        return "Complex";

      switch (unit.Value)
      {
        case Unit.dBc:
        case Unit.dBm:
        case Unit.mW:
        case Unit.W:
          return "Power";
        case Unit.dB:
        case Unit.VSWR:
        case Unit.Mag:
          return "Loss";
        case Unit.deg:
        case Unit.rad:
          return "Phase";
        case Unit.m:
        case Unit.ft:
          return "Distance";
        case Unit.Hz:
        case Unit.kHz:
        case Unit.MHz:
        case Unit.GHz:
          return "Frequency";
        case Unit.Real:
          return "Real";
        case Unit.Imaginary:
          return "Imaginary";
        case Unit.ms:
        case Unit.s:
        case Unit.min:
          return "Time";
        default:
          // Any enum value not listed here throws NotImplementedException rather than
          // ArgumentException.
          throw new NotImplementedException("Unknown unit: " + unit);
      }
    }

    /// <summary>
    /// Equal units, including two nulls, always give true. A null valueUnit means complex input,
    /// which may become loss/gain, phase, real or imaginary but not power, in line with
    /// Power.FromComplex throwing. Scalar input never becomes complex; otherwise both units must
    /// share a category.
    /// </summary>
    public static bool CanConvert(Unit? outputUnit, Unit? valueUnit)
    {
      //Equal units can convert
      if (outputUnit == valueUnit)
        return true;

      //If valueUnit is a complex type...
      if (valueUnit == null)
      {
        switch (outputUnit)
        {
          case Unit.dB:
          case Unit.VSWR:
          case Unit.Mag:
          case Unit.deg:
          case Unit.rad:
          case Unit.Real:
          case Unit.Imaginary:
            return true;
          default:
            return false;
        }
      }

      //A scalar value can't become a complex value
      if (outputUnit == null)
        return false;

      //Scalar units can convert within the same category
      if (outputUnit != null)
      {
        switch (outputUnit.Value)
        {
          case Unit.dBc:
          case Unit.dBm:
          case Unit.mW:
          case Unit.W:
            // Membership includes dBc, so true here does not mean the carrier powers can be left
            // out when converting.
            return Power.Units.Contains(valueUnit.Value);
          case Unit.dB:
          case Unit.VSWR:
          case Unit.Mag:
            return LossGain.Units.Contains(valueUnit.Value);
          case Unit.deg:
          case Unit.rad:
            return valueUnit == Unit.deg || valueUnit == Unit.rad;
          case Unit.m:
          case Unit.ft:
            return Distance.Units.Contains(valueUnit.Value);
          case Unit.Hz:
          case Unit.kHz:
          case Unit.MHz:
          case Unit.GHz:
            return Frequency.Units.Contains(valueUnit.Value);
          case Unit.Real:
            return valueUnit == Unit.Real;
          case Unit.Imaginary:
            return valueUnit == Unit.Imaginary;
          case Unit.ms:
          case Unit.s:
          case Unit.min:
            return Time.Units.Contains(valueUnit.Value);
        }
      }

      // Reached only for a non-null outputUnit that the switch above does not list.
      throw new NotImplementedException("Unknown unit: " + outputUnit);
    }

    public static double Convert(Unit outputUnit, double value, Unit valueUnit)
    {
      // Passes no carrier powers, so any conversion involving dBc throws from Power.
      return Convert(outputUnit, value, valueUnit, null, null);
    }

    public static double Convert(Unit outputUnit, double value, Unit valueUnit, double? p1_dBm, double? p2_dBm)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit) return value;

      // Dispatch is by output unit only, and a valueUnit from another category is caught by the
      // chosen class. For example, deg from Hz throws "Unknown phase unit: Hz" in Phase.Convert.
      switch (outputUnit)
      {
        case Unit.dBc:
        case Unit.dBm:
        case Unit.mW:
        case Unit.W:
          return Power.Convert(outputUnit, value, valueUnit, p1_dBm, p2_dBm);
        case Unit.dB:
        case Unit.VSWR:
        case Unit.Mag:
          return LossGain.Convert(outputUnit, value, valueUnit);
        case Unit.deg:
        case Unit.rad:
          return Phase.Convert(outputUnit, value, valueUnit);
        case Unit.m:
        case Unit.ft:
          return Distance.Convert(outputUnit, value, valueUnit);
        case Unit.Hz:
        case Unit.kHz:
        case Unit.MHz:
        case Unit.GHz:
          return Frequency.Convert(outputUnit, value, valueUnit);
        case Unit.ms:
        case Unit.s:
        case Unit.min:
          return Time.Convert(outputUnit, value, valueUnit);
        default:
          // Real and Imaginary outputs end up here for scalar input unless valueUnit equals them,
          // which is caught earlier; this matches CanConvert.
          throw new ArgumentException(String.Format("Unsupported conversion: {0} -> {1}", valueUnit, outputUnit));
      }
    }

    public static ComplexNumber Convert(Unit? outputUnit, ComplexNumber value, Unit? valueUnit)
    {
      return Convert(outputUnit, value, valueUnit, null, null);
    }

    /// <summary>
    /// Scalar results are returned as complex numbers with a zero imaginary part, so the output is
    /// always a ComplexNumber. Equal units, including two nulls, return the input unchanged.
    /// </summary>
    public static ComplexNumber Convert(Unit? outputUnit, ComplexNumber value, Unit? valueUnit, double? p1_dBm, double? p2_dBm)
    {
      //Same unit so no need to convert
      if (outputUnit == valueUnit)
        return value;

      //Make sure we're converting to a complex number
      if (outputUnit == null)
      {
        throw new ArgumentException("Cannot convert scalar to complex");
      }

      switch (outputUnit)
      {
        case Unit.dBc:
        case Unit.dBm:
        case Unit.mW:
        case Unit.W:
          // Power.FromComplex throws when valueUnit is null, so only a scalar power input succeeds
          // here.
          return new ComplexNumber(Power.FromComplex(outputUnit.Value, value, valueUnit, p1_dBm, p2_dBm), 0.0);
        case Unit.dB:
        case Unit.VSWR:
        case Unit.Mag:
          return new ComplexNumber(LossGain.FromComplex(outputUnit.Value, value, valueUnit), 0.0);
        case Unit.deg:
        case Unit.rad:
          return new ComplexNumber(Phase.FromComplex(outputUnit.Value, value, valueUnit), 0.0);
        case Unit.Real:
          // Real and Imaginary take a component only from a raw complex value, and a scalar unit
          // breaks out to the throws below. Example: 3 + 4i converted to Imaginary gives 4 + 0i.
          if (valueUnit == null)
            return new ComplexNumber(value.Real, 0.0);
          break;
        case Unit.Imaginary:
          if (valueUnit == null)
            return new ComplexNumber(value.Imag, 0.0);
          break;
      }

      // A non-null valueUnit is a scalar the chosen case could not turn into its output. A null
      // one is complex input whose output unit none of the cases above handle.
      if (valueUnit != null)
      {
        throw new ArgumentException("Unsupported complex conversion: " + outputUnit);
      }
      else
      {
        throw new ArgumentException(String.Format("Unsupported conversion: {0} -> {1}", outputUnit, valueUnit));
      }
    }
  }
}
