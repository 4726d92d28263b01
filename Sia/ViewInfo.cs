/*
 * Holds the layout and display state of one box on the canvas, either a node or the With node of a
 * triple, and links boxes into a graph through Back, Forward, Next and Prev. The constructor
 * word-wraps the node's content into WrappedContent against limits measured in widths and heights
 * of the letter "m", and truncates with an ellipsis when the height limit is passed. TryFindPart
 * hit-tests a point against the box and against the line back to its Back box. It returns a
 * ViewInfoPart, which HandleRightClick uses to choose which context menu to show and which canvas
 * action each item calls.
 */
using Eto.Drawing;
using Eto.Forms;
using GarsaNo;
using System;
using System.Reflection;
namespace Sia
{
	internal class ViewInfo
	{
		public Triple Triple;
		public Node Node;
		public string WrappedContent;
		/// <summary>
		/// Descendant boxes draw their back line from their left edge and Ancestor boxes from their
		/// right edge; the Focus box has no back line, and the line position getters throw for it.
		/// </summary>
		public enum Side { Focus, Ancestor, Descendant }
		public Side TheSide;
		public ViewInfo Back; // to parent, child or focus
		public ViewInfo Forward; // to primitives
		public ViewInfo Next; // next in line
		public ViewInfo Prev; // prev in line

		public bool IsNode { get { return Node != null; } }
		/// <summary>
		/// The node whose text is shown: Node itself, or the triple's With node when this box
		/// stands for a triple rather than a node.
		/// </summary>
		public Node GetNode { get { return Node == null ? Triple.With : Node; } }

		public PointF Pos;
		public SizeF Size;
		public int NumParentStubs, NumChildStubs;
		public Color BackgroundColor = Colors.Transparent;
		public Color Color;
		public Font Font;

		/// <summary>
		/// Where this box's line to Back starts: the left edge for a Descendant, the right edge for
		/// an Ancestor, always LineGap outside the box and at its vertical centre.
		/// </summary>
		public PointF BackLinePos
		{
			get
			{
				switch (TheSide)
				{
					case Side.Descendant: return LineToParentPos;
					case Side.Ancestor: return LineToChildPos;
					case Side.Focus: throw new LogicException("BackLinePos() called on Focus");
					default: throw new LogicException("BackLinePos() Invalid Side");
				}
			}
		}
		public PointF LineToParentPos { get { return new PointF(Pos.X - Canvas.LineGap, Pos.Y + Size.Height / 2); } }
		public PointF LineToChildPos { get { return new PointF(Pos.X + Size.Width + Canvas.LineGap, Pos.Y + Size.Height / 2); } }
		/// <summary>
		/// Where a line to a box on the given side leaves this box, mirroring BackLinePos, so a
		/// Descendant's back line joins its own left point to its Back's right point.
		/// </summary>
		public PointF GetForwardLinePos(Side side)
		{
			switch (side)
			{
				case Side.Descendant: return new PointF(Pos.X + Size.Width + Canvas.LineGap, Pos.Y + Size.Height / 2);
				case Side.Ancestor: return new PointF(Pos.X - Canvas.LineGap, Pos.Y + Size.Height / 2);
				case Side.Focus: throw new LogicException("ForwardLinePos() called to Focus");
				default: throw new LogicException("BackLinePos() Invalid Side");
			}
		}

		/// <summary>
		/// Builds WrappedContent from the content's newline-separated lines, measuring each with
		/// fontForTruncating; the text is limited to MaxMsWidth widths and MaxMsHeight heights of
		/// "m" in that font.
		/// </summary>
		public ViewInfo(Triple triple, Node node, Side side, Font fontForTruncating)
		{
			Triple = triple;
			Node = node;
			TheSide = side;
			Back = null;
			Forward = null;
			Next = null;
			Prev = null;
			NumChildStubs = 0;
			NumParentStubs = 0;
			Font = null;
			// With no node given, the text comes from the triple's With node.
			if (node == null)
				node = GetNode;
			WrappedContent = "";
			SizeF mSize = fontForTruncating.MeasureString("m");

			int index = 0;
			float totalHeight = 0;
			do
			{
				int next = node.Content.IndexOf('\n', index);
				if (next == -1)
					next = node.Content.Length;
				string line;
				for (; ; )
				{
					line = node.Content.Substring(index, next - index);
					SizeF lineSize;
					// Empty lines still take the height of one "m", so blank lines keep their
					// spacing.
					if (line == "")
						lineSize = new SizeF(0, mSize.Height);
					else
						lineSize = fontForTruncating.MeasureString(line);
					totalHeight += lineSize.Height;

					// Once the total height passes the limit, the line being measured is dropped.
					// The last line already kept is shortened a character at a time until it plus
					// "…" fits the width, and construction stops.
					if (totalHeight > mSize.Height * MaxMsHeight)
					{
						// truncate to last break
						int lastBreak = WrappedContent.LastIndexOf('\n');
						int last = WrappedContent.Length;
						string lineToBeat;
						for (; ; )
						{
							lineToBeat = WrappedContent.Substring(lastBreak + 1, last - lastBreak - 1) + "…";
							lineSize = fontForTruncating.MeasureString(lineToBeat);
							if (lineSize.Width <= mSize.Width * MaxMsWidth)
								break;
							last--;
						}
						WrappedContent = WrappedContent.Substring(0, lastBreak + 1) + lineToBeat;
						return;
					}

					// An over-wide line is split at the last break character that leaves a fitting
					// prefix. A space at the split is dropped, while a tab or dash stays at the
					// end of the prefix. Example: for "ab-cd ef", if "ab-cd" is too wide the next
					// try is "ab-", and index then advances by 3, so "cd ef" is measured next.
					if (lineSize.Width > mSize.Width * MaxMsWidth)
					{
						// need to split into lines
						int lineBreak = line.LastIndexOfAny(LineBreakChars, line.Length - 1);
						for (; ; )
						{
							// No break character gives a fitting prefix, so the line is cut at the
							// last character that fits, and the rest is measured on the next pass.
							if (lineBreak == -1)
							{
								// truncate to last char
								int last = line.Length;
								string lineToBeat;
								for (; ; )
								{
									lineToBeat = line.Substring(0, last);
									lineSize = fontForTruncating.MeasureString(lineToBeat);
									if (lineSize.Width <= mSize.Width * MaxMsWidth)
										break;
									last--;
								}
								if (WrappedContent != "")
									WrappedContent += "\n";
								WrappedContent += lineToBeat;
								index += lineToBeat.Length;
								break;
							}
							string lineToBeat2 = line.Substring(0, lineBreak);
							bool keepChar = false;
							if (line[lineBreak] != ' ')
								keepChar = true;
							if (keepChar)
								lineToBeat2 += line[lineBreak];
							lineSize = fontForTruncating.MeasureString(lineToBeat2);
							if (lineSize.Width <= mSize.Width * MaxMsWidth)
							{
								if (WrappedContent != "")
									WrappedContent += "\n";
								WrappedContent += lineToBeat2;
								// Skips a dropped space so the next line starts after it; a kept
								// break character is already counted in the prefix length.
								index += lineToBeat2.Length + (keepChar ? 0 : 1);
								break;
							}

							lineBreak = line.LastIndexOfAny(LineBreakChars, lineBreak - 1);
						}
						// Re-measures the rest of the same source line, from the advanced index up
						// to the same newline.
						continue;
					}
					break;
				}
				if (WrappedContent != "")
					WrappedContent += "\n";
				WrappedContent += line;
				// Steps past the newline so the next source line begins after it; at the end of
				// the content, index stays at Length and the loop ends.
				index = next;
				if (index < node.Content.Length)
					index++;
			} while (index < node.Content.Length);
		}
		/// <summary>
		/// Characters at which an over-wide line may be broken: space, tab, hyphen, en dash and em
		/// dash.
		/// </summary>
		static char[] LineBreakChars = new char[] { ' ', '\t', '-', '–', '—' };
		private const int MaxMsWidth = 25, MaxMsHeight = 25;

		/// <summary>
		/// Hit-tests the point first against the box, edges included, then against the straight
		/// line from BackLinePos to the matching forward point on Back; a box without Back can only
		/// match on its body.
		/// </summary>
		public bool TryFindPart(out ViewInfoPart part, PointF point)
		{
			// first look at the body
			if (point.X >= Pos.X && point.X <= Pos.X + Size.Width
				&& point.Y >= Pos.Y && point.Y <= Pos.Y + Size.Height)
			{
				part = new ViewInfoPart(this, ViewInfoPart.Part.Body, 0);
				return true;
			}

			if (Back == null)
			{
				part = null;
				return false;
			}

			// find the nearest point on the line
			PointF point1 = BackLinePos;
			PointF unitVector = Back.GetForwardLinePos(TheSide) - point1;
			float lineLength = (float)Math.Sqrt(unitVector.X * unitVector.X + unitVector.Y * unitVector.Y);
			// proportionRaw is the point's projection onto the line as a fraction, 0 at this box's
			// end and 1 at Back's end; unitVector holds the whole line vector, not a unit one.
			// Example: a line from (0,0) to (10,0) and the point (4,2) give 0.4, which is 4 units
			// along, with nearest point (4,0) at distance 2.
			float proportionRaw = -(unitVector.Y * point1.Y + unitVector.X * point1.X - unitVector.Y * point.Y - unitVector.X * point.X) / (unitVector.X * unitVector.X + unitVector.Y * unitVector.Y);
			float unitVectorProportion = proportionRaw * lineLength;
			// Points that project more than 5 units beyond either end are rejected, so a click
			// just past an end still counts, and the proportion may then fall slightly outside 0
			// to 1.
			if (unitVectorProportion < -5 || unitVectorProportion > lineLength + 5) // some limit
			{
				part = null;
				return false;
			}
			PointF nearest = new PointF(point1.X + unitVector.X * proportionRaw, point1.Y + unitVector.Y * proportionRaw);
			PointF diff = new PointF(nearest.X - point.X, nearest.Y - point.Y);
			if (Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y) < Canvas.LineSelectDistance)
			{
				// Proportion keeps proportionRaw unclamped.
				part = new ViewInfoPart(this, ViewInfoPart.Part.Line, proportionRaw);
				return true;
			}
			part = null;
			return false;
		}

		/// <summary>
		/// Shows a context menu for the clicked part: a node body, a triple body or a link line.
		/// Each menu command has its own try/catch because it runs when the item is clicked, after
		/// this method's try block has returned; all errors go to canvas.UnhandledException.
		/// </summary>
		public void HandleRightClick(Canvas canvas, ViewInfoPart part, object sender, MouseEventArgs e)
		{
			try
			{
				if (part.ThePart == ViewInfoPart.Part.Body)
				{
					if (part.ViewInfo.IsNode)
					{
						var contextMenu = new ContextMenu();
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.EditNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Edit", Shortcut = Keys.F2, Image = Bitmap.FromResource("Sia.Icons.Edit_16x16.png", Assembly.GetExecutingAssembly()) }));
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.NewChildNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "New Child", Shortcut = Keys.Space, Image = Bitmap.FromResource("Sia.Icons.NewNode_16x16.png", Assembly.GetExecutingAssembly()) }));
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.NewLink(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "New Link", Shortcut = Keys.Enter, Image = Bitmap.FromResource("Sia.Icons.NewLink_16x16.png", Assembly.GetExecutingAssembly()) }));
						// Delete and Cut are disabled for the network's root node.
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.DeleteNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Delete", Shortcut = Keys.Delete, Enabled = Node != canvas.Network.Root, Image = Bitmap.FromResource("Sia.Icons.Delete_16x16.png", Assembly.GetExecutingAssembly()) }));
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.SortChildren(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Sort Children", Enabled = IsNode && Node.NumChildren >= 2 }));
						contextMenu.Items.Add(new SeparatorMenuItem());
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.CutNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Cut", Shortcut = Keys.Control | Keys.X, Enabled = Node != canvas.Network.Root, Image = Bitmap.FromResource("Sia.Icons.Cut_16x16.png", Assembly.GetExecutingAssembly()) }));
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.CopyNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Copy", Shortcut = Keys.Control | Keys.C, Image = Bitmap.FromResource("Sia.Icons.Copy_16x16.png", Assembly.GetExecutingAssembly()) }));
						// Paste is enabled only when the clipboard holds text.
						contextMenu.Items.Add(new ButtonMenuItem(new Command((s, ce) => { try { canvas.PasteNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
						{ MenuText = "Paste", Shortcut = Keys.Control | Keys.V, Enabled = new Clipboard().Text != null, Image = Bitmap.FromResource("Sia.Icons.Paste_16x16.png", Assembly.GetExecutingAssembly()) }));
						contextMenu.Items.Add(new SeparatorMenuItem());
						// The Is submenu lists each class returned by FindParents over the "is"
						// and "class" nodes as a check item; clicking a checked item clears that
						// class, and clicking an unchecked one sets it.
						var submenu = contextMenu.Items.GetSubmenu("Is", 0, true, true);
						NodesSet nodesSet = canvas.Network.FindNodes("is");
						NodesSet nodesClass = canvas.Network.FindNodes("class");
						foreach (Node aclass in canvas.Network.FindParents(nodesSet, nodesClass))
						{
							// The item is checked when Node.HasChild finds aclass through the "is"
							// nodes.
							bool contains = Node.HasChild(nodesSet, new NodesSet(aclass));
							CheckCommand command;
							if (contains)
								command = new CheckCommand((s, ce) => { try { canvas.ClearNodeClass(this, aclass); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } }) { MenuText = aclass.Content, Checked = contains };
							else
								command = new CheckCommand((s, ce) => { try { canvas.SetNodeClass(this, aclass); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } }) { MenuText = aclass.Content, Checked = contains };
							submenu.Items.Add(new CheckMenuItem(command));
						}
						// With no classes, the submenu is disabled and given a placeholder item
						// rather than left empty.
						if (submenu.Items.Count == 0)
						{
							submenu.Enabled = false;
							submenu.Items.Add(new ButtonMenuItem() { Text = "Dummy" });
						}
						contextMenu.Show(canvas);
					}
					else
					{
						// A triple's box offers only edit, delete and copy of its With node.
						new ContextMenu
						{
							Items = {
								new ButtonMenuItem(new Command((s, ce) => { try { canvas.EditWithNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
								{ MenuText = "Edit", Shortcut = Keys.F2, Image = Bitmap.FromResource("Sia.Icons.Edit_16x16.png", Assembly.GetExecutingAssembly()) }),
								new ButtonMenuItem(new Command((s, ce) => { try { canvas.DeleteWithNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
								{ MenuText = "Delete", Shortcut = Keys.Delete, Enabled = Node != canvas.Network.Root, Image = Bitmap.FromResource("Sia.Icons.Delete_16x16.png", Assembly.GetExecutingAssembly()) }),
								new SeparatorMenuItem(),
								new ButtonMenuItem(new Command((s, ce) => { try { canvas.CopyWithNode(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
								{ MenuText = "Copy", Shortcut = Keys.Control | Keys.C, Image = Bitmap.FromResource("Sia.Icons.Copy_16x16.png", Assembly.GetExecutingAssembly()) })
							},
						}.Show(canvas);
					}
				}
				else if (part.ThePart == ViewInfoPart.Part.Line)
				{
					// A line offers editing or deleting the link it draws.
					new ContextMenu
					{
						Items = {
							new ButtonMenuItem(new Command((s, ce) => { try { canvas.EditLink(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
							{ MenuText = "Edit", Shortcut = Keys.F2, Image = Bitmap.FromResource("Sia.Icons.Edit_16x16.png", Assembly.GetExecutingAssembly()) }),
							new ButtonMenuItem(new Command((s, ce) => { try { canvas.DeleteLink(this, ce); } catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); } })
							{ MenuText = "Delete", Shortcut = Keys.Delete, Image = Bitmap.FromResource("Sia.Icons.Delete_16x16.png", Assembly.GetExecutingAssembly()) }) },
					}.Show(canvas);
				}
			}
			catch (Exception x) { canvas.UnhandledException(this, new UnhandledExceptionEventArgs(x, false)); }
		}

		/// <summary>
		/// Vertical centre of the box, the same y that the line endpoints use.
		/// </summary>
		public float MidY { get { return Pos.Y + Size.Height / 2; } }
	}

}
