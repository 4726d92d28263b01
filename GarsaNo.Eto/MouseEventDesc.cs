/*
 * Describes one mouse input as fourteen boolean flags: three modifiers, three held buttons, and
 * event kinds such as double click, wheel and the drag phases. A descriptor can be built from Eto
 * mouse arguments, from explicit button and modifier values, or from a MouseButtonEvent. Equals
 * and GetHashCode compare every flag, so descriptors built from different sources are equal
 * dictionary keys whenever their flags match. ToString turns the flags into a readable label.
 */
using System;
using Eto.Forms;

namespace GarsaNo.Eto
{
	/// <summary>
	/// A mouse event descripion.
	/// 
	/// Various combinations of modifiers and button positions.
	/// </summary>
	public class MouseEventDesc : Object
	{
		/// <summary>
		/// Modifier flags, set from an Eto Keys mask by InitModifiers or copied from a KeyModifiers
		/// value.
		/// </summary>
		public Boolean Control;
		public Boolean Shift;
		public Boolean Alt;

		/// <summary>
		/// Button flags; several can be true together when built from MouseEventArgs, but a
		/// MouseButtonEvent sets at most one.
		/// </summary>
		public Boolean Left;
		public Boolean Middle;
		public Boolean Right;

		/// <summary>
		/// Event-kind flags; router code sets one of these on a blank descriptor to look up
		/// handlers for that kind.
		/// </summary>
		public Boolean DoubleLeft;
		public Boolean Wheel;

		public Boolean StartDrag;
		public Boolean ContinueDrag;
		public Boolean CancelDrag;
		public Boolean ChangeFromDrag;
		public Boolean ChangeToDrag;
		public Boolean Drop;

		/// <summary>
		/// Buttons are tested bitwise, so Primary plus Alternate held together gives Left and Right
		/// both true, which is a different key from Left alone; all event-kind flags stay false.
		/// </summary>
		public MouseEventDesc(MouseEventArgs e)
		{
			InitModifiers(e);

			Left = (e.Buttons & MouseButtons.Primary) != MouseButtons.None;
			Middle = (e.Buttons & MouseButtons.Middle) != MouseButtons.None;
			Right = (e.Buttons & MouseButtons.Alternate) != MouseButtons.None;
		}
		public void InitModifiers(MouseEventArgs e) { InitModifiers(e.Modifiers); }
		/// <summary>
		/// Each modifier is a bitwise test on the mask, e.g. Control|Shift sets Control and Shift
		/// and leaves Alt false; no other flags are touched.
		/// </summary>
		public void InitModifiers(Keys keys)
		{
			Control = (keys & Keys.Control) != Keys.None;
			Shift = (keys & Keys.Shift) != Keys.None;
			Alt = (keys & Keys.Alt) != Keys.None;
		}
		/// <summary>
		/// With all defaults this is the all-false descriptor that router code fills in before a
		/// lookup.
		/// </summary>
		public MouseEventDesc (Boolean left = false, Boolean middle = false, Boolean right = false,
			Boolean control = false, Boolean shift = false, Boolean alt = false
		)
		{
			Left = left;
			Middle = middle;
			Right = right;
			Control = control;
			Shift = shift;
			Alt = alt;
		}
		/// <summary>
		/// Runs the MouseButtonEvent constructor first, then overwrites the modifiers it cleared.
		/// </summary>
		public MouseEventDesc(KeyModifiers modifiers, MouseButtonEvent mbe) : this(mbe)
		{
			Control = modifiers.Control;
			Shift = modifiers.Shift;
			Alt = modifiers.Alt;
		}
		/// <summary>
		/// Down and up variants map to the same button flag, so a descriptor cannot tell LeftUp
		/// from Left; they are kept apart only by which table the router uses. Values not listed
		/// throw LogicException.
		/// </summary>
		public MouseEventDesc(MouseButtonEvent mbe)
		{
			Control = false;
			Shift = false;
			Alt = false;
			switch (mbe)
			{
				case MouseButtonEvent.Left:
				case MouseButtonEvent.LeftUp:
					Left = true;
					break;
				case MouseButtonEvent.Middle:
				case MouseButtonEvent.MiddleUp:
					Middle = true;
					break;
				case MouseButtonEvent.Right:
				case MouseButtonEvent.RightUp:
					Right = true;
					break;
				case MouseButtonEvent.DoubleClick:
					DoubleLeft = true;
					break;
				case MouseButtonEvent.Wheel:
					Wheel = true;
					break;
				case MouseButtonEvent.StartDrag:
					StartDrag = true;
					break;
				case MouseButtonEvent.ContinueDrag:
					ContinueDrag = true;
					break;
				case MouseButtonEvent.CancelDrag:
					CancelDrag = true;
					break;
				case MouseButtonEvent.ChangeFromDrag:
					ChangeFromDrag = true;
					break;
				case MouseButtonEvent.ChangeToDrag:
					ChangeToDrag = true;
					break;
				case MouseButtonEvent.Drop:
					Drop = true;
					break;
				default:
					throw new LogicException ("Invalid MouseButtonEvent");
			}
		}
		#region Dictionary equality
		/// <summary>
		/// Null or any object that is not a MouseEventDesc compares unequal.
		/// </summary>
		public override bool Equals (Object other)
		{
			MouseEventDesc otherDesc = other as MouseEventDesc;
			if (otherDesc == null)
				return false;
			return Control == otherDesc.Control && Shift == otherDesc.Shift && Alt == otherDesc.Alt
		  	 	&& Left == otherDesc.Left && Middle == otherDesc.Middle && Right == otherDesc.Right
		   		&& DoubleLeft == otherDesc.DoubleLeft && Wheel == otherDesc.Wheel
				&& StartDrag == otherDesc.StartDrag && ContinueDrag == otherDesc.ContinueDrag && CancelDrag == otherDesc.CancelDrag
				&& ChangeFromDrag == otherDesc.ChangeFromDrag && ChangeToDrag == otherDesc.ChangeToDrag
				&& Drop == otherDesc.Drop;
		}
		/// <summary>
		/// Each flag owns its own bit, so the hash encodes the whole flag set and equal descriptors
		/// hash alike; e.g. Ctrl with Left gives 0x1 | 0x8 = 9.
		/// </summary>
		public override int GetHashCode ()
		{
			return (Control ? 0x0000001 : 0)
				 | (Shift ?   0x0000002 : 0)
				 | (Alt ?     0x0000004 : 0)
				 | (Left ?    0x0000008 : 0)
				 | (Middle ?  0x0000010 : 0)
				 | (Right ?   0x0000020 : 0)
				 | (DoubleLeft ? 0x0000040 : 0)
				 | (Wheel ? 0x0000080 : 0)
				 | (StartDrag ? 0x0000100 : 0)
				 | (ContinueDrag ? 0x0000200 : 0)
				 | (CancelDrag ? 0x0000400 : 0)
				 | (ChangeFromDrag ? 0x0000800 : 0)
				 | (ChangeToDrag ? 0x0001000 : 0)
				 | (Drop ? 0x0002000 : 0)
				;
		}
		#endregion
		/// <summary>
		/// Modifiers form a prefix; the first set event-kind flag in the order below ends the
		/// label, otherwise buttons are joined as Left, Middle, Right. E.g. Shift with Left and
		/// Right gives "Shift+Left+Right"; a descriptor with no flags gives an empty string.
		/// </summary>
		public override string ToString ()
		{
			String desc = "";

			if (Control)
				desc += "Ctrl+";
			if (Shift)
				desc += "Shift+";
			if (Alt)
				desc += "Alt+";
			if (DoubleLeft)
				return desc + "DoubleClick";
			if (Wheel)
				return desc + "Wheel";
			if (StartDrag)
				return desc + "StartDrag";
			if (ContinueDrag)
				return desc + "ContinueDrag";
			if (CancelDrag)
				return desc + "CancelDrag";
			if (ChangeFromDrag)
				return desc + "ChangeFromDrag";
			if (ChangeToDrag)
				return desc + "ChangeToDrag";
			if (Drop)
				return desc + "Drop";
			if (Left)
			{
				if (Middle)
				{
					if (Right)
						return desc + "Left+Middle+Right";
					return desc + "Left+Middle";
				}
				if (Right)
					return desc + "Left+Right";
				return desc + "Left";
			}
			if (Middle)
			{
				if (Right)
					return desc + "Middle+Right";
				return desc + "Middle";
			}
			if (Right)
				return desc + "Right";
			return desc;
		}
	}
}
