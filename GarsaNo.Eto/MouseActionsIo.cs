/*
 * Offers a fluent way to read and assign lists of mouse actions on a MouseRouter, keyed by held
 * modifier keys plus a MouseButtonEvent. MouseActionsIo pairs a router with a list of MouseAction
 * delegates, and its + and - operators return fresh copies, so a handler can be added with +=.
 * MouseSetter turns each named property into a GetMouse or SetMouse call. The Control, Shift and
 * Alt setters each switch on one flag and hand their modifiers onward, so a chain like
 * Control.Shift.Alt gathers all three.
 */
using System.Collections.Generic;
using GarsaNo;

namespace GarsaNo.Eto
{
	public class MouseActionsIo
	{
		public MouseRouter Router;
		public MouseActionsList Actions;

		public MouseActionsIo(MouseRouter router, MouseActionsList actions)
		{
			Router = router;
			Actions = actions;
		}

		public MouseActionsIo(MouseRouter router, MouseActionsList actions, MouseEventDesc seq)
		{
			Router = router;
			Actions = actions;
		}

		/// <summary>
		/// Copies the current actions into a new list and appends action, leaving io's list
		/// untouched; e.g. [a, b] plus c yields a new io holding [a, b, c] while io still holds [a,
		/// b].
		/// </summary>
		public static MouseActionsIo operator +(MouseActionsIo io, MouseAction action)
		{
			MouseActionsIo newio = new MouseActionsIo(io.Router, new MouseActionsList());
					
			newio.Actions.AddRange(io.Actions);
			newio.Actions.Add(action);
				
			return newio;
		}

		/// <summary>
		/// Works on a copy like +; List.Remove drops only the first entry equal to action, and if
		/// none matches the copy keeps every original entry.
		/// </summary>
		public static MouseActionsIo operator -(MouseActionsIo io, MouseAction action)
		{
			MouseActionsIo newio = new MouseActionsIo(io.Router, new MouseActionsList());
					
			newio.Actions.AddRange(io.Actions);
			newio.Actions.Remove(action);
				
			return newio;
		}
	}

	/// <summary>
	/// Each property below maps a readable name to one MouseButtonEvent, so assigning Click is the
	/// same as calling SetMouse(Left, value).
	/// </summary>
	public abstract class MouseSetter
	{
		public abstract MouseActionsIo GetMouse(MouseButtonEvent mouse);

		public abstract void SetMouse(MouseButtonEvent mouse, MouseActionsIo actions);

		public MouseActionsIo Click
		{
			get { return GetMouse(MouseButtonEvent.Left); }
			set { SetMouse(MouseButtonEvent.Left, value); }
		}

		public MouseActionsIo ClickUp
		{
			get { return GetMouse(MouseButtonEvent.LeftUp); }
			set { SetMouse(MouseButtonEvent.LeftUp, value); }
		}

		public MouseActionsIo MiddleClick
		{
			get { return GetMouse(MouseButtonEvent.Middle); }
			set { SetMouse(MouseButtonEvent.Middle, value); }
		}

		public MouseActionsIo MiddleClickUp
		{
			get { return GetMouse(MouseButtonEvent.MiddleUp); }
			set { SetMouse(MouseButtonEvent.MiddleUp, value); }
		}

		public MouseActionsIo RightClick
		{
			get { return GetMouse(MouseButtonEvent.Right); }
			set { SetMouse(MouseButtonEvent.Right, value); }
		}
		
		public MouseActionsIo RightClickUp
		{
			get { return GetMouse(MouseButtonEvent.RightUp); }
			set { SetMouse(MouseButtonEvent.RightUp, value); }
		}
		
		public MouseActionsIo DoubleClick
		{
			get { return GetMouse(MouseButtonEvent.DoubleClick); }
			set { SetMouse(MouseButtonEvent.DoubleClick, value); }
		}
		
		public MouseActionsIo Wheel
		{
			get { return GetMouse(MouseButtonEvent.Wheel); }
			set { SetMouse(MouseButtonEvent.Wheel, value); }
		}
		
		public MouseActionsIo StartDrag
		{
			get { return GetMouse(MouseButtonEvent.StartDrag); }
			set { SetMouse(MouseButtonEvent.StartDrag, value); }
		}
		
		public MouseActionsIo ContinueDrag
		{
			get { return GetMouse(MouseButtonEvent.ContinueDrag); }
			set { SetMouse(MouseButtonEvent.ContinueDrag, value); }
		}
		
		public MouseActionsIo CancelDrag
		{
			get { return GetMouse(MouseButtonEvent.CancelDrag); }
			set { SetMouse(MouseButtonEvent.CancelDrag, value); }
		}
		
		public MouseActionsIo ChangeFromDrag
		{
			get { return GetMouse(MouseButtonEvent.ChangeFromDrag); }
			set { SetMouse(MouseButtonEvent.ChangeFromDrag, value); }
		}
		
		public MouseActionsIo ChangeToDrag
		{
			get { return GetMouse(MouseButtonEvent.ChangeToDrag); }
			set { SetMouse(MouseButtonEvent.ChangeToDrag, value); }
		}
		
		public MouseActionsIo Drop
		{
			get { return GetMouse(MouseButtonEvent.Drop); }
			set { SetMouse(MouseButtonEvent.Drop, value); }
		}
	}

	public class MouseModifierSetter : MouseSetter
	{
		public MouseRouter Router;
		public KeyModifiers Modifiers;

		public MouseModifierSetter(MouseRouter router)
		{
			Router = router;
			Modifiers = new KeyModifiers();
		}

		public MouseModifierSetter(MouseRouter router, KeyModifiers modifiers)
		{
			Router = router;
			Modifiers = modifiers;
		}

		/// <summary>
		/// LeftUp, MiddleUp and RightUp are looked up through Router.GetUp; every other kind, Wheel
		/// and Drop included, goes through Router.Get, both keyed by the current Modifiers.
		/// </summary>
		public override MouseActionsIo GetMouse(MouseButtonEvent mouseEvent)
		{
			if (mouseEvent == MouseButtonEvent.LeftUp || mouseEvent == MouseButtonEvent.MiddleUp ||
				mouseEvent == MouseButtonEvent.RightUp)
				return Router.GetUp(new MouseEventDesc(Modifiers, mouseEvent));
			else
				return Router.Get(new MouseEventDesc(Modifiers, mouseEvent));
		}

		/// <summary>
		/// Mirrors GetMouse, so a value read for an event is written back through the same router
		/// call.
		/// </summary>
		public override void SetMouse(MouseButtonEvent mouseEvent, MouseActionsIo actions)
		{
			if (mouseEvent == MouseButtonEvent.LeftUp || mouseEvent == MouseButtonEvent.MiddleUp ||
				mouseEvent == MouseButtonEvent.RightUp)
				Router.SetUp(new MouseEventDesc(Modifiers, mouseEvent), actions);
			else
				Router.Set(new MouseEventDesc(Modifiers, mouseEvent), actions);
		}
	}

	/// <summary>
	/// The base constructor stores modifiers first, then Control is set on the stored value; Shift
	/// and Alt pass that value on, so the next setter keeps Control.
	/// </summary>
	public class MouseControlSetter : MouseModifierSetter
	{
		public MouseControlSetter(MouseRouter router, KeyModifiers modifiers)
			: base(router, modifiers)
		{
			Modifiers.Control = true;
		}

		public MouseShiftSetter Shift
		{
			get
			{
				return new MouseShiftSetter(Router, Modifiers);
			}
		}

		public MouseModifierSetter Alt
		{
			get
			{
				return new MouseAltSetter(Router, Modifiers);
			}
		}
	}

	/// <summary>
	/// Adds Shift to whatever the incoming modifiers already carry, e.g. Control when reached from
	/// MouseControlSetter.
	/// </summary>
	public class MouseShiftSetter : MouseModifierSetter
	{
		public MouseShiftSetter(MouseRouter router, KeyModifiers modifiers)
			: base(router, modifiers)
		{
			Modifiers.Shift = true;
		}

		public MouseAltSetter Alt
		{
			get
			{
				return new MouseAltSetter(Router, Modifiers);
			}
		}
	}

	/// <summary>
	/// Sets Alt and exposes no further modifier properties.
	/// </summary>
	public class MouseAltSetter : MouseModifierSetter
	{
		public MouseAltSetter(MouseRouter router, KeyModifiers modifiers)
			: base(router, modifiers)
		{
			Modifiers.Alt = true;
		}
	}
}
