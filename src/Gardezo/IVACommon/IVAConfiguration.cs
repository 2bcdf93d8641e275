/*
 * Loads an instrument configuration from XML into an IVAConfiguration whose nested groups for
 * transmitter, receiver, reflectometer, spectrometer, transometer and battery are plain public
 * fields. ReadXML loads the main stream and rejects it unless its Version element equals VERSION.
 * It then reads every Include element's document and folds each, in document order, into one
 * shared instance through ParseDocument, applying the main document last so its values win.
 * ParseDocument overwrites a field only when the matching element is present, so absent elements
 * keep earlier values, while reflectometer power ranges are merged per input path rather than
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;

using Mirotix.Platform;
using Range = Mirotix.Platform.Range;

namespace Gardezo.IVACommon
{
    /// <summary>
    /// Every field starts at its type's default until a parsed document sets it; instances are
    /// normally built through ReadXML.
    /// </summary>
    public class IVAConfiguration
    {
        /// <summary>
        /// The file's Version must match exactly, so both older and newer files are rejected by
        /// ReadXML.
        /// </summary>
        public const int VERSION = 1;

        //
        // Global properties
        //
        public Range MeasurementPointsRange;
        public Range InputFrequencyBand_kHz;
        public double InputFrequencyStep_kHz;

        public class TxConfig
        {
            public double Power_dBm;
        }

        public class RxConfig
        {
            public double IntermediateFrequency_kHz;
        }

        public class ReflectometerConfig
        {
            public LOInjectionSide LOInjectionSide; 
            /// <summary>
            /// Merged across documents by key: with an earlier value A:[-10,0] and a later document
            /// giving A:[-20,5] and B:[0,10], the result is A:[-20,5] and B:[0,10]. Within one
            /// document, the first InputPath with a given Name wins, and Step is never set on these
            /// ranges.
            /// </summary>
            public Dictionary<InstrumentState, Range> PowerRanges_dBm;
            public ADCParams ADC;
            public double MaxDistStep_m;
            public Range OSLCalRange_kHz;

            /// <summary>
            /// Creating the dictionary and ADC block here lets ParseDocument assign into them and
            /// Union against the dictionary without null checks.
            /// </summary>
            public ReflectometerConfig()
            {
                PowerRanges_dBm = new Dictionary<InstrumentState, Range>();
                ADC = new ADCParams();
            } 
        }

        public class SpectrometerConfig
        {
            public LOInjectionSide LOInjectionSide;
            public ADCParams ADC;

            public SpectrometerConfig()
            {
                ADC = new ADCParams();
            }
        }

        public class TransometerConfig
        {
            public Range CalRange_kHz;
        }

        public class BatteryConfig {
            public double Warning_percent;
            public double Shutdown_percent;
        }

        //
        // State dependent properties:
        //

        public TxConfig Tx;
        public RxConfig Rx;
        public ReflectometerConfig Reflectometer;
        public SpectrometerConfig Spectrometer;
        public TransometerConfig Transometer;
        public BatteryConfig Battery;

        /// <summary>
        /// Every group is created up front because ParseDocument writes straight into nested fields
        /// such as Tx.Power_dBm.
        /// </summary>
        public IVAConfiguration()
        {
            Tx = new TxConfig();
            Rx = new RxConfig();
            Reflectometer = new ReflectometerConfig();
            Spectrometer = new SpectrometerConfig();
            Transometer = new TransometerConfig();
            Battery = new BatteryConfig();
        }

        /// <summary>
        /// Mutates and returns baseConfig itself; a null document returns it untouched. Each query
        /// is lazy and is enumerated twice, by Any and then Single, and Single throws if an element
        /// appears more than once.
        /// </summary>
        private static IVAConfiguration ParseDocument(XDocument xdoc, IVAConfiguration baseConfig)
        {
            if(xdoc == null)
            {
                return baseConfig;
            }

            // Global Parameters

            // Measurement points range
            IEnumerable<Range> measurementPoints = 
                from el in xdoc.Root.Elements("MeasurementPointsRange")
                    select new Range
                    {
                        // Casting a missing attribute to double throws, so Start, End and Step are
                        // all required once the element exists.
                        Start = (double)el.Attribute("Start"),
                        End = (double)el.Attribute("End"),
                        Step = (double)el.Attribute("Step")
                    };
            if(measurementPoints.Any()){
                baseConfig.MeasurementPointsRange = measurementPoints.Single(); 
            }
            // Input frequency band (constraint)
            IEnumerable<Range> freqsBand = 
                from el in xdoc.Root.Elements("InputFrequencyBand_kHz")
                    select new Range
                    {
                        // Step is not read for the band, so only the band limits come from the
                        // file.
                        Start = (double)el.Attribute("Start"),
                        End = (double)el.Attribute("End")
                    };
            if(freqsBand.Any()){
                baseConfig.InputFrequencyBand_kHz = freqsBand.Single(); 
            }
            // Frequencies range step
            IEnumerable<double> freqsStep = 
                from el in xdoc.Root.Elements("InputFrequencyStep_kHz")
                    select (double)el;
            // The value is the element's text content, parsed as a double.
            if(freqsStep.Any()){
                baseConfig.InputFrequencyStep_kHz = freqsStep.Single();
            }

            // TX Power
            IEnumerable<double> txPower_dBm =
                from el in xdoc.Root.Elements("Tx").Elements("Power_dBm")
                    select (double)el;
            // Elements("Tx") gathers every Tx element, so Power_dBm appearing under two separate
            // Tx elements also makes Single throw.
            if(txPower_dBm.Any()){
                baseConfig.Tx.Power_dBm = txPower_dBm.Single();
            }

            // IF frequency
            IEnumerable<double> ifFreq_kHz = 
                from el in xdoc.Root.Elements("Rx").Elements("IntermediateFrequency_kHz")
                    select (double)el;
            if(ifFreq_kHz.Any()){
                baseConfig.Rx.IntermediateFrequency_kHz = ifFreq_kHz.Single();
            }

            //  LO injection side
            IEnumerable<LOInjectionSide> reflectometer_LOInjSide =
                from el in xdoc.Root.Elements("Reflectometer").Elements("LOInjectionSide")
                    select (LOInjectionSide)Enum.Parse(typeof(LOInjectionSide), el.Value);
            // Enum.Parse is case-sensitive here and throws on a name that is not a LOInjectionSide
            // member.
            if(reflectometer_LOInjSide.Any()){
                baseConfig.Reflectometer.LOInjectionSide = reflectometer_LOInjSide.Single();
            }
            //  Power Ranges
            baseConfig.Reflectometer.PowerRanges_dBm =
                // Merge parameters
                // Select all powerRanges defined
                (from el in 
                    xdoc.Root.Elements("Reflectometer").Elements("PowerRanges_dBm").Elements("InputPath")
                 select new KeyValuePair<InstrumentState, Range>(
                    (InstrumentState)Enum.Parse(typeof(InstrumentState), el.Attribute("Name").Value),
                    new Range { 
                        Start = (double)el.Attribute("Start"), 
                        End = (double)el.Attribute("End"),                       
                    }
                )).Union(baseConfig.Reflectometer.PowerRanges_dBm)
                  // Group parameters per input path
                  // New parameters come before the existing ones, so the
                  // first value of each group is the latest one
                  .GroupBy(pair => pair.Key)
                  // Select first value for each InputPath
                  .Select(g => g.Aggregate((pair1,pair2) => pair1))
                  // Convert resulting enumerable to Dictionary
                  .ToDictionary(pair => pair.Key, pair => pair.Value);

            // ADC parameters
            IEnumerable<byte> reflector_ADCAvgFactor =
                from el in xdoc.Root.Elements("Reflectometer").Elements("ADC").Elements("AverageFactor")
                    select (byte)(int)el;
            // The int-to-byte cast keeps only the low eight bits in an unchecked context, so 300
            // would be stored as 44 rather than rejected.
            if(reflector_ADCAvgFactor.Any()){
                baseConfig.Reflectometer.ADC.AverageFactor = reflector_ADCAvgFactor.Single();
            }
            IEnumerable<byte> reflector_ADCDelaySamples =
                from el in xdoc.Root.Elements("Reflectometer").Elements("ADC").Elements("DelaySamples")
                    select (byte)(int)el;
            if(reflector_ADCDelaySamples.Any()){
                // Same conversion and truncation as the averaging factor.
                baseConfig.Reflectometer.ADC.DelaySamples = reflector_ADCDelaySamples.Single();
            }

            // Distance range
            IEnumerable<double> reflectometer_MaxDistStep =
                from el in xdoc.Root.Elements("Reflectometer").Elements("MaxDistStep_m")
                    select (double)el;
            if(reflectometer_MaxDistStep.Any()){
                // Stored as given, with no range check.
                baseConfig.Reflectometer.MaxDistStep_m = reflectometer_MaxDistStep.Single();
            }

            // OSL Cal Range
            IEnumerable<Range> reft_oslCalRange = 
                from el in xdoc.Root.Elements("Reflectometer").Elements("OSLCalRange_kHz")
                    select new Range
                    {
                        // Unlike the input band, this range requires a Step attribute.
                        Start = (double)el.Attribute("Start"),
                        End = (double)el.Attribute("End"),
                        Step = (double)el.Attribute("Step")
                    };
            if(reft_oslCalRange.Any()){
                baseConfig.Reflectometer.OSLCalRange_kHz = reft_oslCalRange.Single();
            }

            //
            // Spectrometer
            //  LO injection side
            IEnumerable<LOInjectionSide> spectrometer_LOInjSide =
                from el in xdoc.Root.Elements("Spectrometer").Elements("LOInjectionSide")
                    select (LOInjectionSide)Enum.Parse(typeof(LOInjectionSide), el.Value);
            if(spectrometer_LOInjSide.Any()){
                // Parsed independently of the reflectometer's side, so the two can differ.
                baseConfig.Spectrometer.LOInjectionSide = spectrometer_LOInjSide.Single();
            }

            // ADC parameters
            IEnumerable<byte> spectrometer_ADCAvgFactor =
                from el in xdoc.Root.Elements("Spectrometer").Elements("ADC").Elements("AverageFactor")
                    select (byte)(int)el;
            if(spectrometer_ADCAvgFactor.Any()){
                // Spectrometer ADC values use the same byte truncation as the reflectometer's.
                baseConfig.Spectrometer.ADC.AverageFactor = spectrometer_ADCAvgFactor.Single();
            }
            IEnumerable<byte> spectrometer_DelaySamples =
                from el in xdoc.Root.Elements("Spectrometer").Elements("ADC").Elements("DelaySamples")
                    select (byte)(int)el;
            if(spectrometer_DelaySamples.Any()){
                baseConfig.Spectrometer.ADC.DelaySamples = spectrometer_DelaySamples.Single();
            }

            //
            // Transometer
            // CalRange
            IEnumerable<Range> trans_calRange = 
                from el in xdoc.Root.Elements("Transometer").Elements("CalRange_kHz")
                    select new Range
                    {
                        // All three attributes are required when CalRange_kHz is present.
                        Start = (double)el.Attribute("Start"),
                        End = (double)el.Attribute("End"),
                        Step = (double)el.Attribute("Step")
                    };
            if(trans_calRange.Any()){
                baseConfig.Transometer.CalRange_kHz = trans_calRange.Single();
            }

            // 
            // Battery
            // 
            IEnumerable<double> battery_warning =
                from el in xdoc.Root.Elements("Battery").Elements("Warning_percent")
                    select (double)el;
            if(battery_warning.Any()){
                // Both battery thresholds are taken as given, with no check of their relation to
                // each other.
                baseConfig.Battery.Warning_percent = battery_warning.Single();
            }
            IEnumerable<double> battery_shutdown =
                from el in xdoc.Root.Elements("Battery").Elements("Shutdown_percent")
                    select (double)el;
            if(battery_shutdown.Any()){
                baseConfig.Battery.Shutdown_percent = battery_shutdown.Single();
            }
  
            // The returned object is the same instance that was passed in, which ReadXML relies on
            // when chaining documents.
            return baseConfig; 
        }

        /// <summary>
        /// Reads an IVA configuration file, parse it and set configuration parameters accordingly.
        /// </summary>
        /// <param name="input">Configuration file input stream.</param>
        /// <param name="includeReader">Function to provide included files.</param>
        /// <returns>Current configuration instance with updated parameters.</returns>
        public static IVAConfiguration ReadXML(Stream input, Func<string, XDocument> includeReader = null)
        {
            XDocument xDocument;
            // Disposing the XmlReader does not close the caller's stream under default reader
            // settings, so the caller keeps ownership of input.
            using (XmlReader xmlReader = XmlReader.Create(input))
            {
                xDocument = XDocument.Load(xmlReader);
            }

            var versionQuery = from el in xDocument.Root.Elements("Version")
                               select (int)el;
            // A file with no Version element gets -1 and therefore falls into the older-format
            // error; two Version elements make Single throw.
            var fileVersion = versionQuery.Any() ? versionQuery.Single() : -1;
            if (fileVersion != VERSION)
            {
                if (fileVersion > VERSION)
                {
                    throw new Exception(
                        string.Format("iVA configuration file is using a newer incompatible format, please update software. " +
                                      "(Version found is {0}, version supported is {1})", fileVersion, VERSION));
                }
                else
                {
                    throw new Exception(
                        string.Format("iVA configuration file is using an older incompatible format. " +
                                      "(Version found is {0}, version supported is {1})", fileVersion, VERSION));
                }
            }

            // A caller-supplied reader lets includes come from somewhere other than the file
            // system, such as tests or embedded resources.
            Func<string, XDocument> readInclude =
                includeReader != null ? includeReader : defaultIncludeReader;

            // ToList reads every include before any parsing, so a failing include aborts the load
            // before any values are applied. Included documents are neither version-checked nor
            // searched for their own Include elements.
            var includedDocuments =
                (from el in xDocument.Root.Elements("Include")
                    select readInclude((string)el)).ToList();
            
            var iva = new IVAConfiguration();
            foreach(var xdoc in includedDocuments)
            {
                // Later includes override earlier ones for the same element, and a reader
                // returning null for an include simply leaves the configuration unchanged.
                iva = IVAConfiguration.ParseDocument(xdoc, iva);
            }
            // Applied last so the main file's values override everything taken from includes.
            return IVAConfiguration.ParseDocument(xDocument, iva);
        }

        /// <summary>
        /// The include path is passed straight to FileStream, so a relative path resolves against
        /// the process's current directory, and a missing file throws.
        /// </summary>
        private static Func<string, XDocument> defaultIncludeReader = includePath =>
        {
            using (var stream = new FileStream(includePath, FileMode.Open, FileAccess.Read))
            using (var xmlReader = XmlReader.Create(stream))
            {
                return XDocument.Load(xmlReader);
            }
        };
    }
}
