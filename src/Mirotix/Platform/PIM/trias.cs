/*
 * Describes frequency sweeps for measuring intermodulation products and carries their results.
 * Product maps two transmit frequencies to a receive frequency as C1·tx1 + C2·tx2, and inverts
 * that mapping. PIMSweep uses it to derive a receive range and step from a transmit range, or the
 * reverse, snapped to a frequency resolution. MultiSweep turns a list of Measurements into one
 * explicit receive point each. The event-args types hold either one point's readings or an
 * exception, and their data getters rethrow the stored exception instead of returning values.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
namespace Mirotix.Platform.PIM
{
#region Models
	public class Measurement
	{
		public readonly Product Product;
		public readonly FrontPort TxPort;
		public readonly FrontPort RxPort;
		public readonly RxSwitch RxSwitch;
		public Measurement(Product product, FrontPort txPort, FrontPort rxPort, RxSwitch rxSwitch)
		{
			this.Product = product;
			this.TxPort = txPort;
			this.RxPort = rxPort;
			this.RxSwitch = rxSwitch;
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is Measurement))
			{
				return false;
			}
			Measurement msmt = (Measurement)obj;
			// Product is compared by reference, so only the same instance matches. ByName and the
			// JSON converter hand out the instances in Product.All, so measurements built from
			// either compare equal.
			return (object)msmt.Product == (object)this.Product
				&& msmt.TxPort == this.TxPort
				&& msmt.RxPort == this.RxPort
				&& msmt.RxSwitch == this.RxSwitch;
		}
		public override int GetHashCode()
		{
			// Requires a non-null Product. The hash stays consistent with Equals because
			// reference-equal products share a Name.
			return (this.Product.Name + this.TxPort + this.RxPort + this.RxSwitch).GetHashCode();
		}
		public override string ToString()
		{
			return string.Format("Measurement(Product:{0}, TxPort:{1}, RxPort:{2}, RxSwitch:{3})", this.Product, this.TxPort, this.RxPort, this.RxSwitch);
		}
	}
	/// <summary>
	/// Point i of Points_kHz is the receive frequency of Measurements[i] at the two fixed transmit
	/// frequencies.
	/// </summary>
	public class MultiSweep : RxSweep
	{
		public List<Measurement> Measurements { get; private set; }
		public double Tx1Freq_kHz { get; private set; }
		public double Tx2Freq_kHz { get; private set; }
		public MultiSweep(double tx1Freq_kHz, double tx2Freq_kHz, List<Measurement> measurements, int repetitions)
			: base(GetFreqs(tx1Freq_kHz, tx2Freq_kHz, measurements), repetitions)
		{
			this.Tx1Freq_kHz = tx1Freq_kHz;
			this.Tx2Freq_kHz = tx2Freq_kHz;
			this.Measurements = measurements;
		}
		static List<double> GetFreqs(double tx1Freq_kHz, double tx2Freq_kHz, List<Measurement> measurements)
		{
			// Example: IM3L (C1=2, C2=-1) with tx 1000 and 1100 kHz gives 2·1000 − 1100 = 900 kHz.
			// A null measurements list throws here, before the base constructor runs.
			return measurements.ConvertAll(m => m.Product.GetRxFrequency_kHz(tx1Freq_kHz, tx2Freq_kHz));
		}
		public override string ToString()
		{
			return "MultiSweep(Tx1Freq_kHz:" + this.Tx1Freq_kHz.ToString() + ", Tx2Freq_kHz:" + this.Tx2Freq_kHz.ToString() + ", Measurements:(" + string.Join(",", this.Measurements.ConvertAll(m => m.ToString()).ToArray()) + "), Points_kHz:(" + string.Join(",", this.Points_kHz.ConvertAll(p => p.ToString()).ToArray()) + "))";
		}
	}
	public class MultiSweepEventArgs : RxSweepEventArgs
	{
		public int ProductIndex { get; private set; }
		public Measurement Measurement { get; private set; }
		/// <summary>
		/// Like the other data getters, TxPower_dBm rethrows the stored exception when the args
		/// were built with the error constructor; its dictionaries are then null.
		/// </summary>
		ReadOnlyDictionary<TransmitterID, double> m_txPower_dBm;
		public ReadOnlyDictionary<TransmitterID, double> TxPower_dBm
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txPower_dBm;
			}
		}
		ReadOnlyDictionary<TransmitterID, double> m_txFreq_kHz;
		public ReadOnlyDictionary<TransmitterID, double> TxFrequency_kHz
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txFreq_kHz;
			}
		}
		public MultiSweepEventArgs(int sweepNumber, double progress, bool finished, int productIndex, Measurement measurement, double rxFreq_kHz, double rxPower_dBm, double rxRawPower, Dictionary<TransmitterID, double> txPower_dBm, Dictionary<TransmitterID, double> txFreq_kHz)
			: base(sweepNumber, progress, finished, rxFreq_kHz, rxPower_dBm, rxRawPower)
		{
			this.ProductIndex = productIndex;
			this.Measurement = measurement;
			// ReadOnlyDictionary wraps rather than copies, so later changes to the caller's
			// dictionary show through.
			this.m_txPower_dBm = new ReadOnlyDictionary<TransmitterID, double>(txPower_dBm);
			this.m_txFreq_kHz = new ReadOnlyDictionary<TransmitterID, double>(txFreq_kHz);
		}
		public MultiSweepEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
		public override string ToString()
		{
			if (m_exception != null)
			{
				return "MultiSweepEventArgs(Exception:" + m_exception + ")";
			}
			else
			{
				// Indexes the Tx1 and Tx2 keys directly, so a dictionary missing either key throws
				// KeyNotFoundException.
				return "MultiSweepEventArgs(SweepNumber:" + this.SweepNumber.ToString() + ", RxFreq_kHz:" + this.RxFrequency_kHz.ToString() + ", RxPower_dBm:" + this.RxPower_dBm.ToString() + ", RxRawPower:" + this.RxRawPower.ToString() + ", Tx1Freq_kHz:" + this.m_txFreq_kHz[TransmitterID.Tx1].ToString() + ", Tx1Power_dBm:" + this.m_txPower_dBm[TransmitterID.Tx1].ToString() + ", Tx2Freq_kHz:" + this.m_txFreq_kHz[TransmitterID.Tx2].ToString() + ", Tx2Power:" + this.m_txPower_dBm[TransmitterID.Tx2].ToString() + ")";
			}
		}
	}
	public class PIMSweep : RxSweep
	{
		public TransmitterID TxSweepID { get; private set; }
		public Measurement Measurement { get; private set; }
		/// <summary>
		/// Unlike the other members, TxFixed_kHz is publicly settable. Changing it does not
		/// recompute TxRange_kHz or RxRange_kHz.
		/// </summary>
		public double TxFixed_kHz { get; set; }
		public Range TxRange_kHz { get; private set; }
		public double TxStep_kHz { get; private set; }
		public double FrequencyResolution_kHz { get; private set; }
		/// <summary>
		/// Thrown by AvoidTxCollisions and carries the narrowed range that left no usable point.
		/// </summary>
		public class TxRangeException : ArgumentException
		{
			Range m_txRangeCalculated;
			public TxRangeException(string message, Range txRangeCalculated_kHz)
				: base(message)
			{
				m_txRangeCalculated = txRangeCalculated_kHz;
			}
			public Range TxRangeCalculated
			{
				get
				{
					return m_txRangeCalculated;
				}
			}
		}
		/// <summary>
		/// Carries the receive range computed from the transmit inputs, before any clipping, so
		/// callers can report what was reachable.
		/// </summary>
		public class RxRangeException : ArgumentException
		{
			Range m_rxRangeCalculated;
			public RxRangeException(string message, Range rxRangeCalculated_kHz)
				: base(message)
			{
				m_rxRangeCalculated = rxRangeCalculated_kHz;
			}
			public Range RxRangeCalculated
			{
				get
				{
					return m_rxRangeCalculated;
				}
			}
		}
		/// <summary>
		/// Receive range given directly; Init derives the transmit range from it. TxRange_kHz is
		/// still null when Init runs, so in the single-point case it stays null.
		/// </summary>
		public PIMSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz, Range rxRange_kHz, double rxStep_kHz)
			: base(rxRange_kHz, rxStep_kHz)
		{
			if (Range.IsNullOrEmpty(rxRange_kHz))
			{
				throw new ArgumentException("rxRange_kHz must not be null or empty.", "rxRange_kHz");
			}
			this.TxSweepID = txSweepID;
			this.Measurement = measurement;
			this.FrequencyResolution_kHz = frequencyResolution_kHz;
			this.TxFixed_kHz = txFixed_kHz;
			Init(rxRange_kHz.Start, rxRange_kHz.End, rxStep_kHz);
		}
		/// <summary>
		/// Transmit range given; the receive range is computed from it and, if rxRange_kHz is
		/// non-empty, clipped to it.
		/// </summary>
		public PIMSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz, Range txRange_kHz, double rxStep_kHz, Range rxRange_kHz)
			: base(rxRange_kHz, rxStep_kHz)
		{
			if (Range.IsNullOrEmpty(txRange_kHz))
			{
				throw new ArgumentException("txRange_kHz must not be null or empty.", "txRange_kHz");
			}
			// GetRxFrequency_kHz treats Tx1 as the lower transmitter for these products. A swept
			// Tx1 must therefore stay at or below the fixed Tx2, and a swept Tx2 at or above the
			// fixed Tx1.
			if (measurement.Product.Type == ProductType.Intermod3rd)
			{
				if (txSweepID == TransmitterID.Tx1 && txFixed_kHz < txRange_kHz.End)
				{
					throw new ArgumentException("txFixed_kHz must be greater than or equal to txRange_kHz.End for an F1 sweep.", "txFixed_kHz");
				}
				if (txSweepID == TransmitterID.Tx2 && txFixed_kHz > txRange_kHz.Start)
				{
					throw new ArgumentException("txFixed_kHz must be less than or equal to txRange_kHz.Start for an F2 sweep.", "txFixed_kHz");
				}
			}
			this.TxSweepID = txSweepID;
			this.Measurement = measurement;
			this.FrequencyResolution_kHz = frequencyResolution_kHz;
			this.TxFixed_kHz = txFixed_kHz;
			this.TxRange_kHz = txRange_kHz;
			// calculate the RxRange_kHz of this sweep
			double rxStart_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.Start);
			double rxEnd_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.End);
			// A negative coefficient makes rx fall as tx rises. Example: IM3L sweeping Tx2 over
			// 1100..1120 with Tx1 fixed at 1000 gives 900..880, which is swapped to 880..900.
			if (rxEnd_kHz < rxStart_kHz)
			{
				double tmp = rxStart_kHz;
				rxStart_kHz = rxEnd_kHz;
				rxEnd_kHz = tmp;
			}
			// if there is an rx range, make sure the sweep is valid (overlaps with the rx range)
			if (!Range.IsNullOrEmpty(rxRange_kHz))
			{
				// Keeps only the intersection; an empty intersection throws with the unclipped
				// range.
				Range sweepRange = new Range(rxStart_kHz, rxEnd_kHz);
				rxStart_kHz = Math.Max(rxRange_kHz.Start, rxStart_kHz);
				rxEnd_kHz = Math.Min(rxRange_kHz.End, rxEnd_kHz);
				if (rxStart_kHz > rxEnd_kHz)
				{
					throw new RxRangeException(
						string.Format("The rx range calculated ({0}) from specified txFixed_kHz ({1}) and txRange_kHz ({2}) does not overlap specified rxRange_kHz ({3}).",
						              sweepRange, txFixed_kHz, txRange_kHz, rxRange_kHz),
						              sweepRange);
				}
			}
			Init(rxStart_kHz, rxEnd_kHz, rxStep_kHz);
		}
		void Init(double rxStart_kHz, double rxEnd_kHz, double rxStep_kHz)
		{
			// For the harmonic types the swept transmitter has a zero coefficient, so rx cannot
			// change. The sweep collapses to one point with zero steps. This also guarantees that
			// the else branch never divides by a zero coefficient.
			if ((Measurement.Product.Type == ProductType.F1H && TxSweepID == TransmitterID.Tx2) ||
				(Measurement.Product.Type == ProductType.F2H && TxSweepID == TransmitterID.Tx1))
			{
				TxStep_kHz = 0.0;
				RxStep_kHz = 0.0;
				TxRange_kHz = TxRange_kHz == null ? null : new Range(TxRange_kHz.Start, TxRange_kHz.Start);
				RxRange_kHz = new Range(rxStart_kHz, rxStart_kHz);
			}
			else
			{
				// Tx step is the rx step divided by the swept coefficient's magnitude. It is then
				// truncated to a multiple of the resolution, with a minimum of one resolution.
				// Example: IM3L Tx1, rx step 5, resolution 1 gives 2.5 → 2, so the rx step becomes
				// 2·2 = 4. Decimal keeps multiples of the resolution exact. A zero resolution
				// throws DivideByZeroException.
				TxStep_kHz = Measurement.Product.GetTxFrequencyStep_kHz(TxSweepID, rxStep_kHz);
				// don't allow the Tx step to be smaller than the resolution, and ensure that is an integer number of resolution steps
				TxStep_kHz = (double)Math.Max((decimal)FrequencyResolution_kHz, Math.Truncate((decimal)TxStep_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);
				RxStep_kHz = Measurement.Product.GetRxFrequencyStep_kHz(TxSweepID, TxStep_kHz);
				// calculate the start swept frequency for the sweep
				double txStart_kHz = Measurement.Product.GetTxSweptFrequency_kHz(TxSweepID, TxFixed_kHz, rxStart_kHz);
				// if the Tx start frequency is not an integer multiple of the resolution, extend the sweep frequency to meet the next higher/lower multiple of the resolution
				if ((TxSweepID == TransmitterID.Tx1 && Measurement.Product.Side == ProductSide.Low) ||
				    (TxSweepID == TransmitterID.Tx2 && Measurement.Product.Side == ProductSide.High))
				{
					// Example: IM3L Tx1 fixed at 1100, rx start 900, resolution 3. The tx start is
					// (900+1100)/2 = 1000, rounded up to 1002, so the recomputed rx start is
					// 2·1002 − 1100 = 904.
					txStart_kHz = (double)(Math.Ceiling((decimal)txStart_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);
				}
				else
				{
					txStart_kHz = (double)(Math.Floor((decimal)txStart_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);
				}
				// extend swept range to match
				rxStart_kHz = Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, txStart_kHz);
				// calculate the number of receive steps
				rxEnd_kHz = (double)((decimal)rxStart_kHz + Math.Floor((decimal)(rxEnd_kHz - rxStart_kHz) / (decimal)RxStep_kHz) * (decimal)RxStep_kHz);
				// calculate the end swept frequency for the sweep
				double txEnd_kHz = Measurement.Product.GetTxSweptFrequency_kHz(TxSweepID, TxFixed_kHz, rxEnd_kHz);
				// A negative swept coefficient maps the rx end to the lower tx, so the order is
				// restored to keep TxRange_kHz ascending.
				if (txEnd_kHz < txStart_kHz)
				{
					double tmp = txStart_kHz;
					txStart_kHz = txEnd_kHz;
					txEnd_kHz = tmp;
				}
				TxRange_kHz = new Range(txStart_kHz, txEnd_kHz);
				RxRange_kHz = new Range(rxStart_kHz, rxEnd_kHz);
			}
		}
		/// <summary>
		/// When the fixed transmitter lies within guardBand_kHz of the swept range, narrows the
		/// range one TxStep at a time from the nearer end. Example: range 1000..1100, step 10,
		/// fixed 1005, guard 20. The start end is nearer, so the start moves 1010, 1020, 1030 and
		/// stops once start ≥ fixed + guard. Requires TxRange_kHz to be non-null.
		/// </summary>
		public void AvoidTxCollisions(double guardBand_kHz)
		{
			var collisionRange = new Range(TxRange_kHz.Start - guardBand_kHz, TxRange_kHz.End + guardBand_kHz);
			if (collisionRange.Contains(TxFixed_kHz))
			{
				// update the swept range to avoid the collisions
				var sweptRange = new Range(TxRange_kHz.Start, TxRange_kHz.End);
				// modify the closest end of the swept range
				if (TxFixed_kHz - TxRange_kHz.Start < TxRange_kHz.End - TxFixed_kHz)
				{
					// the swept range starts closest to the fixed freq - adjust it
					while (TxStep_kHz != 0.0 && TxFixed_kHz > sweptRange.Start - guardBand_kHz && sweptRange.Start <= sweptRange.End)
					{
						// make the swept range one step narrower
						sweptRange.Start += TxStep_kHz;
					}
				}
				else
				{
					// Mirror case: the end moves down until end ≤ fixed − guard, or until it
					// passes the start.
					while (TxStep_kHz != 0.0 && TxFixed_kHz < sweptRange.End + guardBand_kHz && sweptRange.End >= sweptRange.Start)
					{
						// make the swept range one step narrower
						sweptRange.End -= TxStep_kHz;
					}
				}
				// The exception is thrown when no collision-free point remains, including a
				// single-point sweep with a zero step that lies within the guard band; it carries
				// the resulting range.
				if (sweptRange.Start > sweptRange.End || (TxStep_kHz == 0.0 && TxFixed_kHz > sweptRange.Start - guardBand_kHz && TxFixed_kHz < sweptRange.End + guardBand_kHz))
				{
					throw new TxRangeException(
						string.Format("The tx range calculated ({0}) to avoid tx collisions with a guard band of {1} kHz from specified txFixed_kHz ({2}) and txRange_kHz ({3}) produces an empty sweep.",
						              sweptRange, guardBand_kHz, TxFixed_kHz, TxRange_kHz),
						              sweptRange);
				}
				// The new range replaces the old one. RxStep_kHz is left unchanged, and the rx
				// range is recomputed from the new tx endpoints in swept order.
				TxRange_kHz = sweptRange;
				RxRange_kHz = new Range(
					Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, TxRange_kHz.Start),
					Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, TxRange_kHz.End));
			}
		}
		public override string ToString()
		{
			return string.Format("PIMSweep(TxSweepID:{0}, Measurement:{1}, TxFixed_kHz:{2}, TxRange_kHz:{3}, TxStep_kHz:{4}, RxRange_kHz:{5}, RxStep_kHz:{6})", 
			                     TxSweepID, Measurement, TxFixed_kHz, TxRange_kHz, TxStep_kHz, RxRange_kHz, RxStep_kHz);
		}
	}
	public class PIMSweepEventArgs : RxSweepEventArgs
	{
		ReadOnlyDictionary<TransmitterID, double> m_txPower_dBm;
		public ReadOnlyDictionary<TransmitterID, double> TxPower_dBm
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txPower_dBm;
			}
		}
		ReadOnlyDictionary<TransmitterID, double> m_txFreq_kHz;
		public ReadOnlyDictionary<TransmitterID, double> TxFrequency_kHz
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txFreq_kHz;
			}
		}
		public PIMSweepEventArgs(int sweepNumber, double progress, bool finished, double rxFreq_kHz, double rxPower_dBm, double rxRawPower, Dictionary<TransmitterID, double> txPower_dBm, Dictionary<TransmitterID, double> txFreq_kHz)
			: base(sweepNumber, progress, finished, rxFreq_kHz, rxPower_dBm, rxRawPower)
		{
			this.m_txPower_dBm = new ReadOnlyDictionary<TransmitterID, double>(txPower_dBm);
			this.m_txFreq_kHz = new ReadOnlyDictionary<TransmitterID, double>(txFreq_kHz);
		}
		public PIMSweepEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
		public override string ToString()
		{
			if (m_exception != null)
			{
				return "PIMSweepEventArgs(Exception:" + m_exception + ")";
			}
			else
			{
				return "PIMSweepEventArgs(SweepNumber:" + this.SweepNumber.ToString() + ", RxFreq_kHz:" + this.RxFrequency_kHz.ToString() + ", RxPower_dBm:" + this.RxPower_dBm.ToString() + ", RxRawPower:" + this.RxRawPower.ToString() + ", Tx1Freq_kHz:" + this.m_txFreq_kHz[TransmitterID.Tx1].ToString() + ", Tx1Power_dBm:" + this.m_txPower_dBm[TransmitterID.Tx1].ToString() + ", Tx2Freq_kHz:" + this.m_txFreq_kHz[TransmitterID.Tx2].ToString() + ", Tx2Power:" + this.m_txPower_dBm[TransmitterID.Tx2].ToString() + ")";
			}
		}
	}
	/// <summary>
	/// dBc is taken relative to the mean of the two carrier powers in dBm. Example: −110 dBm with
	/// both carriers at 43 dBm gives −153 dBc. ToDBm is the exact inverse.
	/// </summary>
	public class PIMUnitConverter
	{
		public static double ToDBc(double pim_dBm, double p1_dBm, double p2_dBm)
		{
			return pim_dBm - (p1_dBm + p2_dBm) / 2.0;
		}
		public static double ToDBm(double pim_dBc, double p1_dBm, double p2_dBm)
		{
			return pim_dBc + (p1_dBm + p2_dBm) / 2.0;
		}
		public static double DBmToWatts(double x_dBm)
		{
			// Example: 43 dBm gives 10^4.3 / 1000 ≈ 19.95 W.
			return Math.Pow(10.0, x_dBm / 10.0) / 1000.0;
		}
		public static double WattsToDbm(double x_W)
		{
			// Math.Log10 gives negative infinity for 0 W and NaN for negative power.
			return 10.0 * Math.Log10(x_W * 1000.0);
		}
	}
	/// <summary>
	/// rx = C1·tx1 + C2·tx2. Type is Intermod3rd for every entry with both coefficients nonzero,
	/// higher orders included; otherwise it is named after whichever coefficient is nonzero. Side
	/// comes only from the sign of C2. Serialized by Name in both JSON and type conversion.
	/// </summary>
	[JsonConverter(typeof(ProductJsonConverter))]
	[TypeConverter(typeof(ProductConverter))]
	public class Product
	{
		/// <summary>
		/// The only instances, since the constructor is private. Reference equality in Measurement
		/// relies on this. Example: IM5L gives 3·tx1 − 2·tx2.
		/// </summary>
		public static readonly List<Product> All = new List<Product>()
		{
			new Product("IM2L", 2, -1, 1),
			new Product("IM2H", 2, 1, 1),
			new Product("IM3L", 3, 2, -1),
			new Product("IM3H", 3, -1, 2),
			new Product("IM5L", 5, 3, -2),
			new Product("IM5H", 5, -2, 3),
			new Product("IM7L", 7, 4, -3),
			new Product("IM7H", 7, -3, 4),
			new Product("IM9L", 9, 5, -4),
			new Product("IM9H", 9, -4, 5),
			new Product("IM11L", 11, 6, -5),
			new Product("IM11H", 11, -5, 6),
			new Product("F1H2", 2, 2, 0),
			new Product("F2H2", 2, 0, 2)
		};
		public readonly string Name;
		public readonly int Order;
		public readonly int C1;
		public readonly int C2;
		public readonly ProductType Type;
		public readonly ProductSide Side;
		Product(string name, int order, int c1, int c2)
		{
			this.Name = name;
			this.Order = order;
			this.C1 = c1;
			this.C2 = c2;
			this.Type = (C1 != 0 ? (C2 != 0 ? ProductType.Intermod3rd : ProductType.F1H) : ProductType.F2H);
			this.Side = (C2 < 0 ? ProductSide.Low : ProductSide.High);
		}
		public static Product ByOrderAndSide(int order, ProductSide side)
		{
			// List.Find returns null when no entry matches, for example order 4 or order 1.
			return Product.ByName("IM" + order + (side == ProductSide.Low ? "L" : "H"));
		}
		public static Product ByName(string name)
		{
			return Product.All.Find(p => p.Name == name);
		}
		public double GetRxFrequency_kHz(double tx1Freq_kHz, double tx2Freq_kHz)
		{
			// Reorders the transmitters only for Intermod3rd. The harmonic types keep the given
			// order because one coefficient is zero.
			if (Type == ProductType.Intermod3rd && tx1Freq_kHz > tx2Freq_kHz)
			{
				// F1 is the lower frequency tx, and tx order doesn't matter, swap them to calculate the lower frequency sweep properly
				var tmp = tx1Freq_kHz;
				tx1Freq_kHz = tx2Freq_kHz;
				tx2Freq_kHz = tmp;
			}
			// Decimal arithmetic, then Math.Round with its default to-even midpoint rule, gives
			// whole kHz.
			return (double)Math.Round(C1 * (decimal)tx1Freq_kHz + C2 * (decimal)tx2Freq_kHz);
		}
		public double GetRxFrequency_kHz(TransmitterID txSweepID, double txFixed_kHz, double txSwept_kHz)
		{
			if (txSweepID == TransmitterID.Tx1)
				return GetRxFrequency_kHz(txSwept_kHz, txFixed_kHz);
			else // txSweepID == TransmitterID.Tx2
				return GetRxFrequency_kHz(txFixed_kHz, txSwept_kHz);
		}
		public double GetTxSweptFrequency_kHz(TransmitterID txSweepID, double txFixedFreq_kHz, double rxFreq_kHz)
		{
			if (txSweepID == TransmitterID.Tx1)
				return (double)Math.Round(((decimal)rxFreq_kHz - C2 * (decimal)txFixedFreq_kHz) / C1);
			else // txSweepID == TransmitterID.Tx2
				return (double)Math.Round(((decimal)rxFreq_kHz - C1 * (decimal)txFixedFreq_kHz) / C2);
		}
		public double GetRxFrequencyStep_kHz(TransmitterID txSweepID, double txStep_kHz)
		{
			// The inverse of GetTxFrequencyStep_kHz; the coefficient's sign is dropped because
			// steps are magnitudes.
			return Math.Abs(txSweepID == TransmitterID.Tx1 ? C1 : C2) * txStep_kHz;
		}
		public double GetTxFrequencyStep_kHz(TransmitterID txSweepID, double rxStep_kHz)
		{
			return rxStep_kHz / Math.Abs((txSweepID == TransmitterID.Tx1 ? C1 : C2));
		}
		/// <summary>
		/// Chooses the fixed frequency so the swept transmitter's range edge (Tx1 start or Tx2 end)
		/// lands on the rx band edge: rx start for Low, rx end for High. The result is then clamped
		/// into the fixed transmitter's range. Example: IM3L Tx1, tx1 1000..1050, rx start 900
		/// gives 2·1000 − 900 = 1100.
		/// </summary>
		public double GetOptimalTxFixed_kHz(TransmitterID txSweepID, Range tx1Range_kHz, Range tx2Range_kHz, Range rxRange_kHz)
		{
			int c1 = Math.Abs(C1);
			int c2 = Math.Abs(C2);
			double val;
			if (txSweepID == TransmitterID.Tx1)
			{
				if (Side == ProductSide.Low)
					val = (c1 * tx1Range_kHz.Start - rxRange_kHz.Start) / c2;
				else
					val = (rxRange_kHz.End + c1 * tx1Range_kHz.Start) / c2;
				if (val < tx2Range_kHz.Start)
				{
					return tx2Range_kHz.Start;
				}
				else if (val > tx2Range_kHz.End)
				{
					return tx2Range_kHz.End;
				}
				else
				{
					return val;
				}
			}
			else // txSweepID == TransmitterID.Tx2
			{
				if (Side == ProductSide.Low)
					val = (rxRange_kHz.Start + c2 * tx2Range_kHz.End) / c1;
				else
					val = (c2 * tx2Range_kHz.End - rxRange_kHz.End) / c1;
				if (val < tx1Range_kHz.Start)
				{
					return tx1Range_kHz.Start;
				}
				else if (val > tx1Range_kHz.End)
				{
					return tx1Range_kHz.End;
				}
				else
				{
					return val;
				}
			}
		}
		/// <summary>
		/// Equals is not overridden, so equality is by reference; hashing by Name stays consistent
		/// with it.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}
		public override string ToString()
		{
			return this.Name;
		}
	}
	public class ProductJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Product);
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Expects a string token. An unknown name deserializes to null.
			return Product.ByName(reader.Value.ToString());
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteValue(((Product)value).Name);
		}
	}
	/// <summary>
	/// Built either from a range and step, with Points_kHz null, or from explicit points, with the
	/// range null. Repetitions is 1 for the range form.
	/// </summary>
	public class RxSweep : Sweep
	{
		public RxSweep(Range rxRange_kHz, double rxStep_kHz)
		{
			this.RxRange_kHz = rxRange_kHz;
			this.RxStep_kHz = rxStep_kHz;
			this.Repetitions = 1;
		}
		public RxSweep(List<double> points_kHz, int repetitions)
		{
			if (points_kHz == null)
			{
				throw new ArgumentNullException("points_kHz");
			}
			this.Points_kHz = points_kHz;
			this.Repetitions = repetitions;
		}
		public Range RxRange_kHz { get; protected set; }
		public double RxStep_kHz { get; protected set; }
		public override Range Range_kHz
		{
			get
			{
				return RxRange_kHz;
			}
		}
		public override double Step_kHz
		{
			get
			{
				return RxStep_kHz;
			}
		}
		public List<Double> Points_kHz { get; protected set; }
		public int Repetitions { get; protected set; }
		public override int PointCount
		{
			get
			{
				// An explicit point list takes precedence. This also keeps the base count from
				// reading the null range of the points form.
				if (this.Points_kHz == null)
				{
					return base.PointCount;
				}
				else
				{
					return this.Points_kHz.Count;
				}
			}
		}
		public override string ToString()
		{
			if (this.Points_kHz != null)
			{
				return "RxSweep(Points_kHz:(" + string.Join(",", this.Points_kHz.ConvertAll(p => p.ToString()).ToArray()) + "))";
			}
			else
			{
				return string.Format("RxSweep(RxRange_kHz:{0})", RxRange_kHz);
			}
		}
	}
	public class RxSweepEventArgs : SweepEventArgs
	{
		double m_rxFreq_kHz;
		public double RxFrequency_kHz
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_rxFreq_kHz;
			}
		}
		double m_rxPower_dBm;
		public double RxPower_dBm
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_rxPower_dBm;
			}
		}
		double m_rxRawPower;
		public double RxRawPower
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_rxRawPower;
			}
		}
		public RxSweepEventArgs(int sweepNumber, double progress, bool finished, double rxFreq_kHz, double rxPower_dBm, double rxRawPower)
			: base(sweepNumber, progress, finished)
		{
			this.m_rxFreq_kHz = rxFreq_kHz;
			this.m_rxPower_dBm = rxPower_dBm;
			this.m_rxRawPower = rxRawPower;
		}
		public RxSweepEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
		public override string ToString()
		{
			if (m_exception != null)
			{
				return "RxSweepEventArgs(Exception:" + m_exception + ")";
			}
			else
			{
				return "RxSweepEventArgs(SweepNumber:" + this.SweepNumber.ToString() + ", RxFreq_kHz:" + this.RxFrequency_kHz.ToString() + ", RxPower_dBm:" + this.RxPower_dBm.ToString() + ", RxRawPower:" + this.RxRawPower.ToString() + ")";
			}
		}
	}
	public abstract class Sweep
	{
		public abstract Range Range_kHz { get; }
		public abstract double Step_kHz { get; }
		public virtual int PointCount
		{
			get
			{
				// Span divided by step counts the intervals, and the +1 counts both ends. A zero
				// span counts as a single point whatever the step.
				if (this.Range_kHz.Span == 0)
				{
					return 1;
				}
				// Example: span 100 with step 4 gives 25 + 1 = 26. The cast truncates, so span 50
				// with step 4 gives 12 + 1 = 13.
				return (int)Math.Abs(this.Range_kHz.Span / this.Step_kHz) + 1;
			}
		}
		public int AveragedSamples { get; set; }
		public ushort HardwareAveraging { get; set; }
		public uint SettleDelay { get; set; }
		/// <summary>
		/// Averaging defaults to one sample; SettleDelay is left at 0.
		/// </summary>
		public Sweep()
		{
			this.AveragedSamples = 1;
			this.HardwareAveraging = 1;
		}
	}
	/// <summary>
	/// SweepIndex and SweepCount are not set by either constructor and must be assigned afterwards.
	/// </summary>
	public class SweepProgressEventArgs : SweepEventArgs
	{
		public int SweepIndex { get; set; }
		public int SweepCount { get; set; }
		public SweepProgressEventArgs(int sweepNumber, double progress, bool finished)
			: base(sweepNumber, progress, finished)
		{
		}
		public SweepProgressEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
	}
	/// <summary>
	/// Holds either progress data or an exception, never both. Check Exception before reading data,
	/// since every data getter rethrows it, and `throw m_exception` resets its stack trace.
	/// IMessage lets the args travel through the MvvmLight Messenger.
	/// </summary>
	public abstract class SweepEventArgs : EventArgs, IMessage
	{
		public int SweepNumber { get; private set; }
		double m_progress;
		public double Progress
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_progress;
			}
		}
		bool m_finished;
		public bool Finished
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_finished;
			}
		}
		protected Exception m_exception;
		public Exception Exception
		{
			get
			{
				return m_exception;
			}
		}
		public SweepEventArgs(int sweepNumber, double progress, bool finished)
		{
			this.SweepNumber = sweepNumber;
			this.m_progress = progress;
			this.m_finished = finished;
		}
		public SweepEventArgs(int sweepNumber, Exception exception)
		{
			this.SweepNumber = sweepNumber;
			this.m_exception = exception;
		}
		/// <summary>
		/// Settable flag with no use inside these types.
		/// </summary>
		public bool Handled { get; set; }
	}
	/// <summary>
	/// A plain transmit range and step; PointCount comes from the base calculation.
	/// </summary>
	public class TxSweep : Sweep
	{
		public TransmitterID TxSweepID { get; private set; }
		public Range TxRange_kHz { get; private set; }
		public double TxStep_kHz { get; private set; }
		public override Range Range_kHz
		{
			get
			{
				return TxRange_kHz;
			}
		}
		public override double Step_kHz
		{
			get
			{
				return TxStep_kHz;
			}
		}
		public TxSweep(TransmitterID txSweepID, Range txRange_kHz, double txStep_kHz)
		{
			this.TxSweepID = txSweepID;
			this.TxRange_kHz = txRange_kHz;
			this.TxStep_kHz = txStep_kHz;
		}
		public override string ToString()
		{
			return string.Format("TxSweep(TxRange_kHz:{0}, TxStep_kHz:{1})", TxRange_kHz, TxStep_kHz);
		}
	}
	public class TxSweepEventArgs : SweepEventArgs
	{
		double m_txFreq_kHz;
		public double TxFrequency_kHz
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txFreq_kHz;
			}
		}
		double m_txPower_dBm;
		public double TxPower_dBm
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txPower_dBm;
			}
		}
		double m_txRawPower;
		public double TxRawPower
		{
			get
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				return m_txRawPower;
			}
		}
		public TxSweepEventArgs(int sweepNumber, double progress, bool finished, double txFreq_kHz, double txPower_dBm, double txRawPower)
			: base(sweepNumber, progress, finished)
		{
			this.m_txFreq_kHz = txFreq_kHz;
			this.m_txPower_dBm = txPower_dBm;
			this.m_txRawPower = txRawPower;
		}
		public TxSweepEventArgs(int sweepNumber, Exception exception)
			: base(sweepNumber, exception)
		{
		}
		public override string ToString()
		{
			if (m_exception != null)
			{
				return "TxSweepEventArgs(Exception:" + m_exception + ")";
			}
			else
			{
				// Reads the fields directly; this matches the getters because this branch runs
				// only without an exception.
				return "TxSweepEventArgs(SweepNumber:" + this.SweepNumber.ToString() + ", TxFreq_kHz:" + m_txFreq_kHz + ", TxPower_dBm:" + m_txPower_dBm + ", TxRawPower:" + m_txRawPower + ")";
			}
		}
	}
#endregion
}
