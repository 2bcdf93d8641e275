namespace Gardezo.IVACore
{
	/// <summary>
	/// The <typeparamref name="EnableState"/> class stores the state of all of
	/// the enable bits for various IVA hardware.
	/// </summary>
	public class EnableState
	{
		/// <summary>
		/// Initializes a new instance of the <typeparamref name="EnableState"/> class.
		/// </summary>
		/// <param name="synth1CE">True if synth 1 is enabled. False, otherwise.</param>
		/// <param name="synth2CE">True if synth 2 is enabled. False, otherwise.</param>
		/// <param name="master5V3En">True master5V3 is enabled. False, otherwise.</param>
		/// <param name="master3V6En">True master3V6 is enabled. False, otherwise.</param>
		/// <param name="external3V6En">True if external3V6 is enabled. False, otherwise.</param>
		/// <param name="relayEn">True if relay is enabled. False, otherwise.</param>
		/// <param name="downConvEN">True if the down converter is enabled. False, otherwise.</param>
		/// <param name="rxLNA_EN">True if RX LNA is enabled. False, otherwise.</param>
		/// <param name="sixPortLNA_EN">True if the six port LNA is enabled. False, otherwise.</param>
		/// <param name="driverAmp_EN">True if the driver amp is enabled. False, otherwise.</param>
		public EnableState(bool synth1CE, bool synth2CE, bool master5V3En, bool master3V6En,
				bool external3V6En, bool relayEn, bool downConvEN, bool rxLNA_EN, bool sixPortLNA_EN,
			bool driverAmp_EN)
		{
			// Each field is copied one to one. A new enable bit must be added here, in the
			// ProtoMan constructor and in ToProtoman, or it is silently dropped.
			Synth1CE = synth1CE;
			Synth2CE = synth2CE;
			Master5V3En = master5V3En;
			Master3V6En = master3V6En;
			External3V6En = external3V6En;
			RelayEn = relayEn;
			DownConvEN = downConvEN;
			RxLNA_EN = rxLNA_EN;
			SixPortLNA_EN = sixPortLNA_EN;
			DriverAmp_EN = driverAmp_EN;
		}

		/// <summary>
		/// Built from the ProtoMan message, field for field.
		/// </summary>
		internal EnableState(ProtoMan.EnableState state)
		{
			Synth1CE = state.Synth1CE;
			Synth2CE = state.Synth2CE;
			Master5V3En = state.Master5V3En;
			Master3V6En = state.Master3V6En;
			External3V6En = state.External3V6En;
			RelayEn = state.RelayEn;
			DownConvEN = state.DownConvEN;
			RxLNA_EN = state.RxLNA_EN;
			SixPortLNA_EN = state.SixPortLNA_EN;
			DriverAmp_EN = state.DriverAmp_EN;
		}

		/// <summary>
		/// Creates a new ProtoMan message from the current flags; later changes to this object do
		/// not reach the returned message.
		/// </summary>
		internal ProtoMan.EnableState ToProtoman()
		{
			var state = new ProtoMan.EnableState();
			state.Synth1CE = Synth1CE;
			state.Synth2CE = Synth2CE;
			state.Master5V3En = Master5V3En;
			state.Master3V6En = Master3V6En;
			state.External3V6En = External3V6En;
			state.RelayEn = RelayEn;
			state.DownConvEN = DownConvEN;
			state.RxLNA_EN = RxLNA_EN;
			state.SixPortLNA_EN = SixPortLNA_EN;
			state.DriverAmp_EN = DriverAmp_EN;
			return state;
		}

		/// <summary>
		/// True if synth1 is enabled. False, otherwise.
		/// </summary>
		public bool Synth1CE;

		/// <summary>
		/// True if synth2 is enabled. False, otherwise.
		/// </summary>
		public bool Synth2CE;

		/// <summary>
		/// True master5V3 is enabled. False, otherwise.
		/// </summary>
		public bool Master5V3En;

		/// <summary>
		/// True master3V6 is enabled. False, otherwise.
		/// </summary>
		public bool Master3V6En;

		/// <summary>
		/// True if external3V6 is enabled. False, otherwise.
		/// </summary>
		public bool External3V6En;

		/// <summary>
		/// True if relay is enabled. False, otherwise.
		/// </summary>
		public bool RelayEn;

		/// <summary>
		/// True if the down converter is enabled. False, otherwise.
		/// </summary>
		public bool DownConvEN;

		/// <summary>
		/// True if RX LNA is enabled. False, otherwise.
		/// </summary>
		public bool RxLNA_EN;

		/// <summary>
		/// True if the six port LNA is enabled. False, otherwise.
		/// </summary>
		public bool SixPortLNA_EN;

		/// <summary>
		/// True if the driver amp is enabled. False, otherwise.
		/// </summary>
		public bool DriverAmp_EN;
	}
}
