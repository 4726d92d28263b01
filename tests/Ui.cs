using System;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The person at the screen: raises key and mouse events the way a toolkit does, through the
	/// widget's callback.
	/// </summary>
	static class Ui
	{
		static Ui()
		{
			// Program.Main makes an Application of its own in the start tests.
			Platform.AllowReinitialize = true;
			new Application(Eto.Platforms.Gtk);
		}

		public static void Start()
		{
		}

		static Control.ICallback Callback(Control control) => (Control.ICallback)((ICallbackSource)control).Callback;

		public static KeyEventArgs Key(Control control, Keys keyData, char? keyChar = null)
		{
			var e = new KeyEventArgs(keyData, KeyEventType.KeyDown, keyChar);
			Callback(control).OnKeyDown(control, e);
			return e;
		}

		public static void KeyUp(Control control, Keys keyData)
		{
			Callback(control).OnKeyUp(control, new KeyEventArgs(keyData, KeyEventType.KeyUp));
		}

		public static void Down(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseDown(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Up(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseUp(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Move(Control control, float x, float y, MouseButtons buttons = MouseButtons.None, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseMove(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Click(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Down(control, x, y, buttons, modifiers);
			Up(control, x, y, buttons, modifiers);
		}
	}
}
