using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mirotix.Platform.Resources;

namespace Mirotix.Platform.Calibration
{
    /// <summary>
    /// A calibration kit whose standards were measured: one table of reflection coefficients per
    /// standard, linearly interpolated between the measured frequencies.
    /// </summary>
    public class MeasuredCalKit<T> : ICalKit<T> where T : struct
    {
        private Dictionary<T, List<double>> m_frequencies_kHz = new Dictionary<T, List<double>>();
        private Dictionary<T, List<ComplexNumber>> m_reflections = new Dictionary<T, List<ComplexNumber>>();

        /// <summary>
        /// The kit is the directory path holding one "&lt;standard&gt;.csv" per value of T. Each line
        /// holds "frequency_kHz,real,imag" in the invariant culture, frequencies ascending; empty
        /// lines and lines starting with '#' are skipped.
        /// </summary>
        public void Read(IResourceProvider resourceProvider, string path)
        {
            m_frequencies_kHz.Clear();
            m_reflections.Clear();

            foreach (T standard in Enum.GetValues(typeof(T)))
            {
                string fileName = Path.Combine(path, standard + ".csv");
                List<double> frequencies_kHz = new List<double>();
                List<ComplexNumber> reflections = new List<ComplexNumber>();

                using (Stream stream = resourceProvider.GetStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("Cal kit standard not found", fileName);
                    }

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (line.Length == 0 || line.StartsWith("#"))
                            {
                                continue;
                            }

                            string[] fields = line.Split(',');
                            frequencies_kHz.Add(double.Parse(fields[0], CultureInfo.InvariantCulture));
                            reflections.Add(new ComplexNumber(double.Parse(fields[1], CultureInfo.InvariantCulture),
                                                              double.Parse(fields[2], CultureInfo.InvariantCulture)));
                        }
                    }
                }

                if (frequencies_kHz.Count == 0)
                {
                    throw new InvalidDataException(string.Format("Cal kit standard '{0}' holds no points", fileName));
                }

                m_frequencies_kHz[standard] = frequencies_kHz;
                m_reflections[standard] = reflections;
            }
        }

        /// <summary>
        /// Real and imaginary parts are interpolated linearly; outside the measured range the
        /// nearer end value is held.
        /// </summary>
        public ComplexNumber GetReflectionCoefficient(T standard, double frequency_kHz)
        {
            List<double> frequencies_kHz = m_frequencies_kHz[standard];
            List<ComplexNumber> reflections = m_reflections[standard];

            return new ComplexNumber(ComplexMath.Interpolate(frequency_kHz, frequencies_kHz, reflections, r => r.Real),
                                     ComplexMath.Interpolate(frequency_kHz, frequencies_kHz, reflections, r => r.Imag));
        }
    }
}
