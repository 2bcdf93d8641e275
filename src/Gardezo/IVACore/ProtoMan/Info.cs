/*
 * Carries a status snapshot of battery, current, charging, poll interval, alarms and two
 * temperatures, which Read fills field by field from Core and Write emits in the same order. Each
 * temperature is a ValidatedInt16 that pairs a signed value with a flag and sits inline after
 * Alarms.
 */
namespace Gardezo.IVACore.ProtoMan
{
    #region Info

    /// <summary>
    /// The flag follows the value on the wire; this class only stores it and never acts on it.
    /// </summary>
    public class ValidatedInt16
    {

        public short Value;
        public bool Updated;

        #region Serialisation

        internal ValidatedInt16 Read(Core _Core)
        {
            this.Value = _Core.ReadInt16();
            this.Updated = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteInt16(this.Value);
            _Core.WriteBool(this.Updated);
        }

        #endregion

    }


    public class Info
    {

        public ushort BatteryVoltage_mV;
        public byte BatteryPercentage;
        public ushort ChargeCurrent_mA;
        public ushort DrawnCurrent_mA;
        public bool Charging;
        public ChargingMode ChargeMode;
        public uint PollInterval_ms;
        public byte Alarms;
        public ValidatedInt16 ControlBoardTemp_C;
        public ValidatedInt16 ReceiverTemp_C;

        #region Serialisation

        internal Info Read(Core _Core)
        {
            this.BatteryVoltage_mV = _Core.ReadUInt16();
            this.BatteryPercentage = _Core.ReadByte();
            this.ChargeCurrent_mA = _Core.ReadUInt16();
            this.DrawnCurrent_mA = _Core.ReadUInt16();
            this.Charging = _Core.ReadBool();
            // Casting the byte to ChargingMode does not validate it, so an unknown code is kept as
            // its numeric value.
            this.ChargeMode = (ChargingMode)_Core.ReadByte();
            this.PollInterval_ms = _Core.ReadUInt32();
            this.Alarms = _Core.ReadByte();
            this.ControlBoardTemp_C = (new ValidatedInt16()).Read(_Core);
            this.ReceiverTemp_C = (new ValidatedInt16()).Read(_Core);
            return this;
        }

        /// <summary>
        /// Both temperature objects must be non-null, for example after Read; otherwise Write
        /// throws NullReferenceException once the earlier fields are already written.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt16(this.BatteryVoltage_mV);
            _Core.WriteByte(this.BatteryPercentage);
            _Core.WriteUInt16(this.ChargeCurrent_mA);
            _Core.WriteUInt16(this.DrawnCurrent_mA);
            _Core.WriteBool(this.Charging);
            _Core.WriteByte((byte)this.ChargeMode);
            _Core.WriteUInt32(this.PollInterval_ms);
            _Core.WriteByte(this.Alarms);
            this.ControlBoardTemp_C.Write(_Core);
            this.ReceiverTemp_C.Write(_Core);
        }

        #endregion

    }

    #endregion

}
