/*
 * Holds the five receiver switch flags and converts them to and from the protocol SwitchState
 * field by field.
 */
namespace Gardezo.IVACore
{
    public class SwitchState
    {
        #region Public Fields

        public bool RxSwitch1A;
        public bool RxSwitch1B;
        public bool RxSwitch2A;
        public bool RxSwitch2B;
        public bool RxSwitch3;

        #endregion Public Fields

        #region Public Constructors

        public SwitchState(bool rxSwitch1A, bool rxSwitch1B, bool rxSwitch2A, bool rxSwitch2B, bool rxSwitch3)
        {
            this.RxSwitch1A = rxSwitch1A;
            this.RxSwitch1B = rxSwitch1B;
            this.RxSwitch2A = rxSwitch2A;
            this.RxSwitch2B = rxSwitch2B;
            this.RxSwitch3 = rxSwitch3;
        }

        #endregion Public Constructors

        #region Internal Constructors

        /// <summary>
        /// A null state throws, since every field is read from it.
        /// </summary>
        internal SwitchState(Gardezo.IVACore.ProtoMan.SwitchState state)
        {
            this.RxSwitch1A = state.RxSwitch1A;
            this.RxSwitch1B = state.RxSwitch1B;
            this.RxSwitch2A = state.RxSwitch2A;
            this.RxSwitch2B = state.RxSwitch2B;
            this.RxSwitch3 = state.RxSwitch3;
        }

        #endregion Internal Constructors

        #region Internal Methods

        /// <summary>
        /// A new protocol object is built on each call, so later changes here don't reach one
        /// already returned.
        /// </summary>
        internal Gardezo.IVACore.ProtoMan.SwitchState ToProtoman()
        {
            return new Gardezo.IVACore.ProtoMan.SwitchState
            {
                RxSwitch1A = this.RxSwitch1A,
                RxSwitch1B = this.RxSwitch1B,
                RxSwitch2A = this.RxSwitch2A,
                RxSwitch2B = this.RxSwitch2B,
                RxSwitch3 = this.RxSwitch3
            };
        }

        #endregion Internal Methods
    }
}
