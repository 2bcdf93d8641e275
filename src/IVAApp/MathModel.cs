/*
 * Applies a math operation between a trace (Model) and either another trace or, when Operand is
 * the Model itself, that trace's memory data. Expression and Description render it as text. The
 * three-argument constructor subscribes to PropertyChanged on both traces, and Dispose
 * unsubscribes. On relevant changes the handler recomputes CompatibleRange and
 * SourceCompatibility, either from actual data or from configured ranges. A change in
 * SourceCompatibility calls Model.UpdateTraceMathWarnings.
 */
namespace IVAApp
{
    using System;
    using System.Linq;
    using System.Text;
    using SpectralAnalysis.Processing.Functions;
    using Mirotix.Platform;
    using Range = Mirotix.Platform.Range;
    using GalaSoft.MvvmLight;
    using Mirotix.Platform.Plots;
    using Mirotix.Platform.Units;

    public class MathModel : ObservableObject,IDisposable
    {
        /// <summary>
        /// Builds a Nop math with no Operand and no event subscription, so CompatibleRange and
        /// SourceCompatibility keep their defaults.
        /// </summary>
        public MathModel(TraceModel trace)
        {
            this.Model      = trace;
            this.Operation  = TraceMathOperation.Nop;
        }

        public MathModel(TraceModel trace, TraceMathOperation operation, TraceModel operand)
        {
            this.Model      = trace;
            this.Operation  = operation;
            this.Operand    = operand;

            this.Model.PropertyChanged+= this.OnTracePropertyChanged;

            // For memory math Operand is the same object, so subscribing again would run the
            // handler twice per change.
            if (this.Model!=this.Operand)
            {
                this.Operand.PropertyChanged += this.OnTracePropertyChanged;
            }
        }
        /// <summary>
        /// When Operand is the Model, the handler was added once, and the second removal finds
        /// nothing to remove and has no effect.
        /// </summary>
        public void Dispose()
        {
            this.Model.PropertyChanged-= this.OnTracePropertyChanged;

            if (this.Operand!=null)
            {
                this.Operand.PropertyChanged -= this.OnTracePropertyChanged;
            }
        }

        public TraceModel Model
        {
            get;private set;
        }

        public TraceMathOperation Operation
        {
            get;private set;
        }

        public TraceModel Operand
        {
            get; private set;
        }

        /// <summary>
        /// True only when Operand is the same object as Model; with the one-argument constructor
        /// Operand is null, so this is false.
        /// </summary>
        public bool IsMemoryMath
        {
            get
            {
                return this.Model==this.Operand;
            }
        }

        public bool IsNop
        {
            get
            {
                return this.Operation==TraceMathOperation.Nop;
            }
        }

        /// <summary>
        /// Examples: Model "T1", Subtract, Operand "T2" gives "T1 - T2"; memory math gives "T1 -
        /// M". Operations other than Nop, Add and Subtract throw NotSupportedException.
        /// </summary>
        public string Expression
        {
            get
            {
                if (this.Operation == TraceMathOperation.Nop)
                {
                    return this.Model.Name;
                }

                string o;
                switch (this.Operation)
                {
                    case TraceMathOperation.Subtract:
                        o = "-";
                        break;
                    case TraceMathOperation.Add:
                        o = "+";
                        break;
                    default:
                        throw new NotSupportedException();
                }

                string operand = this.IsMemoryMath ? "M" : this.Operand.Name;

                return $"{this.Model.Name} {o} {operand}";
            }
        }

        public string Description
        {
            get
            {
                if (!this.IsNop)
                {
                    return this.Expression;
                }
                else
                {
                    return "Off";
                }
            }
        }

        public Mirotix.Platform.Range CompatibleRange
        {
            get; private set;
        }

        /// <summary>
        /// The value matches the property name, not the field name, so listeners receive
        /// "SourceCompatibility".
        /// </summary>
        public const string TraceCompatibilityPropertyName = "SourceCompatibility";
        BinarySourceCompatibility m_traceCompatibility;
        public BinarySourceCompatibility SourceCompatibility
        {
            get { return this.m_traceCompatibility; }
            private set
            {
                // Set returns true only when the value actually changed, so warnings are refreshed
                // only on a real change.
                if (Set(TraceCompatibilityPropertyName, ref this.m_traceCompatibility, value))
                {
                    this.Model.UpdateTraceMathWarnings();
                }
            }
        }

        public override string ToString()
        {
            return this.Description;
        }

        private void OnTracePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events are ignored once the trace's TraceMath is another instance, so a replaced
            // math object cannot overwrite the current results.
            if (this.Model.TraceMath==this)
            {
                // A null property name means all properties changed, so it also triggers a
                // recompute.
                if  (
                         e.PropertyName == null
                      || e.PropertyName == "TraceMath"
                      || e.PropertyName == "Type"
                      || e.PropertyName == "NumPoints"
                      || e.PropertyName == "Range"
                      || e.PropertyName == "OverrideChannel"
                      || e.PropertyName == "DTFRange"
                      || e.PropertyName == "OutputData"
                      || e.PropertyName == "MemoryData"
                      || e.PropertyName == "XAxis"
                    )
                {
                    if (this.IsNop)
                    {
                        this.CompatibleRange = Range.Empty;
                        this.SourceCompatibility = BinarySourceCompatibility.Full;
                        return;
                    }

                    TraceData t1, t2;
                    // Side-loaded data or memory math is compared through the data itself rather
                    // than the configured sweep settings.
                    if (this.Model.DataIsSideLoaded || this.IsMemoryMath || this.Operand.DataIsSideLoaded)
                    {
                        t1 = this.Model.OutputData;
                        t2 = this.IsMemoryMath ? this.Model.MemoryData : this.Operand.ProcessedData;

                        // Missing data on either side reports Full with an empty range, so no
                        // incompatibility is flagged while data is absent.
                        if (t1==null || t2==null)
                        {
                            this.CompatibleRange = Range.Empty;
                            this.SourceCompatibility = BinarySourceCompatibility.Full;
                        }
                        else
                        {
                            // With an incomplete sweep the overlap is still recorded, but
                            // compatibility is reported as Full instead of being judged from
                            // partial data.
                            if (!t1.CompleteSweep || !t2.CompleteSweep)
                            {
                                this.CompatibleRange = t1.XIntersect(t2);
                                this.SourceCompatibility = BinarySourceCompatibility.Full;
                            }
                            else 
                            {
                                this.CompatibleRange = t1.XIntersect(t2);
                                this.SourceCompatibility = BinaryFunction.DetermineCompatibility(t1, t2);
                            } 
                        }
                    }
                    else
                    {
                        // check if the trace types are different
                        if (this.Model.Type != this.Operand.Type)
                        {
                            // check if unit mathmatically compatible and if units are convertable
                            if (!BinaryFunction.IsMathCompatible(this.Model.Format, this.Operand.Format) || !this.Model.XAxisUnit.CanConvert(this.Operand.XAxisUnit))
                            {
                                this.CompatibleRange = Mirotix.Platform.Range.Empty;
                                this.SourceCompatibility = BinarySourceCompatibility.Nill;
                                return;
                            }
                        }

                        Range r1, r2;

                        // Sweep types compare their kHz ranges and distance types compare 0 to
                        // their DTF range in metres. Both sides are converted with the Model's
                        // x-axis unit, so they share one unit.
                        switch (this.Model.Type)
                        {
                            case MeasurementType.ReturnLoss:
                            case MeasurementType.CableLoss:
                            case MeasurementType.Spectrum:
                            case MeasurementType.SweptPIM:
                            case MeasurementType.Transmission:
                                r1 = this.Model.XAxisUnit.Convert(this.Model.Range_kHz, Unit.kHz);
                                r2 = this.Model.XAxisUnit.Convert(this.Operand.Range_kHz, Unit.kHz);
                                break;
                            case MeasurementType.DTF:
                            case MeasurementType.DTP:
                                r1 = new Range(0, this.Model.XAxisUnit.Convert(this.Model.DTFRange_m, Unit.m));
                                r2 = new Range(0, this.Model.XAxisUnit.Convert(this.Operand.DTFRange_m, Unit.m));
                                break;
                            default:
                                throw new Exception($"Unsupported measurement type: {this.Model.Type}");
                        }

                        // assure step size is correct
                        r1.Step = r1.Span / this.Model.NumPoints;
                        r2.Step = r2.Span / this.Operand.NumPoints;

                        // compare ranges
                        if (r1.Start == r2.Start && r1.End == r2.End)
                        {
                            this.CompatibleRange = r1;

                            if (r1.Step == r2.Step)
                            {
                                this.SourceCompatibility = BinarySourceCompatibility.Full;
                            }
                            else
                            {
                                this.SourceCompatibility = BinarySourceCompatibility.SameRange;
                            }
                        }
                        else if (r1.Intersect(r2).IsEmpty)
                        {
                            this.CompatibleRange = Mirotix.Platform.Range.Empty;
                            this.SourceCompatibility = BinarySourceCompatibility.Nill;
                        }
                        else
                        {
                            // Overlapping but unequal ranges keep only their intersection and
                            // report PartialRange.
                            this.CompatibleRange = r1.Intersect(r2);
                            this.SourceCompatibility = BinarySourceCompatibility.PartialRange;
                        }
                    }
                }
            }
        }
    }
}
