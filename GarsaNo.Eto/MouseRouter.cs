/*
 * Dispatches one Eto control's mouse and key events to handler lists looked up by MouseEventDesc:
 * presses, double clicks, wheel and drag phases use Actions, button releases use UpActions.
 * Dragging is tracked as state: a press records LastClick, motion past MinDragDistance fires
 * StartDrag, later moves fire ContinueDrag, and a release, Escape, focus loss or leaving the
 * control ends it with Drop or CancelDrag. Modifier changes during a drag fire ChangeFromDrag and
 * then ChangeToDrag. Every dispatch loop sends handler exceptions to UnhandledException when
 * subscribed and otherwise rethrows. Get, Set, GetMouse and SetMouse read and replace the tables.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;

namespace GarsaNo.Eto
{
	/// <summary>
	/// Router for mouse events.
	/// 
	/// </summary>
	public class MouseRouter : MouseSetter
	{
		/// <summary>
		/// Maps descriptors to handler lists; lookups use freshly built descriptors, so they depend
		/// on MouseEventDesc value equality.
		/// </summary>
		private class ActionsDict : Dictionary<MouseEventDesc, MouseActionsList>
		{
			/// <summary>
			/// Creates the list on the first action for a descriptor, then appends.
			/// </summary>
			public void AddKeyAction(MouseEventDesc mouseDesc, MouseAction action)
			{
				MouseActionsList actions;
				if (!TryGetValue(mouseDesc, out actions))
				{
					actions = new MouseActionsList();
					this[mouseDesc] = actions;
				}
				actions.Add(action);
			}

			/// <summary>
			/// Removes the key once its list reports empty, so later lookups miss instead of
			/// finding an empty list.
			/// </summary>
			public void RemoveKeyAction(MouseEventDesc mouseDesc, MouseAction action)
			{
				MouseActionsList actions = this[mouseDesc];
				actions.Remove(action);
				if (actions.IsEmpty())
					Remove(mouseDesc);
			}
		}
		/// <summary>
		/// Handlers for presses, double clicks, wheel and every drag phase.
		/// </summary>
		private ActionsDict Actions = new ActionsDict();		// not sequenced like KeyRoutes, as mouse can not chord.  Could be though...
		/// <summary>
		/// Handlers for button releases, consulted only when a release does not end a drag.
		/// </summary>
		private ActionsDict UpActions = new ActionsDict();		// not sequenced like KeyRoutes, as mouse should not chord.

		#region Exceptions
		/// <summary>
		/// When UnhandledException has subscribers, a handler exception is passed on with
		/// IsTerminating false and the remaining handlers still run; with none, the exception is
		/// rethrown out of the Eto event and later handlers are skipped.
		/// </summary>
		public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

		public event UnhandledExceptionEventHandler UnhandledException;
		#endregion
		
		#region KeySetter Fluent API
		/// <summary>
		/// Each access starts a new modifier chain on this router with an empty KeyModifiers.
		/// </summary>
		public MouseControlSetter Control
		{
			get
			{
				return new MouseControlSetter(this, new KeyModifiers());
			}
		}
		public MouseShiftSetter Shift
		{
			get
			{
				return new MouseShiftSetter(this, new KeyModifiers());
			}
		}
		public MouseAltSetter Alt
		{
			get
			{
				return new MouseAltSetter(this, new KeyModifiers());
			}
		}
		#endregion

		/// <summary>
		/// Clears the press point and drag flag without running CancelDrag handlers or setting
		/// CancelledDrag, so the next release still reaches UpActions.
		/// </summary>
		public void DragCancel()
		{
			LastClick.X = -1f;
			LastClick.Y = -1f;
			Dragging = false;
		}

		#region state
		/// <summary>
		/// Buttons believed to be held; the press point is cleared only once all three are false.
		/// </summary>
		private Boolean LastLeft = false;
		private Boolean LastMiddle = false;
		private Boolean LastRight = false;
		/// <summary>
		/// An X of -1 means no press is recorded; IsDown looks at X only.
		/// </summary>
		class LastClickInfo
		{
			public Boolean IsDown { get { return X != -1f; } }
			public float X = -1f;
			public float Y = -1f;
		}
		/// <summary>
		/// Location of the last mouse button that went down..
		/// </summary>
		private LastClickInfo LastClick = new LastClickInfo();
		/// <summary>
		/// Set when a drag is cancelled so the following button release is swallowed instead of
		/// running release handlers.
		/// </summary>
		private Boolean CancelledDrag = false;
		/// <summary>
		/// Motion must exceed this distance, in event-location units, before a drag starts.
		/// </summary>
		private float MinDragDistance = 2.0f;
		/// <summary>
		/// Updated on every move; cancel and modifier-change dispatches use it as their location
		/// because they have no mouse arguments of their own.
		/// </summary>
		private PointF LastLocation;
		private Boolean Dragging = false;
		/// <summary>
		/// Modifiers of the current drag phase, compared against new modifiers to detect a change;
		/// updated only when handlers for the new modifiers exist.
		/// </summary>
		private Keys LastModifiers;
		#endregion
		/// <summary>
		/// Key and focus events are subscribed as well because Escape, modifier changes, focus loss
		/// and leaving the control all affect an active drag.
		/// </summary>
		public MouseRouter(global::Eto.Forms.Control control)
		{
			control.MouseDown += HandleClick;
			control.MouseUp += HandleMouseUp;
			control.MouseMove += HandleMouseMove;
			control.MouseLeave += HandleMouseLeave;
			control.MouseDoubleClick += HandleMouseDoubleClick;
			control.KeyDown += HandleKeyDown;
			control.KeyUp += HandleKeyUp;
			control.MouseWheel += HandleMouseWheel;
			control.LostFocus += HandleLostFocus;
		}

		/// <summary>
		/// Resets all press state; during a drag it fires CancelDrag keyed by LastModifiers, with
		/// synthetic arguments at LastLocation that carry no buttons or modifiers, and sets
		/// CancelledDrag so the next release is swallowed.
		/// </summary>
		private void HandleLostFocus(object sender, EventArgs e)
		{
			LastClick.X = -1f;
			LastClick.Y = -1f;
			LastLeft = false;
			LastMiddle = false;
			LastRight = false;
			if (Dragging)
			{
				Dragging = false;
				CancelledDrag = true;
				MouseActionsList actions;
				MouseEventDesc cancelDesc = new MouseEventDesc();
				cancelDesc.InitModifiers(LastModifiers);
				cancelDesc.CancelDrag = true;
				if (Actions.TryGetValue(cancelDesc, out actions))
				{
					MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, Keys.None, LastLocation, null);
					foreach (MouseAction action in actions)
					{
						try
						{
							action(sender, mevent);
						}
						catch (Exception ex)
						{
							if (UnhandledException != null)
								UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
							else
								throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Button flags accumulate across presses, and the press point is recorded only while none
		/// is recorded, so drag distance is measured from where the first button went down.
		/// Handlers are then found by the full descriptor, e.g. Ctrl with Primary looks up
		/// Ctrl+Left.
		/// </summary>
		protected void HandleClick(object sender, MouseEventArgs e)
		{
			if ((e.Buttons & MouseButtons.Primary) != MouseButtons.None)
				LastLeft = true;
			if ((e.Buttons & MouseButtons.Middle) != MouseButtons.None)
				LastMiddle = true;
			if ((e.Buttons & MouseButtons.Alternate) != MouseButtons.None)
				LastRight = true;
			if (e.Buttons != MouseButtons.None && LastClick.IsDown == false)
			{
				LastClick.X = e.Location.X;
				LastClick.Y = e.Location.Y;
			}
			
			MouseActionsList actions;
			if (Actions.TryGetValue(new MouseEventDesc(e), out actions))
			{
				foreach (MouseAction action in actions)
				{
					try
					{
						action(sender, e);
					}
					catch (Exception ex)
					{
						if (UnhandledException != null)
							UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
						else
							throw;
					}
				}
			}
		}
		/// <summary>
		/// Looked up with modifiers and DoubleLeft only, ignoring which buttons the arguments
		/// report.
		/// </summary>
		protected void HandleMouseDoubleClick(object sender, MouseEventArgs e)
		{
			MouseActionsList actions;
			MouseEventDesc doubleDesc = new MouseEventDesc();
			doubleDesc.InitModifiers(e);
			doubleDesc.DoubleLeft = true;
			if (Actions.TryGetValue(doubleDesc, out actions))
			{
				foreach (MouseAction action in actions)
				{
					try
					{
						action(sender, e);
					}
					catch (Exception ex)
					{
						if (UnhandledException != null)
							UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
						else
							throw;
					}
				}
			}
		}
		/// <summary>
		/// Looked up with modifiers and Wheel only; handlers read any wheel data from the original
		/// arguments.
		/// </summary>
		private void HandleMouseWheel(object sender, MouseEventArgs e)
		{
			MouseActionsList actions;
			MouseEventDesc wheelDesc = new MouseEventDesc();
			wheelDesc.InitModifiers(e);
			wheelDesc.Wheel = true;
			if (Actions.TryGetValue(wheelDesc, out actions))
			{
				foreach (MouseAction action in actions)
				{
					try
					{
						action(sender, e);
					}
					catch (Exception ex)
					{
						if (UnhandledException != null)
							UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
						else
							throw;
					}
				}
			}
		}
		public void HandleMouseMove(object sender, MouseEventArgs e)
		{
			// Stored before the drag check so later cancel and change events have a current
			// position.
			LastLocation = e.Location;
			if (Dragging)
			{
				MouseActionsList actions;
				MouseEventDesc continueDesc = new MouseEventDesc();
				continueDesc.InitModifiers(e);
				continueDesc.ContinueDrag = true;
				// LastModifiers advances only when ContinueDrag handlers exist for the current
				// modifiers.
				if (Actions.TryGetValue(continueDesc, out actions))
				{
					LastModifiers = e.Modifiers;
					foreach (MouseAction action in actions)
					{
						try
						{
							action(sender, e);
						}
						catch (Exception ex)
						{
							if (UnhandledException != null)
								UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
							else
								throw;
						}
					}
				}
			}
			else if (LastClick.IsDown)
			{
				// Euclidean distance from the press point; e.g. press at (10,10) and move to
				// (12,11) gives about 2.24, over 2.0, so a drag may start.
				if (Math.Sqrt(Math.Pow(e.Location.X - LastClick.X, 2) + Math.Pow(e.Location.Y - LastClick.Y, 2)) > MinDragDistance)
				{
					MouseActionsList actions2;
					MouseEventDesc startDesc = new MouseEventDesc();
					startDesc.InitModifiers(e);
					startDesc.StartDrag = true;
					// With no StartDrag handler for these modifiers Dragging stays false, and the
					// test repeats on each later move while the press is recorded.
					if (Actions.TryGetValue(startDesc, out actions2))
					{
						Dragging = true;
						LastModifiers = e.Modifiers;
						foreach (MouseAction action2 in actions2)
						{
							try
							{
								action2(sender, e);
							}
							catch (Exception ex)
							{
								if (UnhandledException != null)
									UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
								else
									throw;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Clears the flags of the buttons reported as released; once none remain held the press is
		/// over and the press point is cleared.
		/// </summary>
		public void HandleMouseUp(object sender, MouseEventArgs e)
		{
			if ((e.Buttons & MouseButtons.Primary) != MouseButtons.None)
				LastLeft = false;
			if ((e.Buttons & MouseButtons.Middle) != MouseButtons.None)
				LastMiddle = false;
			if ((e.Buttons & MouseButtons.Alternate) != MouseButtons.None)
				LastRight = false;
			if (!LastLeft && !LastMiddle && !LastRight)
			{
				LastClick.X = -1f;
				LastClick.Y = -1f;
				if (Dragging)
				{
					Dragging = false;
					// If modifiers changed since the drag phase began, the release counts as a
					// cancel keyed by the old modifiers instead of a drop.
					if (LastModifiers != e.Modifiers)
					{
						MouseActionsList ModActions;
						MouseEventDesc cancelDesc = new MouseEventDesc();
						cancelDesc.InitModifiers(LastModifiers);
						cancelDesc.CancelDrag = true;
						if (Actions.TryGetValue(cancelDesc, out ModActions))
						{
							foreach (MouseAction action in ModActions)
							{
								try
								{
									action(sender, e);
								}
								catch (Exception ex)
								{
									if (UnhandledException != null)
										UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
									else
										throw;
								}
							}
						}
						return;
					}
					// Otherwise Drop fires for the current modifiers; either way a release that
					// ends a drag returns before UpActions is consulted.
					MouseActionsList DropActions;
					MouseEventDesc dropDesc = new MouseEventDesc();
					dropDesc.InitModifiers(e);
					dropDesc.Drop = true;
					if (Actions.TryGetValue(dropDesc, out DropActions))
					{
						foreach (MouseAction action in DropActions)
						{
							try
							{
								action(sender, e);
							}
							catch (Exception ex)
							{
								if (UnhandledException != null)
									UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
								else
									throw;
							}
						}
					}
					return;
				}
			}
					
			// The first release after a cancel by Escape, focus loss or leaving the control is
			// consumed here and the flag reset.
			if (CancelledDrag)
			{
				CancelledDrag = false;
				return;
			}
			MouseActionsList UpCurrent;
			// Release handlers are found by the buttons and modifiers reported in the arguments; a
			// descriptor made from LeftUp sets Left, so it matches arguments whose Buttons include
			// Primary.
			if (UpActions.TryGetValue(new MouseEventDesc(e), out UpCurrent))
			{
				foreach (MouseAction action in UpCurrent)
				{
					try
					{
						action(sender, e);
					}
					catch (Exception ex)
					{
						if (UnhandledException != null)
							UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
						else
							throw;
					}
				}
			}
		}
		/// <summary>
		/// Key presses matter only while a drag is active.
		/// </summary>
		public void HandleKeyDown(object sender, KeyEventArgs e)
		{
			if (Dragging)
			{
				// Escape ends the drag like focus loss, but CancelDrag is keyed by the modifiers
				// in this key event.
				if (e.Key == Keys.Escape)
				{
					LastClick.X = -1f;
					LastClick.Y = -1f;
					Dragging = false;
					CancelledDrag = true;
					MouseActionsList EscActions;
					MouseEventDesc cancelDesc = new MouseEventDesc();
					cancelDesc.InitModifiers(e.Modifiers);
					cancelDesc.CancelDrag = true;
					if (Actions.TryGetValue(cancelDesc, out EscActions))
					{
						MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, Keys.None, LastLocation, null);
						foreach (MouseAction action in EscActions)
						{
							try
							{
								action(sender, mevent);
							}
							catch (Exception ex)
							{
								if (UnhandledException != null)
									UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
								else
									throw;
							}
						}
					}
				}
				else
				{
					// Any other key with changed modifiers fires ChangeFromDrag for the old set,
					// then ChangeToDrag for the new set, with synthetic arguments carrying the new
					// modifiers. LastModifiers advances only if ChangeToDrag handlers exist, so
					// without them each later key reports the change again.
					if (LastModifiers != e.Modifiers)
					{
						MouseActionsList ModActions;
						MouseEventDesc fromDesc = new MouseEventDesc();
						fromDesc.InitModifiers(LastModifiers);
						fromDesc.ChangeFromDrag = true;
						if (Actions.TryGetValue(fromDesc, out ModActions))
						{
							MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, e.Modifiers, LastLocation, null);
							foreach (MouseAction action in ModActions)
							{
								try
								{
									action(sender, mevent);
								}
								catch (Exception ex)
								{
									if (UnhandledException != null)
										UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
									else
										throw;
								}
							}
						}
						MouseEventDesc toDesc = new MouseEventDesc();
						toDesc.InitModifiers(e.Modifiers);
						toDesc.ChangeToDrag = true;
						if (Actions.TryGetValue(toDesc, out ModActions))
						{
							LastModifiers = e.Modifiers;
							MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, e.Modifiers, LastLocation, null);
							foreach (MouseAction action in ModActions)
							{
								try
								{
									action(sender, mevent);
								}
								catch (Exception ex)
								{
									if (UnhandledException != null)
										UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
									else
										throw;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Mirrors the key-down modifier change for a released modifier, but the synthetic
		/// arguments carry Keys.None and LastModifiers is updated after the ChangeToDrag handlers
		/// run rather than before.
		/// </summary>
		public void HandleKeyUp(object sender, KeyEventArgs e)
		{
			if (Dragging)
			{
				if (LastModifiers != e.Modifiers)
				{
					MouseActionsList actions;
					MouseEventDesc fromDesc = new MouseEventDesc();
					fromDesc.InitModifiers(LastModifiers);
					fromDesc.ChangeFromDrag = true;
					if (Actions.TryGetValue(fromDesc, out actions))
					{
						MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, Keys.None, LastLocation, null);
						foreach (MouseAction action in actions)
						{
							try
							{
								action(sender, mevent);
							}
							catch (Exception ex)
							{
								if (UnhandledException != null)
									UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
								else
									throw;

							}
						}
					}
					MouseEventDesc toDesc = new MouseEventDesc();
					toDesc.InitModifiers(e.Modifiers);
					toDesc.ChangeToDrag = true;
					if (Actions.TryGetValue(toDesc, out actions))
					{
						MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, Keys.None, LastLocation, null);
						foreach (MouseAction action in actions)
						{
							try
							{
								action(sender, mevent);
							}
							catch (Exception ex)
							{
								if (UnhandledException != null)
									UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
								else
									throw;

							}
						}
						LastModifiers = e.Modifiers;
					}
				}
			}
		}
		/// <summary>
		/// Same reset as focus loss, except CancelDrag is keyed by the modifiers in the leave event
		/// rather than LastModifiers.
		/// </summary>
		public void HandleMouseLeave(object sender, MouseEventArgs e)
		{
			LastClick.X = -1f;
			LastClick.Y = -1f;
			LastLeft = false;
			LastMiddle = false;
			LastRight = false;
			if (Dragging)
			{
				Dragging = false;
				CancelledDrag = true;
				MouseActionsList actions;
				MouseEventDesc cancelDesc = new MouseEventDesc();
				cancelDesc.InitModifiers(e);
				cancelDesc.CancelDrag = true;
				if (Actions.TryGetValue(cancelDesc, out actions))
				{
					MouseEventArgs mevent = new MouseEventArgs(MouseButtons.None, Keys.None, LastLocation, null);
					foreach (MouseAction action in actions)
					{
						try
						{
							action(sender, mevent);
						}
						catch (Exception ex)
						{
							if (UnhandledException != null)
								UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
							else
								throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the actions for a mouse descritption.
		/// </summary>
		/// <returns>The action.</returns>
		/// <param name="mouseDesc">Mouse desc.</param>
		public MouseActionsIo Get(MouseEventDesc mouseDesc)
		{
			// On a hit the stored list is passed to MouseActionsIo; on a miss a new empty list is
			// passed together with the descriptor.
			MouseActionsList actions;
			if (Actions.TryGetValue(mouseDesc, out actions))
				return new MouseActionsIo(this, actions);
			return new MouseActionsIo(this, new MouseActionsList(), mouseDesc);
		}
		/// <summary>
		/// Same as Get, but reads the release table.
		/// </summary>
		public MouseActionsIo GetUp(MouseEventDesc mouseDesc)
		{
			MouseActionsList actions;
			if (UpActions.TryGetValue(mouseDesc, out actions))
				return new MouseActionsIo(this, actions);
			return new MouseActionsIo(this, new MouseActionsList(), mouseDesc);
		}
		/// <summary>
		/// Sets the actions for a MouseDesc
		/// </summary>
		/// <param name="mouseDesc">Mouse desc.</param>
		/// <param name="io">Actions to set.</param>
		public void Set(MouseEventDesc mouseDesc, MouseActionsIo io)
		{
			// A replacement list shorter than the stored one throws, so Set can add handlers but
			// not remove them; otherwise the table then holds io.Actions.
			MouseActionsList oldActions;
			if (Actions.TryGetValue(mouseDesc, out oldActions))
			{
				if (oldActions.Count > io.Actions.Count)
					throw new NotImplementedException("Can not remove actions yet");
			}
			else
				oldActions = null;
			Actions[mouseDesc] = io.Actions;
		}
		/// <summary>
		/// Same as Set, but writes the release table.
		/// </summary>
		public void SetUp(MouseEventDesc mouseDesc, MouseActionsIo io)
		{
			MouseActionsList oldActions;
			if (UpActions.TryGetValue(mouseDesc, out oldActions))
			{
				if (oldActions.Count > io.Actions.Count)
					throw new NotImplementedException("Can not remove actions yet");
			}
			else
				oldActions = null;
			UpActions[mouseDesc] = io.Actions;
		}
		/// <summary>
		/// Up events go to the release table and all others to Actions, because the descriptor
		/// built from them cannot tell LeftUp from Left.
		/// </summary>
		public override MouseActionsIo GetMouse(MouseButtonEvent mouseEvent)
		{
			if (mouseEvent == MouseButtonEvent.LeftUp || mouseEvent == MouseButtonEvent.MiddleUp || mouseEvent == MouseButtonEvent.RightUp)
				return GetUp(new MouseEventDesc(mouseEvent));
			return Get(new MouseEventDesc(mouseEvent));
		}

		/// <summary>
		/// Routes to the same table GetMouse reads for this event.
		/// </summary>
		public override void SetMouse(MouseButtonEvent mouseEvent, MouseActionsIo actions)
		{
			if (mouseEvent == MouseButtonEvent.LeftUp || mouseEvent == MouseButtonEvent.MiddleUp || mouseEvent == MouseButtonEvent.RightUp)
				SetUp(new MouseEventDesc(mouseEvent), actions);
			else
				Set(new MouseEventDesc(mouseEvent), actions);
		}
	}
}
