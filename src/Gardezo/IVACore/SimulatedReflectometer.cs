/*
 * Builds the reflectometer calibration of the simulated instrument from recorded files. Load reads
 * one recorded sweep per five-port calibration standard, then reads the measured cal kit.
 * Calibrate groups every measurement by frequency together with that standard's known reflection
 * coefficient, and stores the groups as factory calibration data for both injection sides. Each
 * stage catches its own exceptions, logs them and returns false, so Connect sees a false result
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Resources;

namespace Gardezo.IVACore
{
    public class SimulatedReflectometer : AbstractReflectometer
    {
        // Constructor(s)----------------------------------------------------------------------------------------------
        public SimulatedReflectometer(AbstractIVA iva)
            : base(iva)
        {
        }

        // Public Method(s)--------------------------------------------------------------------------------------------
        public bool Load(IResourceProvider resourceProvider, string name, string calKit)
        {
            // name is the simulation directory. It must hold one "<standard>.xml" per
            // FiveCalStandard value, plus DUT.xml and IFFilter.xml.
            if (!resourceProvider.DirectoryExists(name))
            {
                // A missing directory is reported only through the log and the false result.
                Log("Simulation directory '{0}' does not exist", name);
                return false;
            }

            Dictionary<FiveCalStandard, SweepData> sweeps;
            MeasuredCalKit<FiveCalStandard> measuredCalKit;

            // Read the recorded sweep of each calibration standard
            try
            {
                sweeps = new Dictionary<FiveCalStandard, SweepData>();
                // File names come from the enum value names, one file per value, read in enum
                // order.
                foreach (FiveCalStandard standard in Enum.GetValues(typeof(FiveCalStandard)))
                {
                    string path = Path.Combine(name, standard + ".xml");
                    SweepData sweep = new SweepData(m_iva.Identifier);

                    using (Stream stream = resourceProvider.GetStream(path, FileMode.Open, FileAccess.Read))
                    {
                        sweep.Read(stream);
                    }

                    sweeps.Add(standard, sweep);
                }
            }
            catch (Exception e)
            {
                // One missing or unreadable file ends the load, and the sweeps already read are
                // discarded.
                Log("Failed to read simulated calibration sweeps:\n{0}", e);
                return false;
            }

            try
            {
                measuredCalKit = new MeasuredCalKit<FiveCalStandard>();
                measuredCalKit.Read(resourceProvider, calKit);
            }
            catch (Exception e)
            {
                Log("Failed to load simulated cal kit:\n{0}", e);
                return false;
            }

            try
            {
                Calibrate(sweeps, measuredCalKit);
            }
            catch (Exception e)
            {
                Log("Failed to calibrate simulated receiver:\n{0}", e);
                return false;
            }

            // The DUT sweep and IF filter response load only after calibration succeeds, and their
            // result becomes the result of the whole load.
            SimulatedSweeper sweeper = m_iva.Sweeper as SimulatedSweeper;
            return sweeper.Load(resourceProvider, Path.Combine(name, "DUT.xml")) && sweeper.Load(resourceProvider, Path.Combine(name, "IFFilter.xml"), true);
        }

        // Private Method(s)-------------------------------------------------------------------------------------------
        private void Calibrate(Dictionary<FiveCalStandard, SweepData> sweeps, ICalKit<FiveCalStandard> calKit)
        {
            // Points are keyed by exact frequency. If all five recordings hold 1000.0 kHz, that
            // key gets five entries, while a frequency found in only some recordings gets fewer.
            Dictionary<double, Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>> points =
                new Dictionary<double, Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>>();

            // Group the measurements of all standards by frequency
            foreach (FiveCalStandard standard in Enum.GetValues(typeof(FiveCalStandard)))
            {
                SweepData sweep = sweeps[standard];
                for (int index = 0; index < sweep.Count; index++)
                {
                    double frequency_kHz = sweep.Frequencies_kHz[index];
                    double[] powers = sweep.Powers_dBm[index];
                    // The first four powers of each point form the six-port measurement, so each
                    // recorded point needs at least four values.
                    SixPortMeasurement measurement = new SixPortMeasurement(powers[0], powers[1], powers[2], powers[3]);

                    Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> standards;
                    if (!points.TryGetValue(frequency_kHz, out standards))
                    {
                        standards = new Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>();
                        points.Add(frequency_kHz, standards);
                    }

                    ComplexNumber reflection = calKit.GetReflectionCoefficient(standard, frequency_kHz);
                    // A frequency listed twice in one recording makes Add throw, which Load logs
                    // as a calibration failure.
                    standards.Add(standard, new Tuple<SixPortMeasurement, ComplexNumber>(measurement, reflection));
                }
            }

            // Without factory reflectometer data the grouped points are dropped, yet Load still
            // goes on to the sweeper files.
            if (m_iva.Calibration.Factory.ReflectometerData != null)
            {
                // Cleared first so that points from an earlier load do not remain.
                m_iva.Calibration.Factory.ReflectometerData.Clear();
                foreach (var point in points)
                {
                    // The same points go in for low and high injection, so either side finds
                    // identical calibration data.
                    m_iva.Calibration.Factory.ReflectometerData.AddPoint(point.Key, point.Value, LOInjectionSide.Low);
                    m_iva.Calibration.Factory.ReflectometerData.AddPoint(point.Key, point.Value, LOInjectionSide.High);
                }
            }
        }
    }
}
