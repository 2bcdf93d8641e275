/*
 * Builds a DTPSweep on top of PIMSweep from a velocity factor and a maximum distance, then
 * computes MaxDistance_m again from the RxStep_kHz that results. GetOptimalSweep tries each
 * transmitter and keeps the sweep whose rx range has the widest span. If no transmitter gives a
 * valid sweep, it throws an AggregateException holding each transmitter's failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mirotix.Platform.PIM
{    
    public class DTPSweep : PIMSweep
    {
        public class PointCountException : RxRangeException
        {
            public PointCountException(string message, Range rxRangeCalculated_kHz) : base(message, rxRangeCalculated_kHz) { }
        }

        public DTPSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz, Range txRange_kHz, Range rxRange_kHz, double velocityFactor, double maxDistance_m, Dictionary<TransmitterID, double> txPower_dBm)
            : base(txSweepID, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz, (int)(150 * velocityFactor / maxDistance_m * 1000), rxRange_kHz)
        {
            // PointCount comes from the base constructor, which has already run; fewer than two
            // points throws PointCountException, which GetOptimalSweep catches.
            if (PointCount < 2)
            {
                throw new PointCountException(string.Format("The rx range calculated ({0}) from specified txFixed_kHz ({1}) and txRange_kHz ({2}) does not contain two or more sweep points.", RxRange_kHz, TxFixed_kHz, TxRange_kHz), RxRange_kHz);
            }

            VelocityFactor = velocityFactor;
            // Math.Abs keeps the distance positive for a negative step; for example, velocity
            // factor 0.8 and a 120 kHz step give 150 * 0.8 / 120 * 1000 = 1000 m.
            MaxDistance_m = 150 * velocityFactor / Math.Abs(RxStep_kHz) * 1000;
            // The dictionary is stored by reference, so later changes to the caller's dictionary
            // show here and in GetKey.
            TxPower_dBm = txPower_dBm;
        }

        public double MaxDistance_m
        {
            get;
            private set;
        }

        public double VelocityFactor
        {
            get;
            private set;
        }

        public Dictionary<TransmitterID, double> TxPower_dBm
        {
            get;
            private set;
        }

        public DTPCalibration.DTPSweepCalibration Calibration
        {
            get;
            set;
        }

        public override string ToString()
        {
            return string.Format("DTPSweep(TxSweepID:{0}, Measurement:{1}, TxFixed_kHz:{2}, TxRange_kHz:{3}, TxStep_kHz:{4}, "
                + "RxRange_kHz:{5}, RxStep_kHz:{6}, VelocityFactor:{7}, MaxDistance_m:{8})",
                    TxSweepID,
                    Measurement,
                    TxFixed_kHz,
                    TxRange_kHz,
                    TxStep_kHz,
                    RxRange_kHz,
                    RxStep_kHz,
                    VelocityFactor,
                    MaxDistance_m);
        }

        /// <summary>
        /// Tries every TransmitterID, each time asking the product for a fixed tx frequency and
        /// rounding it to a multiple of frequencyResolution_kHz; for example, 1234.7 kHz at 1 kHz
        /// resolution becomes 1235 kHz, and exact halves round to even, as Math.Round does by
        /// default.
        /// </summary>
        public static DTPSweep GetOptimalSweep(Measurement measurement, Dictionary<TransmitterID, Range> txRange_kHz, Range rxRange_kHz, double frequencyResolution_kHz, double velocityFactor, double maxDistance_m, Dictionary<TransmitterID, double> txPower_dBm)
        {
            DTPSweep pimSweep = null;
            List<Exception> exceptions = new List<Exception>(2);

            foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
            {
                try
                {
                    // txRange_kHz must hold keys for both Tx1 and Tx2; otherwise the
                    // KeyNotFoundException is recorded like any other failure.
                    double txFixed_kHz = measurement.Product.GetOptimalTxFixed_kHz(txID, txRange_kHz[TransmitterID.Tx1], txRange_kHz[TransmitterID.Tx2], rxRange_kHz);
                
                    // Round to nearest frequency resolution
                    txFixed_kHz = Math.Round(txFixed_kHz / frequencyResolution_kHz, 0) * frequencyResolution_kHz;

                    DTPSweep newPimSweep = new DTPSweep(txID, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz[txID], rxRange_kHz, velocityFactor, maxDistance_m, txPower_dBm);
                    // Only a strictly wider span replaces the current choice, so on a tie the
                    // transmitter tried earlier wins.
                    if ((pimSweep == null) || (newPimSweep.RxRange_kHz.Span > pimSweep.RxRange_kHz.Span))
                    {
                        pimSweep = newPimSweep;
                    }
                }
                catch (Exception e)
                {
                    // RxRangeException or PointCountException
                    exceptions.Add(e);
                }
            }
            if (pimSweep == null)
            {
                // Thrown only when every transmitter failed; the inner exceptions follow the order
                // in which Enum.GetValues returned the IDs.
                throw new AggregateException(exceptions);
            }
            return pimSweep;
        }
    }
}
