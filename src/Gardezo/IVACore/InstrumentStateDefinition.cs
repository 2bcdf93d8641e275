/*
 * Holds one instrument state together with the ADC, enable, switch and synth settings that define
 * it, and converts to and from the ProtoMan form. The InstrumentState is not part of the ProtoMan
 * definition, so the internal constructor takes it separately. Enum fields convert by numeric
 * value, and synth modes sit in the ProtoMan SynthMode collection indexed by each SynthType's byte
 * value.
 */
namespace Gardezo.IVACore
{
    using System.Collections.Generic;
    using IVACommon;

    public class InstrumentStateDefinition
    {
        public InstrumentState InstrumentState;
        public EnableState EnableState;
        public SwitchState SwitchState;
        public ADCMode ADCMode;
        public bool ADCModeExtras;
        public Dictionary<SynthType, SynthMode> SynthModes;

        public InstrumentStateDefinition(InstrumentState instrumentState,
                                         ADCMode adcMode, bool adcModeExtras, EnableState enableState, SwitchState switchState,
                                         Dictionary<SynthType, SynthMode> synthModes)
        {
            this.InstrumentState = instrumentState;
            this.ADCMode = adcMode;
            this.ADCModeExtras = adcModeExtras;
            this.EnableState = enableState;
            this.SwitchState = switchState;
            this.SynthModes = synthModes;
        }
        internal InstrumentStateDefinition(InstrumentState state, ProtoMan.InstrumentStateDefinition definition)
        {
            this.InstrumentState = state;
            this.ADCMode = (ADCMode)definition.ADCMode;
            this.ADCModeExtras = definition.ADCModeExtras;
            this.EnableState = new EnableState(definition.EnableState);
            this.SwitchState = new SwitchState(definition.SwitchState);
            // Only the AV and AP slots are read back into the dictionary.
            this.SynthModes = new Dictionary<SynthType, SynthMode>
            {
                { SynthType.AV, (SynthMode)definition.SynthMode[(byte)SynthType.AV] },
                { SynthType.AP, (SynthMode)definition.SynthMode[(byte)SynthType.AP] },
            };
        }
        internal ProtoMan.InstrumentStateDefinition ToProtoman()
        {
            ProtoMan.InstrumentStateDefinition result = new ProtoMan.InstrumentStateDefinition
            {
                ADCMode = (ProtoMan.ADC_Mode)this.ADCMode,
                ADCModeExtras = this.ADCModeExtras,
                EnableState = this.EnableState.ToProtoman(),
                SwitchState = this.SwitchState.ToProtoman(),
            };
            // Writes every dictionary entry, so a null SynthModes throws here; types other than AV
            // and AP are written but not read back by the internal constructor.
            foreach (var item in SynthModes)
            {
                result.SynthMode[(byte)item.Key] = (ProtoMan.SynthMode)item.Value;
            }
            return result;
        }
    }
}
