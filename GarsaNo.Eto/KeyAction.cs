/*
 * Delegate shapes for key and mouse handlers taking Eto event args, plus the mouse event kinds
 * that actions bind to.
 */
using System;

namespace GarsaNo.Eto
{
	public delegate void KeyAction(Object sender, global::Eto.Forms.KeyEventArgs e);

	public delegate void MouseAction(Object sender, global::Eto.Forms.MouseEventArgs e);

	public enum MouseButtonEvent
	{
		Left,
		Middle,
		Right,
		LeftUp,
		MiddleUp,
		RightUp,
		DoubleClick,
		Wheel,
		StartDrag,
		ContinueDrag,
		CancelDrag,
		ChangeFromDrag,
		ChangeToDrag,
		Drop
	}
}
