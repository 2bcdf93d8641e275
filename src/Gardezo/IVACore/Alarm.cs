using System;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Watches one reading of an instrument: the alarm is on while the last reading lies outside
    /// Range (for example a battery level below the bottom of its range). IsAlarmingChanged is
    /// raised only when the alarm turns on or off.
    /// </summary>
    public class Alarm
    {
        private readonly AbstractIVA m_owner;
        private bool m_isAlarming;

        public Alarm(AbstractIVA owner)
        {
            this.m_owner = owner;
        }

        public event EventHandler IsAlarmingChanged;

        /// <summary>
        /// The range of readings that raise no alarm; while it is null no reading alarms.
        /// </summary>
        public Mirotix.Platform.Range Range { get; set; }

        public bool IsAlarming
        {
            get { return this.m_isAlarming; }
            private set
            {
                if (value != this.m_isAlarming)
                {
                    this.m_isAlarming = value;
                    this.IsAlarmingChanged?.Invoke(this.m_owner, EventArgs.Empty);
                }
            }
        }

        public void Update(double value)
        {
            this.IsAlarming = this.Range != null && (value < this.Range.Start || value > this.Range.End);
        }

        /// <summary>
        /// Turns the alarm off, raising IsAlarmingChanged if it was on.
        /// </summary>
        public void Reset()
        {
            this.IsAlarming = false;
        }
    }
}
