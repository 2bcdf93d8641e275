using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;

using Mirotix.Platform;
using Mirotix.Platform.Units;
using Mirotix.Platform.Plots;

namespace IVAApp
{
    /// <summary>
    /// View model of one limit definition, and the units a limit may use for each measurement type.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class LimitViewModel : ViewModelBase
    {
        public LimitViewModel(Limit limit)
        {
            Model = limit;
        }

        public Limit Model { get; private set; }

        private bool m_isSelected;
        public bool IsSelected
        {
            get { return m_isSelected; }
            set { Set(() => IsSelected, ref m_isSelected, value); }
        }

        public MeasurementType MeasurementType
        {
            get { return Model.MeasurementType; }
            set
            {
                if (Model.MeasurementType != value)
                {
                    Model.MeasurementType = value;
                    RaisePropertyChanged(() => MeasurementType);
                }
            }
        }

        /// <summary>
        /// The unit X1 and X2 are shown in; changing it converts both bounds, so the limit keeps its
        /// place on the axis.
        /// </summary>
        public Unit XUnit
        {
            get { return Model.XUnit; }
            set
            {
                if (Model.XUnit != value)
                {
                    if (value.CanConvert(Model.XUnit))
                    {
                        Model.X1 = value.Convert(Model.X1, Model.XUnit);
                        Model.X2 = value.Convert(Model.X2, Model.XUnit);
                    }
                    Model.XUnit = value;
                    RaisePropertyChanged(() => XUnit);
                }
            }
        }

        /// <summary>
        /// The level of the flat line: Y2 follows Y1, as a minimum, maximum or tolerance limit is
        /// valid only with both ends at one level.
        /// </summary>
        public double Y1
        {
            get { return Model.Y1; }
            set
            {
                Model.Y1 = value;
                Model.Y2 = value;
                RaisePropertyChanged(() => Y1);
            }
        }

        /// <summary>
        /// The X units a limit may use with traces of the given measurement type.
        /// </summary>
        public static List<Unit> GenerateXUnits(MeasurementType type)
        {
            switch (type)
            {
                case MeasurementType.DTF:
                case MeasurementType.DTP:
                    return Distance.Units.ToList();

                case MeasurementType.PIM:
                    return Time.Units.ToList();

                default:
                    return Frequency.Units.ToList();
            }
        }

        /// <summary>
        /// The Y units a limit may use with traces of the given measurement type: those of the
        /// trace formats of that type that the limit values can be converted between.
        /// </summary>
        public static List<Unit> GenerateYUnits(MeasurementType type)
        {
            switch (type)
            {
                case MeasurementType.Spectrum:
                    return Power.Units.Where(u => u != Unit.dBc).ToList();

                case MeasurementType.PIM:
                case MeasurementType.SweptPIM:
                case MeasurementType.DTP:
                    return Power.PIMUnits.ToList();

                default:
                    return LossGain.Units.ToList();
            }
        }
    }
}
