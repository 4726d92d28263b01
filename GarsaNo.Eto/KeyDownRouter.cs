using Eto.Forms;

namespace GarsaNo.Eto
{
	/// <summary>
	/// Router for key events.
	/// 
	/// </summary>
	public class KeyDownRouter : KeyRouter
	{
		/// <summary>
		/// Routes this control's key-down events.
		/// </summary>
		public KeyDownRouter(global::Eto.Forms.Control control)
		{
			control.KeyDown += HandleKey;
		}
	}
}
