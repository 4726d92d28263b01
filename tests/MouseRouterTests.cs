/*
 * Tests MouseRouter, which turns one control's mouse and key events into actions bound per
 * modifier set, such as Router.Control.Shift.Click. Each test binds actions that append a name to
 * Log, sends events through Ui helpers or the control's callback, and checks the order of the
 * names. The constructor gives each test a fresh Drawable and router.
 */
using System;
using System.Collections.Generic;
using Eto;
using Eto.Forms;
using GarsaNo.Eto;
using Xunit;

namespace Tests
{
	public class MouseRouterTests
	{
		List<string> Log = new List<string>();
		Drawable Control;
		MouseRouter Router;

		public MouseRouterTests()
		{
			Ui.Start();
			Control = new Drawable();
			Router = new MouseRouter(Control);
		}

		/// <summary>
		/// Each action only records its name, so Log shows which actions ran and in what order.
		/// </summary>
		MouseAction Add(string name) => (s, e) => Log.Add(name);

		/// <summary>
		/// Binds all six drag actions of one modifier set, with a prefix so the log tells the sets
		/// apart.
		/// </summary>
		void BindDrag(MouseSetter setter, string modifiers)
		{
			setter.StartDrag += Add(modifiers + "start");
			setter.ContinueDrag += Add(modifiers + "continue");
			setter.CancelDrag += Add(modifiers + "cancel");
			setter.ChangeFromDrag += Add(modifiers + "from");
			setter.ChangeToDrag += Add(modifiers + "to");
			setter.Drop += Add(modifiers + "drop");
		}

		/// <summary>
		/// Presses at 10,10 and moves to 12,12, about 2.8 away, which is enough to start a drag.
		/// </summary>
		void StartDrag()
		{
			Ui.Down(Control, 10, 10);
			Ui.Move(Control, 12, 12, MouseButtons.Primary);
		}

		[Fact]
		public void ClicksRunOnPressAndTheirUpsOnRelease()
		{
			Router.Click += Add("click");
			Router.ClickUp += Add("clickup");
			Router.MiddleClick += Add("middle");
			Router.RightClick += Add("right");
			Router.RightClickUp += Add("rightup");
			Router.DoubleClick += Add("double");
			Router.Wheel += Add("wheel");
			Router.Control.Click += Add("ctrl-click");
			Router.Control.Shift.Click += Add("ctrl-shift-click");
			Router.Alt.Wheel += Add("alt-wheel");
			Router.Shift.MiddleClickUp += Add("shift-middleup");

			Ui.Down(Control, 1, 1);
			Ui.Up(Control, 1, 1);
			Ui.Click(Control, 1, 1, MouseButtons.Middle);
			Ui.Click(Control, 1, 1, MouseButtons.Alternate);
			var callback = Ui.Callback<Control.ICallback>(Control);
			callback.OnMouseDoubleClick(Control, new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(1, 1)));
			callback.OnMouseWheel(Control, new MouseEventArgs(MouseButtons.None, Keys.None, new Eto.Drawing.PointF(1, 1)));
			Ui.Click(Control, 1, 1, MouseButtons.Primary, Keys.Control);
			Ui.Click(Control, 1, 1, MouseButtons.Primary, Keys.Control | Keys.Shift);
			callback.OnMouseWheel(Control, new MouseEventArgs(MouseButtons.None, Keys.Alt, new Eto.Drawing.PointF(1, 1)));
			Ui.Click(Control, 1, 1, MouseButtons.Middle, Keys.Shift);
			// Each event ran only the binding for its exact modifiers; for example, the plain
			// Click binding did not run for the Control clicks.
			Assert.Equal(new[] { "click", "clickup", "middle", "right", "rightup", "double", "wheel", "ctrl-click", "ctrl-shift-click", "alt-wheel", "shift-middleup" }, Log);
		}

		[Fact]
		public void ADragStartsPastTwoUnitsContinuesAndDrops()
		{
			BindDrag(Router, "");
			Router.ClickUp += Add("clickup");

			Ui.Down(Control, 10, 10);
			// A move of 2 is not yet a drag. The move to 12,12, about 2.8 from the press, starts
			// it.
			Ui.Move(Control, 12, 10, MouseButtons.Primary);
			Assert.Empty(Log);
			Ui.Move(Control, 12, 12, MouseButtons.Primary);
			Ui.Move(Control, 20, 20, MouseButtons.Primary);
			Ui.Up(Control, 20, 20);
			// No clickup follows, because a drag's release is the drop.
			Assert.Equal(new[] { "start", "continue", "drop" }, Log);
		}

		[Fact]
		public void NoDragStartsWithoutAStartDragBinding()
		{
			// Only a Control drag is bound, so a plain press and move stays a click, and its
			// release gives clickup.
			Router.Control.StartDrag += Add("ctrl-start");
			Router.ClickUp += Add("clickup");
			StartDrag();
			Ui.Up(Control, 12, 12);
			Assert.Equal(new[] { "clickup" }, Log);
		}

		[Fact]
		public void EscapeLeavingAndLosingFocusCancelAndSwallowTheRelease()
		{
			BindDrag(Router, "");
			Router.ClickUp += Add("clickup");
			var callback = Ui.Callback<Control.ICallback>(Control);

			StartDrag();
			// Escape cancels the drag, and the move and release that follow add nothing.
			Ui.Key(Control, Keys.Escape);
			Ui.Move(Control, 30, 30, MouseButtons.Primary);
			Ui.Up(Control, 30, 30);

			StartDrag();
			callback.OnMouseLeave(Control, new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(0, 0)));
			Ui.Up(Control, 30, 30);

			StartDrag();
			callback.OnLostFocus(Control, EventArgs.Empty);
			Ui.Up(Control, 30, 30);

			// After three cancels a fresh click works normally and gives clickup.
			Ui.Click(Control, 1, 1);
			Assert.Equal(new[] { "start", "cancel", "start", "cancel", "start", "cancel", "clickup" }, Log);
		}

		[Fact]
		public void ModifierChangesMidDragAreRoutedAndAReleaseUnderOthersCancels()
		{
			BindDrag(Router, "");
			BindDrag(Router.Control, "ctrl-");
			Router.ClickUp += Add("clickup");

			StartDrag();
			// Pressing Control mid-drag leaves the plain set and enters the Control set, where
			// moves continue. Releasing Control comes back to the plain set. Shift has no drag
			// bindings, so releasing under it cancels through the plain set.
			Ui.Key(Control, Keys.Control | Keys.LeftControl);
			Ui.Move(Control, 20, 20, MouseButtons.Primary, Keys.Control);
			Ui.KeyUp(Control, Keys.LeftControl);
			Ui.Key(Control, Keys.Shift | Keys.LeftShift);
			Ui.Up(Control, 20, 20, MouseButtons.Primary, Keys.Shift);
			Assert.Equal(new[] { "start", "from", "ctrl-to", "ctrl-continue", "ctrl-from", "to", "from", "cancel" }, Log);
		}

		[Fact]
		public void DragCancelEndsTheDragQuietly()
		{
			BindDrag(Router, "");
			Router.ClickUp += Add("clickup");
			StartDrag();
			// DragCancel ends the drag without running CancelDrag, and the later release counts as
			// a plain click up.
			Router.DragCancel();
			Ui.Move(Control, 20, 20, MouseButtons.Primary);
			Ui.Up(Control, 20, 20);
			Assert.Equal(new[] { "start", "clickup" }, Log);
		}

		[Fact]
		public void AnActionsExceptionGoesToUnhandledExceptionElseIsRethrown()
		{
			Router.Click += (s, e) => throw new InvalidOperationException("broken");
			// With no UnhandledException handler, the action's exception reaches the caller.
			Assert.Throws<InvalidOperationException>(() => Ui.Down(Control, 1, 1));

			// Once a handler is bound, the exception goes to it as ExceptionObject instead of
			// being thrown.
			Router.UnhandledException += (s, e) => Log.Add(((Exception)e.ExceptionObject).Message);
			Ui.Down(Control, 1, 1);
			Assert.Equal(new[] { "broken" }, Log);
		}
	}
}
