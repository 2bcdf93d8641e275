/*
 * Describes one test setup and owns the Results measured under it. The setup is the return-loss
 * and PIM thresholds, two transmit frequencies and the receive frequency in kHz, and an integer
 * product shown in the report's IM frequency header. Both constructors leave Results as an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Mirotix.Shared.Report.Original
{
    [Serializable]
    public class Test
    {
        public Test() { 
            Results = new List<Result>();
        }

        public Test(double? rlThreshold_dB, double pimThreshold_dBm, double tx1Frequency_kHz,double tx2Frequency_kHz, double rxFrequency_kHz, int product) : this()
        {
            RLThreshold_dB = rlThreshold_dB;
            PIMThreshold_dBm = pimThreshold_dBm;
            Tx1Frequency_kHz = tx1Frequency_kHz;
            Tx2Frequency_kHz = tx2Frequency_kHz;
            RxFrequency_kHz = rxFrequency_kHz;
            Product = product;
        }

        [XmlElement("RLthreshold")]
        public double? RLThreshold_dB { get; set; }
        [XmlElement("PIMThreshold")]
        public double PIMThreshold_dBm { get; set; }
        /// <summary>
        /// Neither constructor sets this; the PDF generator takes its units from its own pimUnits
        /// argument.
        /// </summary>
        public String PIMUnits { get; set; }
        public double Tx1Frequency_kHz { get; set; }
        public double Tx2Frequency_kHz { get; set; }
        public double RxFrequency_kHz { get; set; }
        public int Product { get; set; }
        public List<Result> Results { get; set; }
    }
}
