using Eto.Forms;

namespace GarsaNo.Eto
{
	/// <summary>
	/// Router for key events.
	/// 
	/// </summary>
	public class KeyUpRouter : KeyRouter
	{
		/// <summary>
		/// Routes this control's key-up events.
		/// </summary>
		public KeyUpRouter (global::Eto.Forms.Control control)
		{
			control.KeyUp += HandleKey;
		}
	}
}
