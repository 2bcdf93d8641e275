/*
 * Holds the three six-port switch flags and converts them to and from the protocol type, copying
 * each flag unchanged.
 */
namespace Gardezo.IVACore
{
    public class SixPortSwitches
    {
        // Variable(s)
        public bool SPRSwitch1;
        public bool SPRSwitch2;
        public bool SPRSwitch3;

        // Constructor(s)
        public SixPortSwitches(
                                bool sprSwitch1,
                                bool sprSwitch2,
                                bool sprSwitch3)
        {
            SPRSwitch1 = (sprSwitch1);
            SPRSwitch2 = (sprSwitch2);
            SPRSwitch3 = (sprSwitch3);
        }

        /// <summary>
        /// Reads each flag from the protocol value; the public constructor takes the same three
        /// flags directly.
        /// </summary>
        internal SixPortSwitches(ProtoMan.SixPortSwitches state)
        {
            SPRSwitch1 = (state.SPRSwitch1);
            SPRSwitch2 = (state.SPRSwitch2);
            SPRSwitch3 = (state.SPRSwitch3);
        }

        #region Protoman Conversion

        internal ProtoMan.SixPortSwitches ToProtoman()
        {
            // A new protocol object is built on each call, so changing it doesn't change this
            // instance.
            return new ProtoMan.SixPortSwitches()
            {
                SPRSwitch1 = SPRSwitch1,
                SPRSwitch2 = SPRSwitch2,
                SPRSwitch3 = SPRSwitch3
            };
        }

        #endregion
    }
}
