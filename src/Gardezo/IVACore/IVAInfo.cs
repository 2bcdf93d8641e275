using System.Collections.Generic;

namespace Gardezo.IVACore
{
    #region Classes
    /// <summary>
    /// Represents physical state information of the IVA
    /// </summary>
    public class IVAInfo
    {
        /// <summary>
        /// Indicates whether the battery is charging
        /// </summary>
        public bool Charging;

        /// <summary>
        /// The current charging mode
        /// </summary>
        public ChargingMode ChargeMode;

        /// <summary>
        /// The current charge current in milliamps
        /// </summary>
        public ushort ChargeCurrent_mA;

        /// <summary>
        /// The current consumed by the entire IVA in milliamps
        /// </summary>
        public ushort DrawnCurrent_mA;

        /// <summary>
        /// The current battery voltage in millivolts
        /// </summary>
        public ushort BatteryVoltage_mV;

        /// <summary>
        /// The current battery charge level
        /// </summary>
        public ushort BatteryPercentage;

        /// <summary>
        /// Interval in milliseconds between periodic manufacturer's data advertisements over Bluetooth
        /// </summary>
        public uint PollInterval_ms;

        /// <summary>
        /// List of currently active alarms
        /// </summary>
        public List<AlarmFlags> Alarms;

        /// <summary>
        /// Control board temperature in degrees Celsius
        /// </summary>
        public ValidatedInt16 ControlBoardTemp_C;

        /// <summary>
        /// Receiver temperature in degrees Celsius
        /// </summary>
        public ValidatedInt16 ReceiverTemp_C;

        #region Internal Methods

        /// <summary>
        /// Copies the firmware info record field by field. The charge mode is cast straight across,
        /// so the ChargingMode values must match the firmware's numbering.
        /// </summary>
        internal IVAInfo(ProtoMan.Info info)
        {
            this.PollInterval_ms = info.PollInterval_ms;
            this.Alarms = GetAlarms(info.Alarms);
            this.ControlBoardTemp_C = new ValidatedInt16(info.ControlBoardTemp_C);
            this.ReceiverTemp_C = new ValidatedInt16(info.ReceiverTemp_C);

            this.Charging = info.Charging;
            // A mode number the enum does not define is kept as an unnamed ChargingMode value and
            // is not rejected.
            this.ChargeMode = (ChargingMode)info.ChargeMode;
            this.ChargeCurrent_mA = info.ChargeCurrent_mA;
            this.DrawnCurrent_mA = info.DrawnCurrent_mA;
            this.BatteryVoltage_mV = info.BatteryVoltage_mV;
            this.BatteryPercentage = info.BatteryPercentage;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Decodes an alarm byte by testing each AlarmFlags value as a bit mask. A flag whose value
        /// is 0 is never reported, and a flag with several bits is reported if any one of them is
        /// set. For example, 0x05 gives the flags valued 0x01 and 0x04. A zero byte gives an empty
        /// list, never null.
        /// </summary>
        public static List<AlarmFlags> GetAlarms(byte alarmByte)
        {
            List<AlarmFlags> ret = new List<AlarmFlags>();
            // Results come out in the enum's value order, not in bit order of the input.
            foreach (AlarmFlags flag in System.Enum.GetValues(typeof(AlarmFlags)))
            {
                if ((((byte)flag) & alarmByte) != 0)
                {
                    ret.Add(flag);
                }
            }
            return ret;
        }

        #endregion
    }
    #endregion
}
