/*
 * Shows one focus node of a Network as an interactive Eto drawable, with its descendants in
 * columns to the right and its ancestors in columns to the left. The user edits, links, reorders
 * and reparents nodes through keys, dialogs and drag and drop. Layout rebuilds the ViewInfos list
 * from FocusNode, LayoutColumn sizes and stacks each column, and HandlePaint draws lines, boxes
 * and drag feedback from that list. Edit methods call SaveState to push a serialized snapshot,
 * then change the Network and call Layout. Back and BackPos hold the focus history as node ids,
 * which UpdateNetwork prunes and SetNetwork resets.
 */
using System;
using GarsaNo;
using GarsaNo.Eto;
using Newtonsoft.Json;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace Sia
{
	/// <summary>
	/// Holds the view state (ViewInfos, FocusNode, Selected and the drag fields) and rebuilds it
	/// from Network on each Layout; hit testing, keys and painting work only from the ViewInfos
	/// made by the most recent Layout.
	/// </summary>
	class Canvas : Drawable
	{
		/// <summary>
		/// Undo, Redo and UnhandledException replace this with a new Network read from a byte
		/// snapshot, so node objects taken from the earlier instance belong to that old instance
		/// afterwards.
		/// </summary>
		public Network Network { get; private set; }

		/// <summary>
		/// Filled by Layout in this order: the focus entry, then each descendant column, then each
		/// ancestor column. TryFindPart walks it in the same order and returns the first hit.
		/// </summary>
		List<ViewInfo> ViewInfos = new List<ViewInfo>();

		/// <summary>
		/// The node drawn at the centre. Layout reads it on every call and SaveState reads
		/// FocusNode.Id, so both need it set; SetNetwork sets it before any handler is attached.
		/// </summary>
		Node FocusNode;

		/// <summary>
		/// Layout stops adding columns on a side once LayoutColumn has scaled the font below this
		/// size.
		/// </summary>
		float MinFontSize = 6;

		Color TheBackgroundColor = SystemColors.WindowBackground;

		/// <summary>
		/// Gap between a box and its selection rectangle; HandleStartDrag also uses it to size and
		/// pad the drag bitmap.
		/// </summary>
		float SelectedBoxPadding = 2;
		Pen SelectedBoxPen = new Pen(SystemColors.Highlight, 2);
		Pen SelectedLinePen = new Pen(SystemColors.Highlight, 2);

		/// <summary>
		/// ControlText at half opacity, used for every connecting line and stub.
		/// </summary>
		Color LineColor = new Color(SystemColors.ControlText, 0.5f);

		Color ForegroundColor = SystemColors.ControlText;

		/// <summary>
		/// Horizontal gap added between neighbouring columns, on both sides of the focus box.
		/// </summary>
		public const float MinColumnGap = 50;
		public const float LineGap = 4.0f;

		public const float LineSelectDistance = 5;

		/// <summary>
		/// Stubs are short lines at a box edge for links that were not laid out; they extend
		/// StubXSize sideways and fan over plus or minus StubYSize vertically.
		/// </summary>
		public const float StubXSize = 5;
		public const float StubYSize = 5;

		/// <summary>
		/// Opaque blue, the colour given to link entries (ViewInfos made from a link triple with no
		/// node).
		/// </summary>
		public static Color WithColor = new Color(0, 0, 1, 1);

		/// <summary>
		/// Drawn beside the cursor while a line drag holds Control, meaning the drop adds the new
		/// link without removing the old one.
		/// </summary>
		Image CopyIndicator = Bitmap.FromResource("Sia.Embedded.CopyIndicator.png");

		/// <summary>
		/// Shown in italics in place of empty content, so an empty node still has a visible,
		/// clickable box.
		/// </summary>
		readonly string EmptyStringWord = "empty";

		#region Back/Forward

		/// <summary>
		/// Focus history as node ids. BackPos indexes the current entry; SetNetwork sets it to -1
		/// until its own SetFocus call runs.
		/// </summary>
		List<int> Back = new List<int>();
		int BackPos = -1;

		#endregion

		#region Undo/Redo

		/// <summary>
		/// One snapshot taken just before an edit: Name labels the edit for the menu, File is the
		/// whole network written by Network.Write, and FocusNodeId is the focus at that moment.
		/// </summary>
		class UndoState
		{
			public string Name;
			public byte[] File;
			public int FocusNodeId;
		}

		/// <summary>
		/// UndoStates[k] holds the network as it was before edit k. UndoStatesPos is the newest
		/// snapshot not yet undone, and -1 means there is nothing to undo.
		/// </summary>
		List<UndoState> UndoStates = new List<UndoState>();

		int UndoStatesPos = -1;

		/// <summary>
		/// Holds the network as it stood after the newest edit. Undo fills it when leaving the top
		/// of the stack, because no later snapshot exists to redo into.
		/// </summary>
		UndoState LastRedo = new UndoState();

		#endregion

		/// <summary>
		/// On GTK the colours are fixed to black on white with a blue selection instead of the
		/// system colours. SetNetwork runs before any handler is attached, so FocusNode and the
		/// history are set before the first key, mouse or paint event is handled.
		/// </summary>
		public Canvas(Network network)
		{
			if (Platform.IsGtk)
			{
				SelectedBoxPen = new Pen(Colors.Blue, 2);
				SelectedLinePen = new Pen(Colors.Blue, 2);

				ForegroundColor = Colors.Black;

				LineColor = new Color(Colors.Black, 0.5f);

				TheBackgroundColor = Colors.White;
			}

			SetNetwork(network);

			BackgroundColor = SystemColors.WindowBackground;

			CanFocus = true;

			// The key handlers act on Selected, the part under the mouse, not on FocusNode, and
			// each one does nothing while nothing is hovered.
			KeyDownHandlers = new KeyDownRouter(this);

			KeyDownHandlers.F5 += delegate { Layout(); };
			KeyDownHandlers.Space += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				NewChildNode(Selected.ViewInfo, e);
			};
			KeyDownHandlers.Enter += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				NewLink(Selected.ViewInfo, e);
			};

			KeyDownHandlers.Backspace += delegate (object s, KeyEventArgs e) { GoBack(); };
			KeyDownHandlers.Shift.Backspace += delegate (object s, KeyEventArgs e) { GoForward(); };

			KeyDownHandlers.F2 += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				// F2 on a box edits the node or, for a link entry, its with-node; F2 on a line
				// edits the whole link through the link dialog.
				if (Selected.ThePart == ViewInfoPart.Part.Body)
				{
					if (Selected.ViewInfo.IsNode)
					{
						EditNode(Selected.ViewInfo, e);
					}
					else
					{
						EditWithNode(Selected.ViewInfo, e);
					}
				}
				else
				{
					EditLink(Selected.ViewInfo, e);
				}
			};
			KeyDownHandlers.Delete += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				if (Selected.ViewInfo.IsNode)
				{
					DeleteNode(Selected.ViewInfo, e);
				}
				else
				{
					DeleteWithNode(Selected.ViewInfo, e);
				}
			};

			KeyDownHandlers.Control.X += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				CutNode(Selected.ViewInfo, e);
			};
			KeyDownHandlers.Control.C += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				if (Selected.ViewInfo.IsNode)
				{
					CopyNode(Selected.ViewInfo, e);
				}
				else
				{
					CopyWithNode(Selected.ViewInfo, e);
				}
			};
			KeyDownHandlers.Control.V += delegate (object s, KeyEventArgs e)
			{
				if (Selected == null)
					return;
				PasteNode(Selected.ViewInfo, e);
			};

			// An exception thrown inside a key or mouse handler goes to UnhandledException, which
			// rolls the network back to the state saved by the last Layout.
			KeyDownHandlers.UnhandledException += new KeyRouter.UnhandledExceptionEventHandler(UnhandledException);

			MouseHandlers = new MouseRouter(this);

			MouseHandlers.ClickUp += HandleClick;
			MouseHandlers.RightClick += HandleRightClick;

			MouseHandlers.StartDrag += HandleStartDrag;
			// Plain and Control drags share one set of handlers; where Control matters (copying a
			// dragged line) the handlers read it from the event modifiers.
			MouseHandlers.Control.StartDrag += HandleStartDrag;

			MouseHandlers.ContinueDrag += HandleContinueDrag;
			MouseHandlers.Control.ContinueDrag += HandleContinueDrag;

			MouseHandlers.ChangeToDrag += HandleChangeToDrag;
			MouseHandlers.Control.ChangeToDrag += HandleChangeToDrag;

			MouseHandlers.CancelDrag += HandleCancelDrag;
			MouseHandlers.Control.CancelDrag += HandleCancelDrag;

			MouseHandlers.Drop += HandleDrop;
			MouseHandlers.Control.Drop += HandleDrop;

			MouseHandlers.UnhandledException += new MouseRouter.UnhandledExceptionEventHandler(UnhandledException);

			Paint += HandlePaint;

			MouseMove += HandleMouseMove;

			MouseLeave += HandleMouseLeave;

			SizeChanged += new EventHandler<EventArgs>(HandleSizeChanged);
		}

		#region Print

		/// <summary>
		/// Only the orientation round-trips through the dialog, and it is stored back only when the
		/// dialog was confirmed.
		/// </summary>
		internal void PageSetup()
		{
			var dialog = new PageSetupDialog();
			dialog.Orientation = Config.PrintSettings.Orientation;
			dialog.ShowModal();
			if (!dialog.Oked)
				return;
			Config.PrintSettings.Orientation = dialog.Orientation;
		}

		/// <summary>
		/// The page handler lays out for the paper size, paints that layout onto the printer
		/// graphics, then lays out again for ClientSize so the screen returns to its own layout.
		/// PageCount is fixed at one.
		/// </summary>
		internal void Print()
		{
			var pd = new PrintDocument();
			pd.PrintSettings = Config.PrintSettings;
			pd.PrintPage += delegate (object s, PrintPageEventArgs e)
			{
				var graphics = e.Graphics;
				var size = new Size((int) e.PageSize.Width, (int) e.PageSize.Height);
				Layout(size);
				HandlePaint(graphics, size);
				Layout();
			};
			pd.PageCount = 1;
			new PrintDialog().ShowDialog(this, pd);
		}

		#endregion

		#region Drag and Drop

		/// <summary>
		/// Starts a box drag or a line drag from the part under the cursor. The focus box and empty
		/// space cancel the drag. A box drag renders the box into DragBitmap and clears the
		/// selection; a line drag stores the fixed end of the line in LineStartPos.
		/// </summary>
		void HandleStartDrag(object sender, MouseEventArgs e)
		{
			ViewInfoPart part;
			if (TryFindPart(e.Location, out part))
			{
				if (part.ThePart == ViewInfoPart.Part.Body)
				{
					if (part.ViewInfo.TheSide == ViewInfo.Side.Focus)
					{
						MouseHandlers.DragCancel();
						return;
					}

					DragVi = part.ViewInfo;

					// The bitmap holds the box plus padding and pen width on each side, rounded to
					// whole pixels: a 40 by 16 box with padding 2 and pen 2 gives 48 by 24.
					var theSize = new Size(
						(int) (part.ViewInfo.Size.Width + SelectedBoxPadding * 2 + SelectedBoxPen.Thickness * 2 + 0.5f),
						(int) (part.ViewInfo.Size.Height + SelectedBoxPadding * 2 + SelectedBoxPen.Thickness * 2 + 0.5)
						);
					DragBitmap = new Bitmap(theSize, PixelFormat.Format32bppRgba);
					using (var graphics = new Graphics(DragBitmap))
					{
						graphics.Clear(Colors.White);
						graphics.FillRectangle(part.ViewInfo.BackgroundColor,
							SelectedBoxPen.Thickness,
							SelectedBoxPen.Thickness,
							theSize.Width - SelectedBoxPen.Thickness * 2,
							theSize.Height - SelectedBoxPen.Thickness * 2
							);
						graphics.DrawRectangle(SelectedBoxPen,
							SelectedBoxPen.Thickness,
							SelectedBoxPen.Thickness,
							theSize.Width - SelectedBoxPen.Thickness * 2,
							theSize.Height - SelectedBoxPen.Thickness * 2
							);
						// Same empty-content substitution as HandlePaint, so the dragged image
						// matches the box drawn on the canvas.
						string text = part.ViewInfo.WrappedContent;
						var font = part.ViewInfo.Font;
						if (text == "")
						{
							text = EmptyStringWord;
							font = new Font(font.Family, font.Size, FontStyle.Italic, FontDecoration.None);
						}
						graphics.DrawText(font, part.ViewInfo.Color,
							new PointF(SelectedBoxPadding + SelectedBoxPen.Thickness, SelectedBoxPadding + SelectedBoxPen.Thickness),
							text);
						// Offset of the grab point inside the box, so the box keeps its place
						// under the cursor instead of jumping to its top-left corner.
						DragOffset.X = (int) (e.Location.X - part.ViewInfo.Pos.X);
						DragOffset.Y = (int) (e.Location.Y - part.ViewInfo.Pos.Y);
						DragLocation = e.Location;
						Invalidate();
					}
					Selected = null;
				}
				else
				{
					// Line between two node boxes: Proportion above or below 0.5 decides which end
					// stays anchored in LineStartPos, and LineDragEndParentChanging is true when
					// the moving end is the parent end.
					if (part.ViewInfo.IsNode && part.ViewInfo.Back.IsNode)
					{
						DragLineVi = part.ViewInfo;

						if (part.ViewInfo.TheSide == ViewInfo.Side.Ancestor)
						{
							if (part.Proportion > 0.5)
							{
								LineDragEndParentChanging  = false;
								LineStartPos = part.ViewInfo.LineToChildPos;
							}
							else
							{
								LineDragEndParentChanging = true;
								LineStartPos = part.ViewInfo.Back.LineToParentPos;
							}
						}
						else
						{
							if (part.Proportion > 0.5)
							{
								LineDragEndParentChanging = true;
								LineStartPos = part.ViewInfo.LineToParentPos;
							}
							else
							{
								LineDragEndParentChanging = false;
								LineStartPos = part.ViewInfo.Back.LineToChildPos;
							}
						}
					}
					else if (part.ViewInfo.IsNode)
					{
						DragLineVi = part.ViewInfo;

						if (part.ViewInfo.TheSide == ViewInfo.Side.Ancestor)
						{
							LineStartPos = part.ViewInfo.Back.LineToParentPos;
						}
						else
						{
							LineStartPos = part.ViewInfo.Back.LineToChildPos;
						}
					}
					else
					{
						DragLineVi = part.ViewInfo;

						if (part.ViewInfo.TheSide == ViewInfo.Side.Ancestor)
						{
							LineStartPos = part.ViewInfo.LineToChildPos;
						}
						else
						{
							LineStartPos = part.ViewInfo.LineToParentPos;
						}
					}
				}
			}
			else
			{
				MouseHandlers.DragCancel();
			}
		}

		#endregion


		/// <summary>
		/// The snapshot is taken first so the collection can be undone.
		/// </summary>
		public void GarbageColect()
		{
			SaveState("Garbage Collect");
			Network.GarbageCollect();
			Layout();
		}

		#region Find

		/// <summary>
		/// The search text and case setting are kept in Config for the next search, and are written
		/// back only when the dialog was confirmed.
		/// </summary>
		internal void Find()
		{
			var findDialog = new FindDialog();
			findDialog.Text = Config.Find.Text;
			findDialog.CaseSensitive = Config.Find.CaseSensitive;
			findDialog.ShowModal();
			if (!findDialog.Oked)
				return;

			Config.Find.Text = findDialog.Text;
			Config.Find.CaseSensitive = findDialog.CaseSensitive;

			FindNext(true);
		}

		/// <summary>
		/// Searches node contents with Config.Find.Regex, starting after FocusNode in GetNodes
		/// order, wrapping to the start and ending at the focus node itself. With five nodes and
		/// focus at index 3 the order is 4, 0, 1, 2, 3. Throws LogicException if FocusNode is not
		/// in the list, and shows the not-found message only when showError is true, as it is when
		/// called from Find.
		/// </summary>
		public void FindNext(bool showError = false)
		{
			var nodes = Network.GetNodes().ToList();
			int focusIndex = -1;

			for(int i=0; i<nodes.Count; i++)
			{
				if (nodes[i] == FocusNode)
				{
					focusIndex = i;
					break;
				}
			}

			if (focusIndex == -1)
				throw new LogicException("Can not find focus node in Find()");

			var pos = focusIndex + 1;
			var regex = Config.Find.Regex;

			while(pos < nodes.Count)
			{
				if (regex.Match(nodes[pos].Content).Success)
				{
					SetFocus(nodes[pos]);
					return;
				}
				pos++;
			}

			pos = 0;
			while (pos <= focusIndex)
			{
				if (regex.Match(nodes[pos].Content).Success)
				{
					SetFocus(nodes[pos]);
					return;
				}
				pos++;
			}

			if (showError)
				MessageBox.Show("Text '" + Config.Find.Text + "' not found", "Find");
		}

		/// <summary>
		/// Mirror of FindNext running backwards: with five nodes and focus at index 3 it checks 2,
		/// 1, 0, 4, 3. When nothing matches it returns without a message.
		/// </summary>
		internal void FindPrevious()
		{
			var nodes = Network.GetNodes().ToList();
			int focusIndex = -1;

			for (int i = 0; i < nodes.Count; i++)
			{
				if (nodes[i] == FocusNode)
				{
					focusIndex = i;
					break;
				}
			}

			if (focusIndex == -1)
				throw new LogicException("Can not find focus node in Find()");

			var pos = focusIndex - 1;
			var regex = Config.Find.Regex;

			while (pos >= 0)
			{
				if (regex.Match(nodes[pos].Content).Success)
				{
					SetFocus(nodes[pos]);
					return;
				}
				pos--;
			}

			pos = nodes.Count - 1;
			while (pos >= focusIndex)
			{
				if (regex.Match(nodes[pos].Content).Success)
				{
					SetFocus(nodes[pos]);
					return;
				}
				pos--;
			}
		}

		#endregion

		/// <summary>
		/// Parent, with-node and child are each either an existing node chosen in the dialog or a
		/// new node made from the typed text; the dialog opens with the hovered entry's node as
		/// parent. Cancel returns before SaveState, so no undo entry is pushed.
		/// </summary>
		internal void NewLink(ViewInfo viewInfo, System.EventArgs ce)
		{
			var linkDialog = new LinkDialog(Network, null);
			linkDialog.SelectedParent = viewInfo.GetNode;
			linkDialog.ShowModal();
			if (!linkDialog.OKed)
				return;
			SaveState("New Link");

			var parent = linkDialog.IsParentSelected ? linkDialog.SelectedParent : Network.NewNode(linkDialog.ParentText);
			var with = linkDialog.IsWithSelected ? linkDialog.SelectedWith : Network.NewNode(linkDialog.WithText);
			var child = linkDialog.IsChildSelected ? linkDialog.SelectedChild : Network.NewNode(linkDialog.ChildText);
			parent.AddChild(with, child);
			Layout();
		}

		public void SortChildren(ViewInfo vi, System.EventArgs e)
		{
			// Link entries have no node to sort, so they are ignored without an undo entry.
			if (!vi.IsNode)
				return;

			SaveState("Sort Children");
			vi.Node.SortChildren();
			Layout();
		}

		#region Dragging a link or Node

		/// <summary>
		/// Drag state: DragBitmap with DragVi for a box drag, DragLineVi with LineStartPos for a
		/// line drag. Layout and HandleCancelDrag both clear these, so any Layout during a drag
		/// ends it.
		/// </summary>
		private Bitmap DragBitmap;
		private PointF DragLocation;
		private PointF DragOffset;
		private ViewInfo DragLineVi;
		private PointF LineStartPos;

		/// <summary>
		/// True when the end of the line that follows the cursor is the parent end, false when it
		/// is the child end; HandleDrop reads it to decide which side to rewire.
		/// </summary>
		private bool LineDragEndParentChanging;
		private Image ModifierIndicator;

		/// <summary>
		/// A sibling box counts as a drop target only in its middle half; a drop in its top or
		/// bottom quarter counts as an insertion gap for reordering.
		/// </summary>
		private const float TopPorition = 0.25f;
		private const float BottomPorition = 0.75f;

		/// <summary>
		/// A dragged box follows the cursor less DragOffset; a dragged line needs only
		/// DragLocation, which HandlePaint uses as its loose end, and the copy indicator tracks
		/// Control.
		/// </summary>
		private void HandleContinueDrag(object sender, MouseEventArgs e)
		{
			DragLocation = e.Location;
			if (DragVi != null)
			{
				DragVi.Pos = e.Location - DragOffset;
			}
			else if(DragLineVi != null)
			{
				if (e.Modifiers.HasFlag(Keys.Control))
				{
					ModifierIndicator = CopyIndicator;
				}
				else
				{
					ModifierIndicator = null;
				}
			}
			Invalidate();
		}

		/// <summary>
		/// Refreshes the copy indicator for a line drag from the modifiers the router reports; a
		/// box drag has no indicator.
		/// </summary>
		private void HandleChangeToDrag(object sender, MouseEventArgs e)
		{
			if (DragLineVi != null)
			{
				if (e.Modifiers.HasFlag(Keys.Control))
				{
					ModifierIndicator = CopyIndicator;
				}
				else
				{
					ModifierIndicator = null;
				}
				Invalidate();
			}
		}

		/// <summary>
		/// The Layout call puts the dragged box back at its computed place, because
		/// HandleContinueDrag moved DragVi.Pos directly.
		/// </summary>
		private void HandleCancelDrag(object sender, MouseEventArgs e)
		{
			DragBitmap = null;
			DragVi = null;
			DragLineVi = null;
			Layout();
		}

		/// <summary>
		/// A box dropped on a node body reparents the dragged entry; anywhere else it may reorder
		/// it among its siblings. A line dropped on a box body rewires the link, keeping the old
		/// link when Control is held. Every path ends in HandleCancelDrag, which clears the drag
		/// and lays out.
		/// </summary>
		private void HandleDrop(object sender, MouseEventArgs e)
		{
			if (DragVi != null)
			{
				var location = e.Location;

				ViewInfoPart hoverPart;
				bool foundPart = TryFindPart(e.Location, out hoverPart, DragVi);

				if (foundPart)
				{
					// Over a descendant sibling only the middle half counts: for a box at Y 100 of
					// height 20, a drop at Y 105 to 115 targets it, while Y 103 or 117 falls
					// through to reordering.
					if (hoverPart.ViewInfo.Back == DragVi.Back && hoverPart.ViewInfo.TheSide == ViewInfo.Side.Descendant)
					{
						if (location.Y < hoverPart.ViewInfo.Pos.Y + hoverPart.ViewInfo.Size.Height * TopPorition
							|| location.Y > hoverPart.ViewInfo.Pos.Y + hoverPart.ViewInfo.Size.Height * BottomPorition)
						{
							foundPart = false;
						}
					}
				}

				if (foundPart)
				{
					if (hoverPart.ThePart == ViewInfoPart.Part.Body)
					{
						if (hoverPart.ViewInfo.IsNode)
						{
							// SET PARENT
							if (DragVi.IsNode)
							{
								SaveState("Drag Node");
								// The old triple is removed from its child first, then the node is
								// added under the target with the with-node that Network.GetNode
								// returns for an empty string, whatever with-node it had before.
								DragVi.Triple.Child.RemoveParent(DragVi.Triple);
								var is_node = Network.GetNode("");
								hoverPart.ViewInfo.Node.AddChild(is_node, DragVi.Node);
								Layout();
							}
							else // is link
							{
								// A dragged link entry keeps its with-node and child and only gets
								// the target as its new parent.
								SaveState("Drag Node");
								DragVi.Triple.Child.RemoveParent(DragVi.Triple);
								hoverPart.ViewInfo.Node.AddChild(DragVi.Triple.With, DragVi.Triple.Child);
								Layout();
							}
						}
					}
				}
				else // didn't find link to modify, so reorder it if in right spot
				{
					// No target: scan the entries that share the dragged entry's Back and side,
					// tracking the topmost, the bottommost and the column's outer edge x, and look
					// for a gap between a sibling and its Next.
					var x = -1.0f;
					ViewInfo topViewInfo = null;
					ViewInfo bottomViewInfo = null;

					bool changeOk = false;
					foreach (var vi in ViewInfos)
					{
						if (vi == DragVi) continue;
						if (vi.Back != DragVi.Back) continue;
						if (vi.TheSide != DragVi.TheSide) continue;

						if (topViewInfo == null || vi.Pos.Y < topViewInfo.Pos.Y)
						{
							topViewInfo = vi;
						}
						if (bottomViewInfo == null || vi.Pos.Y > bottomViewInfo.Pos.Y)
						{
							bottomViewInfo = vi;
						}

						x = DragVi.TheSide == ViewInfo.Side.Descendant ? vi.Pos.X : vi.Pos.X + vi.Size.Width;

						// A gap is the space from the bottom quarter of vi to the top quarter of
						// vi.Next, with the dragged box overlapping vi horizontally. With vi at Y
						// 100 height 20 and Next at Y 140 height 20, the drop Y must lie between
						// 115 and 145.
						if (vi.Next != null
							&& location.X - DragOffset.X + DragVi.Size.Width > vi.Pos.X
							&& location.X - DragOffset.X < vi.Pos.X + Math.Max(vi.Size.Width, vi.Next.Size.Width)
							&& location.Y > vi.Pos.Y + vi.Size.Height * BottomPorition
							&& location.Y < vi.Next.Pos.Y + vi.Next.Size.Height * TopPorition
							)
						{
							// The entry moves to just after vi: if vi sits at index 2, newPos is
							// 3, and SetChildPos or SetParentPos receives the old index and that
							// new one.
							var pos = DragVi.TheSide == ViewInfo.Side.Descendant ? DragVi.Back.Node.GetChildIndex(DragVi.Triple) : DragVi.Back.Node.GetParentIndex(DragVi.Triple);
							var newPos = (DragVi.TheSide == ViewInfo.Side.Descendant ? DragVi.Back.Node.GetChildIndex(vi.Triple) : DragVi.Back.Node.GetParentIndex(vi.Triple)) + 1;
							if (DragVi.TheSide == ViewInfo.Side.Descendant)
							{
								SaveState("Change Child Order");
								DragVi.Back.Node.SetChildPos(pos, newPos);
							}
							else
							{
								SaveState("Change Parent Order");
								DragVi.Back.Node.SetParentPos(pos, newPos);
							}
							changeOk = true;
							break;
						}
					}

					// No gap matched but siblings exist (x was set): a drop at or above the top
					// sibling, at or below the bottom one, or outside the column's outer edge
					// moves the entry to the first or last place.
					if(!changeOk && x != -1)
					{
						if (topViewInfo != null
							&& location.Y < topViewInfo.Pos.Y + topViewInfo.Size.Height
							|| bottomViewInfo != null
							&& location.Y > bottomViewInfo.Pos.Y
							||
							DragVi.TheSide == ViewInfo.Side.Descendant
							&& location.X - DragOffset.X + DragVi.Size.Width < x
							||
							DragVi.TheSide == ViewInfo.Side.Ancestor
							&& location.X - DragOffset.X > x
							)
						{
							var pos = DragVi.TheSide == ViewInfo.Side.Descendant ? DragVi.Back.Node.GetChildIndex(DragVi.Triple) : DragVi.Back.Node.GetParentIndex(DragVi.Triple);

							bool moveToTop;

							// Outside the column's edge, the back entry's forward line point
							// divides first from last; otherwise the top sibling's bottom edge
							// does.
							if (
								DragVi.TheSide == ViewInfo.Side.Descendant
							&& location.X - DragOffset.X + DragVi.Size.Width < x
							||
							DragVi.TheSide == ViewInfo.Side.Ancestor
							&& location.X - DragOffset.X > x
							)
							{
								moveToTop = location.Y < DragVi.Back.GetForwardLinePos(ViewInfo.Side.Descendant).Y;
							}
							else
							{
								moveToTop = location.Y < topViewInfo.Pos.Y + topViewInfo.Size.Height;
							}

							if (moveToTop)
							{
								if (DragVi.TheSide == ViewInfo.Side.Descendant)
								{
									SaveState("Change Child Order");
									DragVi.Back.Node.SetChildPos(pos, 0);
								}
								else
								{
									SaveState("Change Parent Order");
									DragVi.Back.Node.SetParentPos(pos, 0);
								}
							}
							else
							{
								if (DragVi.TheSide == ViewInfo.Side.Descendant)
								{
									SaveState("Change Child Order");
									// NumChildren or NumParents as the target index puts the entry
									// last.
									DragVi.Back.Node.SetChildPos(pos, DragVi.Back.Node.NumChildren);
								}
								else
								{
									SaveState("Change Parent Order");
									DragVi.Back.Node.SetParentPos(pos, DragVi.Back.Node.NumParents);
								}
							}
						}
					}
				}
				// Every box drop, whether it changed anything or not, clears the drag state and
				// lays out again.
				HandleCancelDrag(sender, e);
			}
			else if (DragLineVi != null)
			{
				// Only a drop on a box body changes anything; a drop on empty space or on a line
				// just ends the drag.
				ViewInfoPart hoverPart;
				bool foundPart = TryFindPart(e.Location, out hoverPart);

				if (foundPart)
				{
					if (hoverPart.ThePart == ViewInfoPart.Part.Body)
					{
						// The line joins two node boxes. Without Control the original link is
						// removed first; then a new link is added at the end chosen by
						// LineDragEndParentChanging.
						if (DragLineVi.IsNode && DragLineVi.Back.IsNode)
						{
							if (DragLineVi.TheSide == ViewInfo.Side.Ancestor)
							{
								SaveState("Drag line");

								var thePos = DragLineVi.Triple.Parent.GetChildIndex(DragLineVi.Triple);

								if (!e.Modifiers.HasFlag(Keys.Control))
								{
									DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
								}

								// Moving the parent end: a node target becomes the new parent of
								// the same with-node and child; a link target yields a link from
								// the dragged line's node end using the target's node as with-node
								// and the target triple's child.
								if (LineDragEndParentChanging)
								{
									if (hoverPart.ViewInfo.IsNode)
									{
										hoverPart.ViewInfo.Node.AddChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}
									else
									{
										DragLineVi.Back.Node.AddChild(hoverPart.ViewInfo.GetNode, hoverPart.ViewInfo.Triple.Child);
									}
								}
								else
								{
									// Moving the child end onto a node keeps the parent and
									// with-node, placing the new child at the old child index and
									// at index 0 among its parents.
									if (hoverPart.ViewInfo.IsNode)
									{
										DragLineVi.Triple.Parent.AddChildAt(DragLineVi.Triple.With, hoverPart.ViewInfo.Node, thePos, 0);
									}
									else
									{
										DragLineVi.Triple.Parent.AddChild(hoverPart.ViewInfo.GetNode, hoverPart.ViewInfo.Triple.Child);
									}
								}
							}
							else
							{
								SaveState("Drag line");

								var thePos = DragLineVi.Triple.Parent.GetChildIndex(DragLineVi.Triple);

								if (!e.Modifiers.HasFlag(Keys.Control))
								{
									DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
								}

								if (LineDragEndParentChanging)
								{
									if (hoverPart.ViewInfo.IsNode)
									{
										hoverPart.ViewInfo.Node.AddChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}
									else
									{
										DragLineVi.GetNode.AddChild(hoverPart.ViewInfo.GetNode, hoverPart.ViewInfo.Triple.Child);
									}
								}
								else
								{
									if (hoverPart.ViewInfo.IsNode)
									{
										DragLineVi.Triple.Parent.AddChildAt(DragLineVi.Triple.With, hoverPart.ViewInfo.Node, thePos, 0);
									}
									else
									{
										DragLineVi.Back.Node.AddChild(hoverPart.ViewInfo.GetNode, hoverPart.ViewInfo.Triple.Child);
									}
								}
							}
						}
						else if (hoverPart.ViewInfo.IsNode)
						{
							if (DragLineVi.TheSide == ViewInfo.Side.Ancestor)
							{
								if (!DragLineVi.IsNode)
								{
									SaveState("Drag line");

									var thePos = DragLineVi.Triple.Parent.GetChildIndex(DragLineVi.Triple);

									if (!e.Modifiers.HasFlag(Keys.Control))
									{
										DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}

									DragLineVi.Triple.Parent.AddChildAt(DragLineVi.Triple.With, hoverPart.ViewInfo.Node, thePos, 0);
								}
								else
								{
									SaveState("Drag line");

									// The dragged end is the parent here, so the index among the
									// child's parents is kept and the new parent gets the child at
									// index 0.
									var thePos = DragLineVi.Triple.Child.GetParentIndex(DragLineVi.Triple);

									if (!e.Modifiers.HasFlag(Keys.Control))
									{
										DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}

									hoverPart.ViewInfo.Node.AddChildAt(DragLineVi.Triple.With, DragLineVi.Triple.Child, 0, thePos);
								}
							}
							else
							{
								if (!DragLineVi.IsNode)
								{
									SaveState("Drag line");

									if (!e.Modifiers.HasFlag(Keys.Control))
									{
										DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}

									hoverPart.ViewInfo.Node.AddChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
								}
								else
								{
									SaveState("Drag line");

									var thePos = DragLineVi.Triple.Parent.GetChildIndex(DragLineVi.Triple);

									if (!e.Modifiers.HasFlag(Keys.Control))
									{
										DragLineVi.Triple.Parent.RemoveChild(DragLineVi.Triple.With, DragLineVi.Triple.Child);
									}

									DragLineVi.Triple.Parent.AddChildAt(DragLineVi.Triple.With, hoverPart.ViewInfo.Node, thePos, 0);
								}
							}
						}
					}
				}

				HandleCancelDrag(sender, e);
			}
		}

		/// <summary>
		/// An empty with-node content makes both the question and the undo name speak of a plain
		/// child link. The snapshot is taken only after the user confirms.
		/// </summary>
		internal void DeleteLink(ViewInfo viewInfo, System.EventArgs ce)
		{
			string message;
			if (viewInfo.Triple.With.Content == "")
			{
				message = "Delete child link to '" + viewInfo.Triple.Child.Content + "'?";
			}
			else
			{
				message = "Delete link '" + viewInfo.Triple.With.Content + "' → '" + viewInfo.Triple.Child.Content + "'?";
			}
			if (MessageBox.Show(message, "Delete Link", MessageBoxButtons.YesNo, MessageBoxType.Question,
					MessageBoxDefaultButton.Default) != DialogResult.Yes)
			{
				return;
			}
			if (viewInfo.Triple.With.Content == "")
			{
				SaveState("Delete Child Link");
			}
			else
			{
				SaveState("Delete Link");
			}
			viewInfo.Triple.Parent.RemoveChild(viewInfo.Triple);
			Layout();
		}

		/// <summary>
		/// The original indexes are read first because the old triple is removed after the new one
		/// is added. A different child gets index 0 among its parents; the same parent reuses the
		/// old child slot through AddChildAt, while a different parent appends.
		/// </summary>
		internal void EditLink(ViewInfo viewInfo, System.EventArgs ce)
		{
			var linkDialog = new LinkDialog(Network, viewInfo.Triple);
			linkDialog.ShowModal();
			if (!linkDialog.OKed)
				return;
			SaveState("Edit Link");

			var thePos = viewInfo.Triple.Parent.GetChildIndex(viewInfo.Triple);
			var thePos1 = viewInfo.Triple.Child.GetParentIndex(viewInfo.Triple);

			var parent = linkDialog.IsParentSelected ? linkDialog.SelectedParent : Network.NewNode(linkDialog.ParentText);
			var with = linkDialog.IsWithSelected ? linkDialog.SelectedWith : Network.NewNode(linkDialog.WithText);
			var child = linkDialog.IsChildSelected ? linkDialog.SelectedChild : Network.NewNode(linkDialog.ChildText);
			if (child != viewInfo.Triple.Child)
			{
				thePos1 = 0;
			}
			if (parent == viewInfo.Triple.Parent)
			{
				parent.AddChildAt(with, child, thePos, thePos1);
			}
			else
			{
				parent.AddChild(with, child);
			}
			viewInfo.Triple.Parent.RemoveChild(viewInfo.Triple);
			Layout();
		}

		/// <summary>
		/// For a link entry GetNode is the with-node; only the triple is removed, and the with-node
		/// stays in the network.
		/// </summary>
		public void DeleteWithNode(ViewInfo viewInfo, System.EventArgs ce)
		{
			if (MessageBox.Show(
					"Delete link '" + viewInfo.GetNode.Content + "' → '" + viewInfo.Triple.Child.Content + "'?",
					"Delete Link", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) !=
				DialogResult.Yes)
			{
				return;
			}
			SaveState("Delete Link");
			viewInfo.Triple.Parent.RemoveChild(viewInfo.Triple);
			Layout();
		}

		#endregion

		/// <summary>
		/// Copies only the with-node's text; no network change, so no snapshot.
		/// </summary>
		public void CopyWithNode(ViewInfo viewInfo, EventArgs e)
		{
			var clip = new Clipboard();
			clip.Text = viewInfo.GetNode.Content;
		}

		/// <summary>
		/// Changes the with-node's content itself, so every link that uses that node as its
		/// with-node shows the new text.
		/// </summary>
		public void EditWithNode(ViewInfo viewInfo, System.EventArgs e)
		{
			var nodeDialog = new NodeDialog(Network, viewInfo.GetNode, null, false);
			nodeDialog.ShowModal();
			if (!nodeDialog.OKed)
				return;

			SaveState("Edit Node");
			viewInfo.GetNode.Content = nodeDialog.GetText();
			Layout();
		}

		/// <summary>
		/// Drops every history entry for the node and moves BackPos back for each one removed at or
		/// before it. Back [7,3,7,9] with BackPos 3, removing node 7, ends as [3,9] with BackPos 1,
		/// still on node 9.
		/// </summary>
		private void RemovingNode(Node node)
		{
			for (int i = 0; i < Back.Count; i++)
			{
				if (Back[i] == node.Id)
				{
					Back.RemoveAt(i);
					if (BackPos >= i)
						BackPos--;
					i--;
				}
			}
		}

		/// <summary>
		/// A zero height would give LayoutColumn a zero scaling ratio and a zero font size, so
		/// layout waits until the control has height.
		/// </summary>
		private void HandleSizeChanged(object sender, EventArgs e)
		{
			if (ClientSize.Height <= 0)
				return;

			Layout();
			Invalidate();
		}

		void KeyDownTest(object sender, KeyEventArgs e)
		{
			MessageBox.Show("KeyDownTest()");
		}

		/// <summary>
		/// The content edit changes the node itself, so every place it appears shows it. For
		/// descendant entries the dialog also edits the with-node of the link from the parent; when
		/// that changes, a new triple is inserted at the old child and parent indexes and the old
		/// one removed. The parent is Back.Node, or the link entry's parent when Back is a link.
		/// </summary>
		public void EditNode(ViewInfo viewInfo, System.EventArgs e)
		{
			var nodeDialog = new NodeDialog(Network, viewInfo.Node, viewInfo.Triple,
				viewInfo.TheSide == ViewInfo.Side.Descendant);
			nodeDialog.ShowModal();
			if (!nodeDialog.OKed)
				return;

			SaveState("Edit Node");
			viewInfo.Node.Content = nodeDialog.GetText();
			if (viewInfo.TheSide == ViewInfo.Side.Descendant)
			{
				var thePos = viewInfo.Triple.Parent.GetChildIndex(viewInfo.Triple);
				var thePos1 = viewInfo.Triple.Child.GetParentIndex(viewInfo.Triple);
				Node with;
				if (!nodeDialog.TryGetWith(out with) || with == null)
				{
					with = Network.NewNode(nodeDialog.GetWithText());
				}
				if (with != viewInfo.Triple.With)
				{
					if (viewInfo.Back.IsNode)
					{
						viewInfo.Back.Node.AddChildAt(with, viewInfo.Node, thePos, thePos1);
						viewInfo.Back.Node.RemoveChild(viewInfo.Triple.With, viewInfo.Node);
					}
					else
					{
						viewInfo.Back.Triple.Parent.AddChildAt(with, viewInfo.Node, thePos, thePos1);
						viewInfo.Back.Triple.Parent.RemoveChild(viewInfo.Triple.With, viewInfo.Node);
					}
				}
			}
			Layout();
		}

		public void GoHome()
		{
			Node home;
			if (TryFindHome(out home))
				SetFocus(home);
		}

		/// <summary>
		/// Uses the nodes whose content is home and asks the root for matching children; if that
		/// list is empty it walks the root's child triples instead. Returns false with node null
		/// when neither finds one.
		/// </summary>
		public bool TryFindHome(out Node node)
		{
			var home = Network.FindNodes("home");
			var child = Network.FindNodes("");

			var refNodes1 = Network.Root.FindChildrenList(home);
			if (!refNodes1.IsEmpty())
			{
				node = refNodes1.First();
				return true;
			}
			else
			{
				Node foundNode = null;
				Network.Root.ForEachChild(delegate(Triple triple)
				{
					if (triple.With == child && triple.Child == home)
					{
						foundNode = triple.Child;
						return false;
					}
					else
						return true;
				});

				if (foundNode != null)
				{
					node = foundNode;
					return true;
				}
			}
			node = null;
			return false;
		}

		/// <summary>
		/// The new node is always created; the with-node is the one picked in the dialog, or a new
		/// node made from the typed text.
		/// </summary>
		public void NewChildNode(ViewInfo viewInfo, System.EventArgs e)
		{
			var nodeDialog = new NodeDialog(Network, null, null, true);
			nodeDialog.ShowModal();
			if (!nodeDialog.OKed)
				return;

			SaveState("New Node");
			Node with;
			if (!nodeDialog.TryGetWith(out with) || with == null)
			{
				with = Network.NewNode(nodeDialog.GetWithText());
			}
			var node = Network.NewNode(nodeDialog.GetText());
			viewInfo.Node.AddChild(with, node);
			Layout();
		}

		/// <summary>
		/// The root cannot be deleted. The question counts the links that use this node as their
		/// with-node, because detaching it affects those links too.
		/// </summary>
		public void DeleteNode(ViewInfo viewInfo, System.EventArgs e)
		{
			if (viewInfo.Node == Network.Root)
			{
				MessageBox.Show("You can not delete the root node", "Delete node", MessageBoxButtons.OK,
					MessageBoxType.Error);
				return;
			}
			var message = "Delete node '" + viewInfo.Node.Content + "'";
			var count = Network.GetAllWithNodes().Where(node => node.Id == viewInfo.Node.Id).Count();
			if (count != 0)
			{
				message += ", used in " + count + " link" + count.Plural("", "s");
			}
			if (MessageBox.Show(message + "?", "Delete Node", MessageBoxButtons.YesNo, MessageBoxType.Question,
					MessageBoxDefaultButton.Default) != DialogResult.Yes)
			{
				return;
			}
			// if we are deleting the focus node then another node needs to be shown
			CheckFocusOk(viewInfo);

			SaveState("Delete Node");
			// Layout follows because the current ViewInfos still refer to the detached node.
			Network.DetachNode(viewInfo.Node);
			Layout();
		}

		/// <summary>
		/// When the entry is the focus, focus moves to its first parent, else its first child, else
		/// the root. SetFocus also pushes that node onto the history and lays out.
		/// </summary>
		void CheckFocusOk(ViewInfo viewInfo)
		{
			if (FocusNode == viewInfo.Node)
			{
				Node newFocus;
				if (!viewInfo.Node.TryGetFirstParent(out newFocus))
				{
					if (!viewInfo.Node.TryGetFirstChild(out newFocus))
					{
						newFocus = Network.Root;
					}
				}
				SetFocus(newFocus);
			}
		}

		/// <summary>
		/// Only the text goes to the clipboard; the node is detached with its links, and a later
		/// paste creates a new node from that text.
		/// </summary>
		public void CutNode(ViewInfo viewInfo, System.EventArgs e)
		{
			if (viewInfo.Node == Network.Root)
			{
				MessageBox.Show("You can not cut the root node", "Delete node", MessageBoxButtons.OK,
					MessageBoxType.Error);
				return;
			}

			SaveState("Cut");

			var clip = new Eto.Forms.Clipboard();
			clip.Text = viewInfo.Node.Content;
			CheckFocusOk(viewInfo);

			Network.DetachNode(viewInfo.Node);
			Layout();
		}

		public void CopyNode(ViewInfo viewInfo, EventArgs e)
		{
			var clip = new Clipboard();
			clip.Text = viewInfo.Node.Content;
		}

		/// <summary>
		/// Does nothing when the clipboard holds no text. The pasted text becomes a new child under
		/// the hovered node, linked through the node found for an empty string, which is created
		/// when missing.
		/// </summary>
		public void PasteNode(ViewInfo viewInfo, System.EventArgs e)
		{
			var clip = new Eto.Forms.Clipboard();
			var text = clip.Text;
			if (text == null)
				return;

			SaveState("Paste");

			var node = Network.NewNode(text);

			Node is_node;
			if (!Network.TryFindNode(out is_node, ""))
				is_node = Network.NewNode("");
			viewInfo.Node.AddChild(is_node, node);
			Layout();
		}

		/// <summary>
		/// Replaces every is-link of the node with one link to theClass, using the first node whose
		/// content is is.
		/// </summary>
		public void SetNodeClass(ViewInfo viewInfo, Node theClass)
		{
			SaveState("Set Node Class");

			NodesSet is_nodes = Network.FindNodes("is");
			viewInfo.Node.RemoveChildren(is_nodes);
			viewInfo.Node.AddChild(is_nodes.ElementAt(0), theClass);
			Layout();
		}

		/// <summary>
		/// Removes only the is-links that point to theClass and leaves other classes in place.
		/// </summary>
		public void ClearNodeClass(ViewInfo viewInfo, Node theClass)
		{
			SaveState("Clear Node Class");

			NodesSet is_nodes = Network.FindNodes("is");
			viewInfo.Node.RemoveChildren(is_nodes, new NodesSet(theClass));
			Layout();
		}

		public delegate void TickFunc();
		/// <summary>
		/// Called at the end of every successful Layout when set.
		/// </summary>
		public TickFunc Tick;

		/// <summary>
		/// Built once per Layout so the color and background-color property nodes are looked up
		/// once rather than per entry. Process reads the first value of each property on the
		/// entry's node; a value Color.TryParse rejects leaves the default colour and is written to
		/// the debug log.
		/// </summary>
		class ViewInfoPropertiesSetter
		{
			Network Network;
			Canvas Canvas;

			NodesSet ColorProperty;
			NodesSet BackgroundColorProperty;

			public ViewInfoPropertiesSetter(Network network, Canvas canvas)
			{
				Network = network;
				Canvas = canvas;

				ColorProperty = network.FindNodes("color");
				BackgroundColorProperty = network.FindNodes("background-color");
			}

			public void Process(ViewInfo vi)
			{
				var node = vi.GetNode;
				var colorProperties = node.FindPropertyList(ColorProperty);
				if (!colorProperties.IsEmpty())
				{
					Color color;
					if (Color.TryParse(colorProperties.ElementAt(0).Content, out color))
					{
						vi.Color = color;
					}
					else
					{
						Canvas.LogError("Invalid colour '" + colorProperties.ElementAt(0).Content + "', is color of '" + node.Content + "'");
					}
				}

				var backgroundColorProperties = node.FindPropertyList(BackgroundColorProperty);
				if (!backgroundColorProperties.IsEmpty())
				{
					Color color;
					if (Color.TryParse(backgroundColorProperties.ElementAt(0).Content, out color))
					{
						vi.BackgroundColor = color;
					}
					else
					{
						Canvas.LogError("Invalid  background-colour '" + backgroundColorProperties.ElementAt(0).Content + "', is color of '" + node.Content + "'");
					}
				}
			}
		}

		delegate int ChildLinkCounterDelegate(ViewInfo vi);

		/// <summary>
		/// Selects the part under the cursor and lets the ViewInfo handle the right click itself; a
		/// right click on empty space does nothing.
		/// </summary>
		void HandleRightClick(object sender, MouseEventArgs e)
		{
			ViewInfoPart part;
			if (TryFindPart(e.Location, out part))
			{
				Selected = part;
				Invalidate();

				part.ViewInfo.HandleRightClick(this, part, sender, e);
				return;
			}
		}

		MouseRouter MouseHandlers;

		/// <summary>
		/// The part under the mouse, or null. Key handlers act on it and HandlePaint outlines it;
		/// Layout clears it because it refers to ViewInfos that a new layout discards.
		/// </summary>
		ViewInfoPart Selected;

		/// <summary>
		/// Clicking a box body refocuses: on a node box, its node; on a link entry, its Forward
		/// node when laid out, else the triple's child (descendant side) or parent (ancestor side).
		/// Clicks on lines do nothing.
		/// </summary>
		private void HandleClick(object sender, MouseEventArgs e)
		{
			ViewInfoPart part;
			if (TryFindPart(e.Location, out part))
			{
				if (part.ThePart == ViewInfoPart.Part.Body)
				{
					if (part.ViewInfo.IsNode)
					{
						SetFocus(part.ViewInfo.Node);
					}
					else
					{
						if (part.ViewInfo.Forward == null)
						{
							Node node;
							if (part.ViewInfo.TheSide == ViewInfo.Side.Descendant)
							{
								node = part.ViewInfo.Triple.Child;
							}
							else
							{
								node = part.ViewInfo.Triple.Parent;
							}
							SetFocus(node);
						}
						else
						{
							SetFocus(part.ViewInfo.Forward.Node);
						}
					}
				}
			}
		}

		/// <summary>
		/// Cuts off any forward history before pushing the new id. Back [1,2,3] at BackPos 0
		/// becomes [1] and then [1,n] with BackPos 1.
		/// </summary>
		private void SetFocus(Node node, bool layout = true)
		{
			if (BackPos != -1 && BackPos != Back.Count - 1)
			{
				Back.RemoveRange(BackPos + 1, Back.Count - BackPos - 1);
			}

			Back.Add(node.Id);
			BackPos++;

			FocusNode = node;
			if (layout)
				Layout();
		}

		/// <summary>
		/// BackPos 0 means there is no earlier entry to return to.
		/// </summary>
		public bool CanGoBack
		{
			get
			{
				if (BackPos == 0)
					return false;
				return true;
			}
		}

		public bool CanGoForward
		{
			get
			{
				if (BackPos == Back.Count - 1)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Moves along the history without changing it, looking the node up by id in the current
		/// Network.Nodes.
		/// </summary>
		public void GoBack()
		{
			if (BackPos == -1 || BackPos == 0)
				return;

			BackPos--;

			FocusNode = Network.Nodes[Back[BackPos]];
			Layout();
		}

		public void GoForward()
		{
			if (BackPos == Back.Count - 1)
				return;

			BackPos++;

			FocusNode = Network.Nodes[Back[BackPos]];
			Layout();
		}

		/// <summary>
		/// Called before each change. Any redo branch past UndoStatesPos is dropped, then the
		/// current network and focus id are appended. With three snapshots and UndoStatesPos 0,
		/// snapshots 1 and 2 go and the new one lands at index 1.
		/// </summary>
		public void SaveState(string name)
		{
			if (UndoStatesPos != UndoStates.Count - 1)
			{
				UndoStates.RemoveRange(UndoStatesPos + 1, UndoStates.Count - UndoStatesPos - 1);
			}

			var state = new UndoState {Name = name, FocusNodeId = FocusNode.Id};
			var stream = new MemoryStream();
			Network.Write(stream);
			state.File = stream.ToArray();
			UndoStates.Add(state);
			UndoStatesPos++;
		}

		/// <summary>
		/// With snapshots [S0,S1] at position 1, the first Undo stores the current network in
		/// LastRedo, loads S1 and moves to 0; a second Undo loads S0 and moves to -1. UpdateNetwork
		/// resets the focus to the root, so the snapshot's focus is applied after it.
		/// </summary>
		public void Undo()
		{
			if (UndoStatesPos == -1)
				return;

			var state = UndoStates[UndoStatesPos];
			if (UndoStatesPos == UndoStates.Count - 1)
			{
				LastRedo.Name = state.Name;
				var stream1 = new MemoryStream();
				Network.Write(stream1);
				LastRedo.File = stream1.ToArray();
				LastRedo.FocusNodeId = FocusNode.Id;
			}

			var network = new Network(new MemoryStream(state.File), Network.Filename);

			UpdateNetwork(network);
			FocusNode = network.Nodes[state.FocusNodeId];

			UndoStatesPos--;

			Layout();
		}

		public bool CanUndo
		{
			get
			{
				if (UndoStatesPos == -1)
					return false;
				else
					return true;
			}
		}

		public string UndoName
		{
			get
			{
				if (UndoStatesPos == -1)
					return "";
				else
					return UndoStates[UndoStatesPos].Name;
			}
		}

		public bool CanRedo
		{
			get
			{
				if (UndoStates.Count == 0)
					return false;
				if (UndoStatesPos == UndoStates.Count - 1)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Same cases as Redo: the top entry's redo is LastRedo, since no snapshot after it exists.
		/// </summary>
		public string RedoName
		{
			get
			{
				if (UndoStates.Count == 0)
					return "";
				if (UndoStatesPos == UndoStates.Count - 1)
					return "";
				else if (UndoStatesPos == UndoStates.Count - 2)
					return LastRedo.Name;
				else
					return UndoStates[UndoStatesPos + 1].Name;
			}
		}

		/// <summary>
		/// At position k the network matching snapshot k+1 is the state after edit k, so
		/// UndoStates[k+2] is loaded, or LastRedo when k+1 is the last index. From [S0,S1] at -1,
		/// Redo loads S1 and moves to 0; Redo again loads LastRedo and moves to 1.
		/// </summary>
		public void Redo()
		{
			if (UndoStatesPos == UndoStates.Count - 1)
				return;

			UndoState state;
			if (UndoStatesPos == UndoStates.Count - 2)
			{
				state = LastRedo;
			}
			else
			{
				state = UndoStates[UndoStatesPos + 2];
			}

			var network = new Network(new MemoryStream(state.File), Network.Filename);

			UpdateNetwork(network);
			FocusNode = network.Nodes[state.FocusNodeId];

			UndoStatesPos++;

			Layout();
		}

		public void Layout()
		{
			Layout(ClientSize);
		}

		/// <summary>
		/// The network bytes and focus id from the last Layout that went through;
		/// UnhandledException restores them.
		/// </summary>
		byte[] SavedState;
		int SavedFocusNodeId;

		/// <summary>
		/// Rebuilds the network from SavedState, restores the focus saved with it, lays out, then
		/// reports the error, naming the exception message when the object is an Exception.
		/// </summary>
		public void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			var network = new Network(new MemoryStream(SavedState), Network.Filename);

			UpdateNetwork(network);
			FocusNode = network.Nodes[SavedFocusNodeId];

			Layout();

			if (e.ExceptionObject is Exception)
			{
				MessageBox.Show(this,
					"Unexpected Error: " + (e.ExceptionObject as Exception).Message + "\nNetwork restored", "Error");
			}
			else
			{
				MessageBox.Show(this,
					"Unexpected Error (non Exception): " + e.ExceptionObject.ToString() + "\nNetwork restored", "Error");
			}
		}

		/// <summary>
		/// Writes to the debug output only; the user sees nothing.
		/// </summary>
		public void LogError(string message)
		{
			System.Diagnostics.Debug.WriteLine(message);
		}

		/// <summary>
		/// The network and focus are serialized on every layout that goes through, so the key and
		/// mouse routers' exception handler can roll back to the last state that laid out without
		/// error.
		/// </summary>
		public void Layout(Size size)
		{
			#region Save State for error recovery

			var stream = new MemoryStream();
			Network.Write(stream);

			#endregion

			// Clearing the drag fields here means any Layout ends a drag in progress.
			ViewInfos.Clear();

			DragVi = null;
			DragBitmap = null;
			DragLineVi = null;
			ModifierIndicator = null;

			var viewInfoPropertiesSetter = new ViewInfoPropertiesSetter(Network, this);

			// layout focus node and center on required proportion

			float xLocation = (int) (size.Width*Config.GetCanvasFocusXProportion);
			// Passed to every ViewInfo constructor; the font used for drawing is set later, by the
			// code below for the focus entry and by LayoutColumn for the columns.
			var fontForTruncating = new Font(new Font(SystemFont.Default).Family, 10);
			var focusViewInfo = new ViewInfo(null, FocusNode, ViewInfo.Side.Focus, fontForTruncating);

			Font font;
			// With a focus proportion of 0.5 on an 800-wide canvas and a 100-wide focus box,
			// xLocation starts at 400 and the box's left edge lands at 350; it is centred
			// vertically on the canvas.
			if (focusViewInfo.WrappedContent == "")
			{
				font = new Font(new Font(SystemFont.Default).Family, Config.FocusFontSize, FontStyle.Italic);
				focusViewInfo.Size = font.MeasureString(EmptyStringWord);
			}
			else
			{
				font = new Font(new Font(SystemFont.Default).Family, Config.FocusFontSize);
				focusViewInfo.Size = font.MeasureString(focusViewInfo.WrappedContent);
			}

			xLocation -= focusViewInfo.Size.Width/2;
			focusViewInfo.Pos.X = xLocation;
			focusViewInfo.Pos.Y = (size.Height/2f) - (focusViewInfo.Size.Height/2);
			focusViewInfo.Font = font;
			focusViewInfo.Color = ForegroundColor;

			viewInfoPropertiesSetter.Process(focusViewInfo);

			ViewInfos.Add(focusViewInfo);
			var currentGeneration = new List<ViewInfo> {focusViewInfo};

			var nextGeneration = new List<ViewInfo>();

			// descendants...
			float fontSize = Config.FontSize;
			// The first descendant column starts one gap to the right of the focus box's right
			// edge.
			xLocation += focusViewInfo.Size.Width + MinColumnGap;

			var showNodes = Network.FindNodes("show");
			var falseNodes = Network.FindNodes("false");
			// Counts the child triples of an entry's node, skipping, unless Config.ShowHidden is
			// set, those whose with-node has a show child that is one of the false nodes; the
			// column loop uses the same filter.
			ChildLinkCounterDelegate ChildLinkCounter = delegate(ViewInfo vi)
			{
				var numChildStubs = 0;
				vi.Node.ForEachChild(delegate(Triple triple) {
					if (!Config.ShowHidden)
					{
						var refNodes1 = triple.With.FindChildrenList(showNodes);
						if (!refNodes1.IsEmpty())
						{
							if (falseNodes.Contains(refNodes1.First()))
								return true;
						}
					}
					numChildStubs++;
					return true;
				});
				return numChildStubs;
			};

			// Each pass turns the current column into the next one to the right and stops when a
			// column comes out empty or the limit below is reached.
			while (currentGeneration.Count > 0)
			{
				// prev runs across the whole column, not per parent, so Prev and Next link every
				// entry in a column in vertical order; drop and paint tests use those links.
				ViewInfo prev = null;
				foreach (var vi in currentGeneration)
				{
					if (vi.IsNode)
					{
						vi.Node.ForEachChild(delegate(Triple triple)
						{
							// A link triple becomes a link entry with no node; the next pass
							// expands it into its child in the following column.
							if (triple.IsLink)
							{
								if (!Config.ShowHidden)
								{
									var refNodes1 = triple.With.FindChildrenList(showNodes);
									if (!refNodes1.IsEmpty())
									{
										if (falseNodes.Contains(refNodes1.First()))
											return true;
									}
								}
								var nextVi = new ViewInfo(triple, null, ViewInfo.Side.Descendant, fontForTruncating);
								nextVi.Back = vi;
								nextVi.Pos.X = xLocation;
								nextVi.Color = WithColor;

								viewInfoPropertiesSetter.Process(nextVi);

								nextVi.Prev = prev;
								if (prev != null)
								{
									prev.Next = nextVi;
								}
								prev = nextVi;
								nextGeneration.Add(nextVi);
							}
							else
							{
								var nextVi = new ViewInfo(triple, triple.Child, ViewInfo.Side.Descendant, fontForTruncating);
								nextVi.Back = vi;
								nextVi.Pos.X = xLocation;
								nextVi.Color = ForegroundColor;

								// One parent is already drawn as the line back to this column, so
								// only the rest appear as stubs.
								nextVi.NumParentStubs = nextVi.Node.NumParents - 1;

								viewInfoPropertiesSetter.Process(nextVi);

								nextVi.Prev = prev;
								if (prev != null)
								{
									prev.Next = nextVi;
								}
								prev = nextVi;
								nextGeneration.Add(nextVi);
							}
							return true;
						});
					}
					else
					{
						// A link entry leads to its triple's child, and Forward records that entry
						// for HandleClick.
						var nextVi = new ViewInfo(vi.Triple, vi.Triple.Child, ViewInfo.Side.Descendant, fontForTruncating);
						nextVi.Back = vi;
						vi.Forward = nextVi;
						nextVi.Pos.X = xLocation;
						nextVi.Color = ForegroundColor;

						nextVi.NumParentStubs = nextVi.Node.NumParents - 1;

						viewInfoPropertiesSetter.Process(nextVi);

						nextVi.Prev = prev;
						if (prev != null)
						{
							prev.Next = nextVi;
						}
						prev = nextVi;
						nextGeneration.Add(nextVi);
					}
				}

				LayoutColumn(nextGeneration, ref fontSize, size);

				var maxWidth = 0.0f;
				if (nextGeneration.Count > 0)
				{
					maxWidth = nextGeneration.Select(vi => vi.Size.Width).Max();
				}

				xLocation += MinColumnGap + maxWidth;

				ViewInfos.AddRange(nextGeneration);
				// The column is kept even when the font has become too small or it runs past the
				// right edge, but no column follows; its entries show all their children as stubs
				// instead, and a link entry shows one.
				if (fontSize < MinFontSize || xLocation > size.Width)
				{
					foreach (var vi in nextGeneration)
					{
						if (vi.IsNode)
						{
							vi.NumChildStubs = ChildLinkCounter(vi);
						}
						else // is link
						{
							vi.NumChildStubs = 1;
						}
					}
					break;
				}

				currentGeneration = nextGeneration;
				nextGeneration = new List<ViewInfo>();
			}

			// ancestors...

			currentGeneration.Clear();
			currentGeneration.Add(focusViewInfo);

			nextGeneration.Clear();

			fontSize = Config.FontSize;
			// On the ancestor side xLocation is the right edge of the next column.
			xLocation = focusViewInfo.Pos.X - MinColumnGap;

			while (currentGeneration.Count > 0)
			{
				ViewInfo prev = null;
				foreach (var vi in currentGeneration)
				{
					if (vi.IsNode)
					{
						vi.Node.ForEachParent(delegate(Triple triple)
						{
							if (triple.IsLink)
							{
								var nextVi = new ViewInfo(triple, null, ViewInfo.Side.Ancestor, fontForTruncating);
								nextVi.Back = vi;
								vi.Forward = nextVi;
								nextVi.Pos.X = xLocation;
								nextVi.Color = WithColor;

								viewInfoPropertiesSetter.Process(nextVi);

								nextVi.Prev = prev;
								if (prev != null)
								{
									prev.Next = nextVi;
								}
								prev = nextVi;
								nextGeneration.Add(nextVi);
							}
							else
							{
								var nextVi = new ViewInfo(triple, triple.Parent, ViewInfo.Side.Ancestor, fontForTruncating);
								nextVi.Back = vi;
								nextVi.Pos.X = xLocation;
								nextVi.Color = ForegroundColor;

								// One child of this parent is the line back toward the focus, so
								// it is not counted as a stub.
								nextVi.NumChildStubs = ChildLinkCounter(nextVi) - 1;

								viewInfoPropertiesSetter.Process(nextVi);

								nextVi.Prev = prev;
								if (prev != null)
								{
									prev.Next = nextVi;
								}
								prev = nextVi;
								nextGeneration.Add(nextVi);
							}
							return true;
						});
					}
					else
					{
						var nextVi = new ViewInfo(vi.Triple, vi.Triple.Parent, ViewInfo.Side.Ancestor, fontForTruncating);
						nextVi.Back = vi;
						vi.Forward = nextVi;
						nextVi.Pos.X = xLocation;
						nextVi.Color = ForegroundColor;

						nextVi.NumChildStubs = ChildLinkCounter(nextVi) - 1;

						viewInfoPropertiesSetter.Process(nextVi);

						nextVi.Prev = prev;
						if (prev != null)
						{
							prev.Next = nextVi;
						}
						prev = nextVi;
						nextGeneration.Add(nextVi);
					}
				}
				LayoutColumn(nextGeneration, ref fontSize, size);

				// LayoutColumn placed the column's left edges at xLocation; shifting by each width
				// right-aligns the column against it.
				foreach (var vi in nextGeneration)
				{
					vi.Pos.X -= vi.Size.Width;
				}

				var maxWidth = 0.0f;
				if (nextGeneration.Count > 0)
				{
					maxWidth = nextGeneration.Select(vi => vi.Size.Width).Max();
				}

				xLocation -= MinColumnGap + maxWidth;

				ViewInfos.AddRange(nextGeneration);
				// The last ancestor column shows every parent as a stub, since none of them are
				// laid out.
				if (fontSize < MinFontSize || xLocation < 0)
				{
					foreach (var vi in nextGeneration)
					{
						if (vi.IsNode)
						{
							vi.NumParentStubs = vi.Node.NumParents;
						}
						else // is link
						{
							vi.NumParentStubs = 1;
						}
					}
					break;
				}

				currentGeneration = nextGeneration;
				nextGeneration = new List<ViewInfo>();
			}

			// Kept only once the layout has gone through, so recovery never restores a state that
			// fails to lay out.
			SavedState = stream.ToArray();
			SavedFocusNodeId = FocusNode.Id;

			// The previous selection referred to the discarded entries.
			Selected = null;

			Invalidate();

			if (Tick != null)
				Tick();
		}

		/// <summary>
		/// Sizes and stacks one column and scales the shared fontSize down when it would not fit,
		/// so later columns start from the smaller size. Three one-line entries with a line height
		/// of 20 on a 300-high canvas fit, leaving 80 between entries with tops at 40, 140 and 240.
		/// </summary>
		void LayoutColumn(List<ViewInfo> column, ref float fontSize, Size size)
		{
			float totalLines = 0;
			foreach (var vi in column)
			{
				totalLines += 1 + vi.WrappedContent.Count(chr => chr == '\n');
			}

			// A separate local value: each entry reserves an eighth of a line of spacing, distinct
			// from the drop bands of the field with the same name.
			const float TopPorition = 0.125f;

			var portions = totalLines + column.Count * TopPorition;

			Font font = new Font(SystemFont.Default, fontSize);
			Font fontEmptyText = new Font(font.Family, fontSize, FontStyle.Italic);

			float lineHeight = font.MeasureString("MM").Height;
			float totalHeight = portions * lineHeight;

			// It fits: the leftover height is shared equally, half a share above the first entry
			// and a full share between entries.
			if (totalHeight <= size.Height)
			{
				float spacer = (size.Height - totalLines*lineHeight)/column.Count;
				float spacerTop = spacer/2;
				foreach (var vi in column)
				{
					if (vi.WrappedContent == "")
					{
						vi.Font = fontEmptyText;
						var width = vi.Font.MeasureString(EmptyStringWord).Width;
						var height = 1*lineHeight;
						vi.Size = new SizeF(width, height);
					}
					else
					{
						vi.Font = font;
						var width = vi.Font.MeasureString(vi.WrappedContent).Width;
						var height = (vi.WrappedContent.Count(chr => chr == '\n') + 1)*lineHeight;
						vi.Size = new SizeF(width, height);
					}
					vi.Pos.Y = spacerTop;
					spacerTop += vi.Size.Height + spacer;
				}
			}
			else
			{
				// It does not fit: font and line height shrink by the same ratio. Thirty lines at
				// 20 need 33.75 lines or 675 units on a 300-high canvas, so the ratio is about
				// 0.44, the line height about 8.9 and the gap about 1.1.
				float ratio = size.Height/totalHeight;

				fontSize = fontSize*ratio;
				font = new Font(SystemFont.Default, fontSize);
				fontEmptyText = new Font(font.Family, fontSize, FontStyle.Italic);

				float newLineHeight = lineHeight*ratio;

				float spacer = newLineHeight*TopPorition;
				float spacerTop = spacer/2;
				foreach (var vi in column)
				{
					if (vi.WrappedContent == "")
					{
						vi.Font = fontEmptyText;
						var width = vi.Font.MeasureString(EmptyStringWord).Width;
						var height = 1*newLineHeight;
						vi.Size = new SizeF(width, height);
					}
					else
					{
						vi.Font = font;
						var width = vi.Font.MeasureString(vi.WrappedContent).Width;
						var height = (vi.WrappedContent.Count(chr => chr == '\n') + 1)*newLineHeight;
						vi.Size = new SizeF(width, height);
					}
					vi.Pos.Y = spacerTop;
					spacerTop += vi.Size.Height + spacer;
				}
			}
		}

		ViewInfo DragVi;

		/// <summary>
		/// Updates the hover selection. During a box drag only node bodies highlight, and only when
		/// a descendant-side entry is dragged; dragging a link entry highlights nothing. During a
		/// line drag from a link entry only node boxes highlight, and the dragged line itself never
		/// does.
		/// </summary>
		void HandleMouseMove(object sender, MouseEventArgs e)
		{
			ViewInfoPart part;
			if (TryFindPart(e.Location, out part, DragVi))
			{
				if (part.ViewInfo == DragVi)
				{
					Selected = null;
					Invalidate();
					return;
				}
				if (part.ThePart == ViewInfoPart.Part.Line)
				{
					if (part.ViewInfo == DragLineVi)
					{
						Selected = null;
						Invalidate();
						return;
					}
				}
				if (DragVi != null)
				{
					if (!DragVi.IsNode)
					{
						Selected = null;
						Invalidate();
						return;
					}
					if (part.ViewInfo.IsNode)
					{
						if (DragVi.TheSide == ViewInfo.Side.Descendant)
						{
							Selected = part;
						}
						else
						{
							Selected = null;
						}
						Invalidate();
						return;
					}
				}
				else
				{
					if (DragLineVi != null && (!DragLineVi.IsNode || !DragLineVi.Back.IsNode) && !part.ViewInfo.IsNode)
					{
						Selected = null;
					}
					else
					{
						Selected = part;
					}
					Invalidate();
				}
			}
			else
			{
				Selected = null;
				Invalidate();
			}
		}

		/// <summary>
		/// Leaving the control drops the hover highlight so key handlers no longer act on a stale
		/// part.
		/// </summary>
		void HandleMouseLeave(object sender, MouseEventArgs e)
		{
			Selected = null;
			Invalidate();
		}

		void HandlePaint(object sender, PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			HandlePaint(graphics, ClientSize);
		}

		/// <summary>
		/// Shared by screen painting and printing. Lines are drawn before boxes so each box's fill
		/// covers the line ends beneath it; the selection, the dragged box and the dragged line
		/// come last so they sit on top.
		/// </summary>
		void HandlePaint(Graphics graphics, Size size)
		{
			graphics.Clear(TheBackgroundColor);
			if (ViewInfos.IsEmpty())
			{
				Layout(size);
			}

			// LINES should be done first

			foreach (ViewInfo vi in ViewInfos)
			{
				if (DragVi == vi)
					continue;

				if (vi.TheSide != ViewInfo.Side.Focus)
				{
					// The dragged line's own link is hidden while it moves, unless the copy
					// indicator shows that the original will stay.
					if (ModifierIndicator == CopyIndicator || DragLineVi != vi)
						graphics.DrawLine(LineColor, vi.BackLinePos, vi.Back.GetForwardLinePos(vi.TheSide));
				}

				int numLines = vi.NumParentStubs;
				if (numLines != 0)
				{
					// A single stub points diagonally away from the back entry on the side that
					// faces it and straight out on the other side.
					if (numLines == 1)
					{
						float adj;
						if (vi.TheSide == ViewInfo.Side.Descendant)
						{
							if (vi.MidY > vi.Back.MidY)
							{
								adj = -StubYSize;
							}
							else
							{
								adj = StubYSize;
							}
						}
						else
						{
							adj = 0;
						}
						graphics.DrawLine(LineColor, vi.LineToParentPos,
							vi.LineToParentPos - new PointF(StubXSize, adj));
					}
					else
					{
						// Several stubs fan evenly from -StubYSize to +StubYSize: with three stubs
						// the offsets are -5, 0 and 5.
						for (int i = 0; i < vi.NumParentStubs; i++)
						{
							graphics.DrawLine(LineColor, vi.LineToParentPos,
								vi.LineToParentPos -
								new PointF(StubXSize, (((float) i/(float) (vi.NumParentStubs - 1))*2 - 1)*StubYSize));
						}
					}
				}
				numLines = vi.NumChildStubs;
				if (numLines != 0)
				{
					if (numLines == 1)
					{
						float adj;
						if (vi.TheSide == ViewInfo.Side.Ancestor)
						{
							if (vi.MidY > vi.Back.MidY)
							{
								adj = -StubYSize;
							}
							else
							{
								adj = StubYSize;
							}
						}
						else
						{
							adj = 0;
						}
						graphics.DrawLine(LineColor, vi.LineToChildPos,
							vi.LineToChildPos + new PointF(StubXSize, adj));
					}
					else
					{
						for (int i = 0; i < vi.NumChildStubs; i++)
						{
							graphics.DrawLine(LineColor, vi.LineToChildPos,
								vi.LineToChildPos +
								new PointF(StubXSize, (((float) i/(float) (vi.NumChildStubs - 1))*2 - 1)*StubYSize));
						}
					}
				}
			}

			// NODES

			foreach (ViewInfo vi in ViewInfos)
			{
				if (DragVi == vi)
					continue;

                float extraOffset = 0;
				// While a box is dragged into the gap below vi, vi is nudged up a quarter of its
				// height, and the box below the gap is nudged down by the next test, so the gap
				// opens visibly; the selection is cleared since the drop will reorder.
				if (DragVi != null &&
					DragVi.Back == vi.Back && vi.TheSide == DragVi.TheSide
					&& DragLocation.X - DragOffset.X + DragVi.Size.Width >
					vi.Pos.X && DragLocation.X - DragOffset.X < vi.Pos.X + vi.Size.Width
					&& DragLocation.Y > vi.Pos.Y + vi.Size.Height*BottomPorition
					&& vi.Next != null && DragLocation.Y < vi.Next.Pos.Y
					)
				{
                    extraOffset = -vi.Size.Height*TopPorition;
					Selected = null;
				}

				if (DragVi != null &&
					DragVi.Back == vi.Back && vi.TheSide == DragVi.TheSide
					&& DragLocation.X - DragOffset.X + DragVi.Size.Width >
					vi.Pos.X && DragLocation.X - DragOffset.X < vi.Pos.X + vi.Size.Width
					&& DragLocation.Y < vi.Pos.Y + vi.Size.Height * TopPorition
					&& vi.Prev != null && DragLocation.Y > vi.Prev.Pos.Y + vi.Prev.Size.Height
					)
				{
					extraOffset = vi.Size.Height * TopPorition;
					Selected = null;
				}

				var backgroundColor = vi.BackgroundColor;
				if (backgroundColor == Colors.Transparent)
					backgroundColor = TheBackgroundColor;

				// The fill reaches two units past the measured size to cover the text's right and
				// bottom edges.
				graphics.FillRectangle(backgroundColor, vi.Pos.X, vi.Pos.Y + extraOffset, vi.Size.Width + 2, vi.Size.Height + 2);

				var text = vi.WrappedContent;
				var font = vi.Font;
				if (text == "")
				{
					text = EmptyStringWord;
					font = new Font(font.Family, font.Size, FontStyle.Italic);
				}
				graphics.DrawText(font, vi.Color, vi.Pos + new PointF(0, extraOffset), text);
			}
			// SELECTED NODE

			if (Selected != null)
			{
				if (DragVi != Selected.ViewInfo)
				{
					switch (Selected.ThePart)
					{
						case ViewInfoPart.Part.Body:
						{
							graphics.DrawRectangle(SelectedBoxPen,
								Selected.ViewInfo.Pos.X - SelectedBoxPadding,
								Selected.ViewInfo.Pos.Y - SelectedBoxPadding,
								Selected.ViewInfo.Size.Width + SelectedBoxPadding*2,
								Selected.ViewInfo.Size.Height + SelectedBoxPadding*2
								);
							break;
						}
						case ViewInfoPart.Part.Line:
						{
							graphics.DrawLine(SelectedLinePen,
								Selected.ViewInfo.BackLinePos,
								Selected.ViewInfo.Back.GetForwardLinePos(Selected.ViewInfo.TheSide));
							break;
						}
						default:
						{
							throw new LogicException("Invalid ViewInfoPart.Part");
						}
					}
				}
			}

			// DRAGGING NODE

			if (DragBitmap != null)
			{
				PointF offset = new PointF(DragLocation.X - DragOffset.X, DragLocation.Y - DragOffset.Y);

				// With no target highlighted, the dragged box is shown still attached to its back
				// entry by a line.
				if (Selected == null)
					graphics.DrawLine(LineColor, DragVi.BackLinePos, DragVi.Back.GetForwardLinePos(DragVi.TheSide));

				graphics.DrawImage(DragBitmap, offset);
			}

			//DRAGGING LINE

			if (DragLineVi != null)
			{
				graphics.DrawLine(SelectedLinePen, LineStartPos, DragLocation);

				if (ModifierIndicator != null)
				{
					// The indicator sits just left of and below the cursor.
					graphics.DrawImage(ModifierIndicator, DragLocation + new PointF(-10, 10));
				}
			}
		}

		KeyDownRouter KeyDownHandlers;

		/// <summary>
		/// Returns the first entry in ViewInfos order that reports a part at loc, skipping the one
		/// passed as not, so a dragged box does not find itself.
		/// </summary>
		bool TryFindPart(PointF loc, out ViewInfoPart part, ViewInfo not = null)
		{
			foreach (var vi in ViewInfos)
			{
				if (vi == not)
					continue;

				if (vi.TryFindPart(out part, loc))
					return true;
			}

			part = null;
			return false;
		}

		/// <summary>
		/// Swaps in a rebuilt network and keeps the history, dropping ids the new network lacks.
		/// Back [4,8,9] with BackPos 2, where 8 is missing, becomes [4,9] with BackPos 1. FocusNode
		/// is set to the root here, and callers then set their own focus.
		/// </summary>
		void UpdateNetwork(Network network)
		{
			Network = network;

			Network.RemovingNode += RemovingNode;

			FocusNode = Network.Root;

			int i = 0;
			while (i < Back.Count)
			{
				if (!Network.HasNode(Back[i]))
				{
					Back.RemoveAt(i);
					if (BackPos >= i)
						BackPos--;
				}
				else
					i++;
			}
			if (Back.IsEmpty())
			{
				Back.Add(FocusNode.Id);
				BackPos = 0;
			}
			if (BackPos == -1)
				BackPos = 0;
		}

		/// <summary>
		/// Starts a fresh document: history and undo stack are cleared, and focus goes to the home
		/// node if one is found, else the root, without laying out.
		/// </summary>
		public void SetNetwork(Network network)
		{
			Network = network;

			Network.RemovingNode += RemovingNode;

			Back.Clear();
			BackPos = -1;

			Node home;

			if (TryFindHome(out home))
				SetFocus(home, false);
			else
				SetFocus(Network.Root, false);

			UndoStates.Clear();
			UndoStatesPos = -1;
		}
	}
}
