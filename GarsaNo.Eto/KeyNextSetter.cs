/*
 * Exposes Control, Shift and Alt properties, each building a new setter that shares this setter's
 * router and key sequence state.
 */
using Keys = Eto.Forms.Keys;

namespace GarsaNo.Eto
{
	public class KeyNextSetter: KeyStateSetter
	{
		public KeyNextSetter(KeyRouter router, KeySeqDesc state): base(router, state)
		{}

		public KeyNextSetter(KeyRouter router): base(router)
		{}

		public KeyControlSetter Control => new KeyControlSetter(Router, State);
		public KeyShiftSetter Shift => new KeyShiftSetter(Router, State);
		/// <summary>
		/// The declared type is KeyModifierSetter, though a KeyAltSetter is built.
		/// </summary>
		public KeyModifierSetter Alt => new KeyAltSetter(Router, State);
	}
}
