using System.Collections.Generic;

namespace Gardezo.IVACore
{
    #region Classes

    /// <summary>
    /// Represents information recieved when a diagnostics subscription is active
    /// </summary>
    public class DiagnosticsInfo
    {
        /// <summary>
        /// Uncalibrated ADC values
        /// </summary>
        public RawADCValues RawAdcValues;

        /// <summary>
        ///  Hardware enable states
        /// </summary>
        public EnableState EnableState;

        /// <summary>
        /// Hardware switch states
        /// </summary>
        public SwitchState SwitchState;

        /// <summary>
        /// Filter Bank Switch states
        /// </summary>
        public FilterBankSwitches FilterBankSwitches;

        /// <summary>
        /// Six Port Receiver Switch states
        /// </summary>
        public SixPortSwitches SixPortSwitches;

        #region Internal Methods

        /// <summary>
        /// Parses info object
        /// </summary>
        /// <param name="info"></param>
        internal DiagnosticsInfo(ProtoMan.DiagnosticsInfo info)
        {
            // Each part is parsed from its own sub-record. A null sub-record fails the whole
            // constructor.
            this.RawAdcValues = new RawADCValues(info.ADCValues);
            this.EnableState = new EnableState(info.HWEnableState);
            this.SwitchState = new SwitchState(info.HWSwitchState);
            this.FilterBankSwitches = new FilterBankSwitches(info.FBSwitchState);
            this.SixPortSwitches = new SixPortSwitches(info.SPRSwitchState);
        }

        #endregion
    }

    /// <summary>
    /// RLPort3 - 6 are the four 'measurement' ports
    /// </summary>
    public class RawADCValues
    {
        public double ADC_RLPort3;
        public double ADC_RLPort4;
        public double ADC_RLPort5;
        public double ADC_RLPort6;
        public double ADC_AttenPort;
        public double ADC_OverPower;
        public double ADC_BatteryVoltage;
        public List<ADCChannel> ADC_ChannelList;
        public uint ADC_SampleNumber;

        /// <summary>
        /// Parses ADC values of Info object
        /// </summary>
        /// <param name="values"></param>
        internal RawADCValues(ProtoMan.RawADCValues values)
        {
            // Expects at least seven entries in Values, in this fixed channel order. A shorter
            // array throws IndexOutOfRangeException.
            this.ADC_RLPort3 = values.Values[0];
            this.ADC_RLPort4 = values.Values[1];
            this.ADC_RLPort5 = values.Values[2];
            this.ADC_RLPort6 = values.Values[3];
            this.ADC_AttenPort = values.Values[4];
            this.ADC_OverPower = values.Values[5];
            this.ADC_BatteryVoltage = values.Values[6];

            this.ADC_ChannelList = new List<ADCChannel>();

            // Reads only the first ValuesUpdatedChannelListCount entries, so any slots after that
            // count are ignored.
            for (int i = 0; i < values.ValuesUpdatedChannelListCount; i++)
            {
                this.ADC_ChannelList.Add((ADCChannel)values.ValuesUpdatedChannelList[i]);
            }

            this.ADC_SampleNumber = values.SampleNumber;
        }
    }

    /// <summary>
    /// Represents a validated Int16 type. Used to encapsulate types that may not be valid on some platforms
    /// </summary>
    public class ValidatedInt16
    {
        /// <summary>
        /// Value is meaningful only when Updated is true, because some platforms do not supply the
        /// reading.
        /// </summary>
        public short Value;
        public bool Updated;

        /// <summary>
        /// Parses validated Int16 value of Info object
        /// </summary>
        /// <param name="value"></param>
        internal ValidatedInt16(ProtoMan.ValidatedInt16 value)
        {
            this.Value = value.Value;
            this.Updated = value.Updated;
        }
    }

    #endregion
}
