/*
 * Captures the instrument setup under which an item was measured: thresholds, transmit and
 * intermodulation frequencies with optional ranges, product, band, power setpoints, transmitter
 * enables, RTFRange and ports. Equality covers every setting except ID, so ReportBundle can keep
 * one shared State for each distinct setup while items refer to it by ID. Scalar values are XML
 * attributes, and the ranges are child elements that are left out when null.
 */
using System;
using System.Xml.Serialization;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class State
	{
		[XmlAttribute("ID")]
		public Guid ID { get; set; }
		[XmlAttribute("PIMThreshold")]
		public double PIMThreshold_dBm { get; set; }
		[XmlAttribute("RLThreshold")]
		public double RLThreshold_dB { get; set; }
		[XmlAttribute("F1")]
		public double Tx1Frequency_kHz { get; set; }
		[XmlElement("F1Range")]
		public Range Tx1FrequencyRange_kHz { get; set; }
		[XmlAttribute("F2")]
		public double Tx2Frequency_kHz { get; set; }
		[XmlElement("F2Range")]
		public Range Tx2FrequencyRange_kHz { get; set; }
		[XmlAttribute("FIM")]
		public double IMFrequency_kHz { get; set; }
		[XmlElement("FRxRange")]
		public Range RxFrequencyRange_kHz { get; set; }
		[XmlAttribute("Product")]
		public int Product { get; set; }
		[XmlAttribute("Band")]
		public string Band { get; set; }
		[XmlAttribute("P1SP")]
		public double PowerSetpoint1_dBm { get; set; }
		[XmlAttribute("P2SP")]
		public double PowerSetpoint2_dBm { get; set; }
		[XmlAttribute("Tx1Enabled")]
		public bool Tx1Enabled { get; set; }
		[XmlAttribute("Tx2Enabled")]
		public bool Tx2Enabled { get; set; }
		[XmlAttribute("RTFRange")]
		public double RTFRange_m { get; set; }

		[XmlAttribute("TxPort")]
		public int TxPort { get; set; }
		[XmlAttribute("RxPort")]
		public int RxPort { get; set; }

		/// <summary>
		/// Each instance gets a new Guid, and both ports start at 1 rather than 0.
		/// </summary>
		public State()
		{
			ID = Guid.NewGuid();
			TxPort = 1;
			RxPort = 1;
		}

		/// <summary>
		/// True when every compared field equals that of a freshly made State: zero numbers, null
		/// ranges and band, false enables and ports of 1. ID is ignored because Matches skips it.
		/// </summary>
		public bool IsEmpty { get { return Matches(new State()); } }

		/// <summary>
		/// Equivalent to <see cref="Equals(object)"/>.
		/// </summary>
		public bool Matches(State s)
		{
			// Doubles are compared exactly, so values that differ only by rounding, such as
			// 0.1+0.2 against 0.3, count as different setups. Every field except ID takes part.
			return (PIMThreshold_dBm == s.PIMThreshold_dBm &&
				RLThreshold_dB == s.RLThreshold_dB &&
				Tx1Frequency_kHz == s.Tx1Frequency_kHz &&
				Range.Equals(Tx1FrequencyRange_kHz, s.Tx1FrequencyRange_kHz) &&
				Tx2Frequency_kHz == s.Tx2Frequency_kHz &&
				Range.Equals(Tx2FrequencyRange_kHz, s.Tx2FrequencyRange_kHz) &&
				IMFrequency_kHz == s.IMFrequency_kHz &&
				Range.Equals(RxFrequencyRange_kHz, s.RxFrequencyRange_kHz) &&
				Product == s.Product &&
				Band == s.Band &&
				PowerSetpoint1_dBm == s.PowerSetpoint1_dBm &&
				PowerSetpoint2_dBm == s.PowerSetpoint2_dBm &&
				Tx1Enabled == s.Tx1Enabled &&
				Tx2Enabled == s.Tx2Enabled &&
				RTFRange_m == s.RTFRange_m &&
				TxPort == s.TxPort &&
				RxPort == s.RxPort);
		}

		/// <summary>
		/// Equality operator that ignores <see cref="State.ID"/>.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Any other object, including null, is unequal.
			if (obj is State)
			{
				return Matches((State)obj);
			}
			return false;
		}

		/// <summary>
		/// A hash code based on the populated fields, ignoring <see cref="State.ID"/>.
		/// </summary>
		public override int GetHashCode()
		{
			// Adds the hashes of the same fields that Matches compares, counting null ranges and a
			// null band as 0, so equal states hash alike in dictionaries and sets.
			return (PIMThreshold_dBm.GetHashCode() +
				RLThreshold_dB.GetHashCode() +
				Tx1Frequency_kHz.GetHashCode() +
				(Tx1FrequencyRange_kHz == null ? 0 : Tx1FrequencyRange_kHz.GetHashCode()) +
				Tx2Frequency_kHz.GetHashCode() +
				(Tx2FrequencyRange_kHz == null ? 0 : Tx2FrequencyRange_kHz.GetHashCode()) +
				IMFrequency_kHz.GetHashCode() +
				(RxFrequencyRange_kHz == null ? 0 : RxFrequencyRange_kHz.GetHashCode()) +
				Product.GetHashCode() +
				(Band == null ? 0 : Band.GetHashCode()) +
				PowerSetpoint1_dBm.GetHashCode() +
				PowerSetpoint2_dBm.GetHashCode() +
				Tx1Enabled.GetHashCode() +
				Tx2Enabled.GetHashCode() +
				RTFRange_m.GetHashCode() +
				TxPort.GetHashCode() +
				RxPort.GetHashCode());
		}
	}
}
