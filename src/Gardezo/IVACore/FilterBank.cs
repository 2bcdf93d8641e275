namespace Gardezo.IVACore
{
	/// <summary>
	/// The <typeparamref name="FilterBankDefinition"/> class stores the definition of a filter bank.
	/// </summary>
	public class FilterBankDefinition
	{
		/// <summary>
		/// The ID is not written by ToProtoman; the ProtoMan constructor receives it separately.
		/// </summary>
		public byte ID;
		public FilterBankSwitches SwitchState;
		public uint RangeMin_kHz;
		public uint RangeMax_kHz;
		public SynthPower Power;

		/// <summary>
		/// Initializes a new instance of the <typeparamref name="FilterBankDefinition"/> class.
		/// </summary>
		/// <param name="id">The filter ID.</param>
		/// <param name="rangeMin_kHz">The filter range (min frequency in kHz).</param>
		/// <param name="rangeMax_kHz">The filter range (max frequency in kHz).</param>
		/// <param name="switchState">The filter switch state.</param>
		/// <param name="power">The filter power.</param>
		public FilterBankDefinition(byte id, uint rangeMin_kHz, uint rangeMax_kHz,
			FilterBankSwitches switchState, SynthPower power)
		{
			ID = id;
			RangeMin_kHz = rangeMin_kHz;
			RangeMax_kHz = rangeMax_kHz;
			SwitchState = switchState;
			Power = power;
		}

		/// <summary>
		/// Power is cast between the two enums, so both must keep the same numeric values.
		/// </summary>
		internal FilterBankDefinition(byte id, ProtoMan.FilterBankDefinition definition)
		{
			ID = id;
			RangeMin_kHz = definition.RangeMin_kHz;
			RangeMax_kHz = definition.RangeMax_kHz;
			SwitchState = new FilterBankSwitches(definition.SwitchState);
			Power = (SynthPower)definition.Power;
		}

		/// <summary>
		/// The result has no ID field set; callers must pair it with ID themselves.
		/// </summary>
		internal ProtoMan.FilterBankDefinition ToProtoman()
		{
			ProtoMan.FilterBankDefinition filterDef = new ProtoMan.FilterBankDefinition();
			filterDef.RangeMin_kHz = RangeMin_kHz;
			filterDef.RangeMax_kHz = RangeMax_kHz;
			filterDef.SwitchState = SwitchState.ToProtoman();
			filterDef.Power = (ProtoMan.SynthPower)Power;

			return filterDef;
		}
	}

	/// <summary>
	/// The <typeparamref name="FilterBankSwitches"/> class stores the state
	/// of the filter switches for a filter.
	/// </summary>
	public class FilterBankSwitches
	{
		/// <summary>
		/// Initializes a new instance of the <typeparamref name="FilterBankSwitches"/> class.
		/// </summary>
		/// <param name="filtBankSwitchA">The state of the filter switch A.</param>
		/// <param name="filtBankSwitchB">The state of the filter switch B.</param>
		public FilterBankSwitches(bool filtBankSwitchA, bool filtBankSwitchB)
		{
			FiltBankSwitchA = filtBankSwitchA;
			FiltBankSwitchB = filtBankSwitchB;
		}

		/// <summary>
		/// Copies the two switch bits from the ProtoMan message.
		/// </summary>
		internal FilterBankSwitches(ProtoMan.FilterBankSwitches state)
		{
			FiltBankSwitchA = state.FiltBankSwitchA;
			FiltBankSwitchB = state.FiltBankSwitchB;
		}

		internal ProtoMan.FilterBankSwitches ToProtoman()
		{
			var state = new ProtoMan.FilterBankSwitches();
			state.FiltBankSwitchA = FiltBankSwitchA;
			state.FiltBankSwitchB = FiltBankSwitchB;

			return state;
		}

		/// <summary>
		/// The state of the filter switch A.
		/// </summary>
		public bool FiltBankSwitchA;

		/// <summary>
		/// The state of the filter switch B.
		/// </summary>
		public bool FiltBankSwitchB;
	}
}
