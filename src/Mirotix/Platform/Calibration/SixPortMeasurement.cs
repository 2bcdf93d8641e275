/*
 * Carries one reading of four detector ports, each stored both as a plain value and as a dBm
 * value. The integer indexer exposes only the dBm values, as ports 0 to 3. SixPortUtilities reads
 * measurements through that indexer.
 */
using System;

namespace Mirotix.Platform.Calibration
{
    public class SixPortMeasurement
    {
        public double Port3;
        public double Port4;
        public double Port5;
        public double Port6;

        public double Port3_dBm;
        public double Port4_dBm;
        public double Port5_dBm;
        public double Port6_dBm;

        public SixPortMeasurement()
        {

        }
        public SixPortMeasurement(double port3, double port4, double port5, double port6, double port3_dBm, double port4_dBm, double port5_dBm, double port6_dBm)
        {
            Port3 = port3;
            Port4 = port4;
            Port5 = port5;
            Port6 = port6;
            Port3_dBm = port3_dBm;
            Port4_dBm = port4_dBm;
            Port5_dBm = port5_dBm;
            Port6_dBm = port6_dBm;
        }
        /// <summary>
        /// Sets only the dBm values; Port3 to Port6 stay 0.
        /// </summary>
        public SixPortMeasurement(double port3_dBm, double port4_dBm, double port5_dBm, double port6_dBm)
            : this(0, 0, 0, 0, port3_dBm, port4_dBm, port5_dBm, port6_dBm) { }

        /// <summary>
        /// Copies all eight values into a new, separate object.
        /// </summary>
        public SixPortMeasurement(SixPortMeasurement m)
            : this(m.Port3, m.Port4, m.Port5, m.Port6, m.Port3_dBm, m.Port4_dBm, m.Port5_dBm, m.Port6_dBm) { }

        /// <summary>
        /// Indexes 0 to 3 map to Port3_dBm through Port6_dBm. Any other index throws
        /// IndexOutOfRangeException on both get and set, and the plain Port3 to Port6 fields cannot
        /// be reached this way.
        /// </summary>
        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return Port3_dBm;
                    case 1:
                        return Port4_dBm;
                    case 2:
                        return Port5_dBm;
                    case 3:
                        return Port6_dBm;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0:
                        Port3_dBm = value;
                        break;
                    case 1:
                        Port4_dBm = value;
                        break;
                    case 2:
                        Port5_dBm = value;
                        break;
                    case 3:
                        Port6_dBm = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }
    }
}
