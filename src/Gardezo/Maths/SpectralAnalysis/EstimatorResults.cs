/*
 * Stores one spectral-estimator run: complex values keyed by a double, their log magnitudes, the
 * sweep settings they were measured with, and the detected peaks. Most getters throw
 * SpectralAnalysisException until ComplexPoints holds at least one entry, so results count as
 * available only after that assignment. Assigning ComplexPoints converts each value with
 * GetLogMag, which reads the current MeasDataType and Zo, so those two must be set first.
 * Assigning Peaks picks the largest peak as the distance and magnitude of the fault.
 */
using Gardezo.Maths.CLAPACKDotNet;
using System;
using System.Collections.Generic;
using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public class EstimatorResults
    {
        /// <summary>
        /// numPts only sizes the two dictionaries; NumPts stays 0 until ComplexPoints is assigned.
        /// </summary>
        public EstimatorResults(int numPts)
        {
            m_complexPoints = new Dictionary<double, ComplexNumber>(numPts);
            m_points = new Dictionary<double, double>(numPts);
        }

        /// <summary>
        /// Counts the complex points only, so it is 0 even after Zo or the bandwidth has been set.
        /// </summary>
        public int NumPts { get { return m_complexPoints.Count; } }

        public double Zo 
        { 
            get 
            { 
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                return m_zo; 
            } 
            
            internal set 
            { 
                if (value <= 0.0) 
                    throw new ArgumentException("Invalid system impedance.", "m_Zo");
                m_zo = value; 
            } 
        }
        public double SweepBandwidth_MHz 
        { 
            get 
            {
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                return m_BW_MHz; 
            } 
            
            internal set 
            { 
                if (value <= 0.0) 
                    throw new ArgumentException("Invalid sweep bandwidth.", "m_BW_MHz");
                m_BW_MHz = value; 
            } 
        }

        public double VelocityFactor 
        { 
            get 
            {
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                return m_vf; 
            } 
            
            internal set 
            { 
                // The factor must lie in (0, 1]; 1.0 is accepted and 0.0 is rejected.
                if ((value <= 0.0) || (value > 1.0)) 
                    throw new ArgumentException("Invalid velocity factor.", "m_vf");
                m_vf = value; 
            } 
        }
                
        public DataType MeasDataType 
        { 
            get 
            {
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                return m_measDataType; 
            } 
            
            internal set 
            { 
                m_measDataType = value; 
            }
        }
        public Dictionary<double, double> Points
        {
            get
            {
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                // Hands back the stored dictionary itself, so a caller's edits change these
                // results.
                return m_points;
            }
        }
        public Dictionary<double, ComplexNumber> ComplexPoints
        {
            get
            {
                if (this.NumPts == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                return m_complexPoints;
            }
            internal set
            {
                // Replaces Points completely rather than merging, so old keys not in the new set
                // disappear.
                m_complexPoints = value;

                var temp = new Dictionary<double, double>(m_complexPoints.Count);
                foreach (var item in m_complexPoints)
                {
                    // Uses the data type and impedance in force now; setting either later does not
                    // redo this conversion.
                    temp[item.Key] = GetLogMag(item.Value);
                }
                m_points = temp;
            }
        }
        /// <summary>
        /// Same formula as EstimatorUtils.ToLogMag: return loss gives 20·log10 of the magnitude,
        /// and any other type gives 10·log10(1000·Norm/(2·Zo)), a level that depends on Zo.
        /// </summary>
        public double GetLogMag(ComplexNumber c)
        {
            if (m_measDataType != DataType.RETURN_LOSS)
                return 10.0 * Math.Log10((1000 * ComplexMath.Norm(c)) / (2 * m_zo));
            else
                return 20.0 * Math.Log10(ComplexMath.Mag(c));
        }

        /// <summary>
        /// Example: velocity factor 0.8 and a 100 MHz sweep give 150 × 0.8 / 100 = 1.2 m.
        /// </summary>
        public double NativeResolution_m { get { if (NumPts == 0) throw new SpectralAnalysisException("EstimatorResults class:  No results available."); return (150.0 * m_vf) / m_BW_MHz; } }
        public Dictionary<double, double> Peaks
        {
            get
            {
                return m_peaks;
            }

            internal set
            {
                m_peaks = value;
                if (m_peaks != null && m_peaks.Count > 0)
                {
                    // -1.0 marks that no key has been chosen yet, so the first key always wins the
                    // first comparison.
                    var index = -1.0;
                    foreach (var item in m_peaks.Keys)
                    {
                        // Strictly greater keeps the earlier key on a tie, following the
                        // dictionary's enumeration order.
                        if ((index == -1.0) ||
                            (m_peaks[item] > m_peaks[index]))
                        {
                            index = item;
                        }
                    }
                    m_dtf = index;
                    m_mof = m_peaks[index];
                }
                else
                    m_dtf = m_mof = Double.NaN;
            }
        }

        /// <summary>
        /// dist and mag are paired by index, so mag must be at least as long as dist; a repeated
        /// distance keeps its last magnitude.
        /// </summary>
        internal void SetPeaks(double[] dist, double[] mag)
        {
            var temp = new Dictionary<double, double>(dist.Length);
            for (var i = 0; i < dist.Length; ++i)
            {
                temp[dist[i]] = mag[i];
            }
            Peaks = temp;
        }
        public Dictionary<double, double> GetPeaks(double limit)
        {
            var temp = new Dictionary<double, double>();
            foreach (var item in m_peaks.Keys)
            {
                // Strictly above the limit, so a peak equal to it is left out of the new
                // dictionary.
                if (m_peaks[item] > limit)
                {
                    temp[item] = m_peaks[item];
                }
            }
            return temp;
        }
        public double DistanceToFault_m
        {
            get
            {
                if (m_peaks == null || m_peaks.Count == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No peaks found.");
                return m_dtf;
            }
        }
        public double MagnitudeOfFault_logMag
        {
            get
            {
                if (m_peaks == null || m_peaks.Count == 0)
                    throw new SpectralAnalysisException("EstimatorResults class:  No peaks found.");
                return m_mof;
            }
        }

        protected DataType m_measDataType;
        protected double m_zo;
        protected double m_BW_MHz;
        protected double m_vf;
        protected double m_dtf;
        protected double m_mof;
        protected Dictionary<double, ComplexNumber> m_complexPoints;
        protected Dictionary<double, double> m_points;
        protected Dictionary<double, double> m_peaks = new Dictionary<double, double>();
    }
}
