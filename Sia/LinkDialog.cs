/*
 * A dialog for choosing the parent, with and child nodes of a link, either editing an existing
 * triple or creating a new one. Each of the three combo boxes lists the network's unique nodes
 * plus a trailing "<New>" item. Choosing that item, or nothing, makes the box editable so a new
 * name can be typed. OK sets OKed and closes. The caller then reads the Is*Selected, *Text and
 * Selected* members to build the link.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Sia;

namespace Sia
{
	public class LinkDialog : Dialog
	{
		Network Network;
		Triple Triple;

		/// <summary>
		/// Text of the trailing pseudo-item in each list. The index handlers also write it into a
		/// box when that box becomes editable.
		/// </summary>
		public const string NewText = "<New>";

		/// <summary>
		/// A combo box whose ReadOnly state can be flipped from a right-click menu or a Control+N
		/// key route, switching between picking an existing node and typing a new one.
		/// </summary>
		class NodeSelector : GarsaNo.Eto.GtComboBox
		{
			public NodeSelector()
			{
				var routeClick = new GarsaNo.Eto.MouseRouter(this);
				routeClick.RightClick += HandleRightClick;

				var routeKey = new GarsaNo.Eto.KeyDownRouter(this);
				routeKey.Control.N += (object s, KeyEventArgs e) =>
				{
					ToggleNewNode();
				};
			}

			void HandleRightClick(object s, EventArgs e)
			{
				// The item is checked while the box is editable, meaning new-node mode. Clicking
				// it flips that state.
				var menu = new ContextMenu
				{
					Items =
					{
						new CheckMenuItem(new CheckCommand(
						(object s2, EventArgs e2) =>
						{
							ToggleNewNode();
						})
						{
							MenuText = "New",
							Image = Bitmap.FromResource("Sia.Icons.NewNode_16x16.png"),
							Checked = !ReadOnly,
						}),
					},
				};
				menu.Show(this);
			}

			void ToggleNewNode()
			{
				ReadOnly = !ReadOnly;
			}
		}

		class ParentWithLabelClass : Drawable
		{
			Pen Pen = new Pen(Colors.Black, 1);
			public ParentWithLabelClass()
			{
				ClientSize = new Size(12, 10);
				Paint += (s, e) =>
				{
					var g = e.Graphics;
					// Draws a full-width horizontal line at the floored vertical middle. For the
					// 10-pixel height that is y = 5.
					g.DrawLine(Pen, 0, (float)System.Math.Floor(ClientSize.Height / 2f), ClientSize.Width, (float)System.Math.Floor(ClientSize.Height / 2f));
				};
			}
		}

		class WithChildLabelClass : Drawable
		{
			Pen Pen = new Pen(Colors.Black, 1);
			public WithChildLabelClass()
			{
				ClientSize = new Size(15, 10);
				Paint += (s, e) =>
				{
					var g = e.Graphics;
					g.DrawLine(Pen, 0, (float)System.Math.Floor(ClientSize.Height / 2f), ClientSize.Width / 2f, (float)System.Math.Floor(ClientSize.Height / 2f));
					// A line runs to the middle, then a triangle 4 pixels tall points right. For
					// 15x10 its corners are (7.5,7), (15,5) and (7.5,3).
					g.FillPolygon(Colors.Black, new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f + 2), new PointF(ClientSize.Width, ClientSize.Height / 2f), new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f - 2));
				};
			}
		}

		/// <summary>
		/// All three boxes start read-only. With draws its text in the canvas colour for With.
		/// </summary>
		NodeSelector Parent = new NodeSelector { ReadOnly = true, Size = new Size(150, 21) },
					With = new NodeSelector { ReadOnly = true, Size = new Size(150, 21), TextColor = Canvas.WithColor },
					Child = new NodeSelector { ReadOnly = true, Size = new Size(150, 21) };

		ParentWithLabelClass ParentWithLabel = new ParentWithLabelClass();
		WithChildLabelClass WithChildLabel = new WithChildLabelClass();

		/// <summary>
		/// Set true only by OkClicked. Cancel leaves it false.
		/// </summary>
		public bool OKed = false;

		Button Cancel = new Button { Text = "Cancel" }, Ok = new Button { Text = "Ok" };

		VirtualNodeList ParentNodes, WithNodes, ChildNodes;

		/// <summary>
		/// Finds the node's position with == and selects that index. A node not in the list throws
		/// LogicException.
		/// </summary>
		void Select(VirtualNodeList nodes, NodeSelector box, Node node)
		{
			int i = nodes.Nodes.FindIndex((Node n) => n == node);
			if (i == -1)
				throw new GarsaNo.LogicException("Can not find Node in ComboBox");
			box.SelectedIndex = i;
		}

		public LinkDialog(Network network, Triple triple)
		{
			Network = network;
			Triple = triple;

			if (Triple == null)
				Title = "New Link";
			else
				Title = "Edit Link";

			Cancel.Click += Close;
			AbortButton = Cancel;

			Ok.Click += OkClicked;
			DefaultButton = Ok;

			// Each list comes from UniqueNodes, which is given the triple's existing node when
			// editing and null for a new link.
			ParentNodes = new VirtualNodeList(Network.UniqueNodes(Triple == null ? null : Triple.Parent, Network.GetNodes()));
			WithNodes = new VirtualNodeList(Network.UniqueNodes(Triple == null ? null : Triple.With, Network.GetNodes()));
			ChildNodes = new VirtualNodeList(Network.UniqueNodes(Triple == null ? null : Triple.Child, Network.GetNodes()));

			Parent.DataStore = ParentNodes;
			With.DataStore = WithNodes;
			Child.DataStore = ChildNodes;

			// Index -1 (no selection), or the last index (the <New> item), shows NewText and makes
			// the box editable. Any real node makes it read-only. For example, with 3 nodes Count
			// is 4, so index 3 is <New>.
			Parent.SelectedIndexChanged += (s, e) =>
				{
					if (Parent.SelectedIndex == -1 || Parent.SelectedIndex == ParentNodes.Count - 1)
					{
						Parent.Text = NewText;
						Parent.ReadOnly = false;
					}
					else
					{
						Parent.ReadOnly = true;
					}
				};
			With.SelectedIndexChanged += (s, e) =>
				{
					if (With.SelectedIndex == -1 || With.SelectedIndex == WithNodes.Count - 1)
					{
						With.Text = NewText;
						With.ReadOnly = false;
					}
					else
					{
						With.ReadOnly = true;
					}
				};
			Child.SelectedIndexChanged += (s, e) =>
				{
					if (Child.SelectedIndex == -1 || Child.SelectedIndex == ChildNodes.Count - 1)
					{
						Child.Text = NewText;
						Child.ReadOnly = false;
					}
					else
					{
						Child.ReadOnly = true;
					}
				};

			// When editing, the boxes start on the triple's current nodes. A new link leaves them
			// unselected.
			if (Triple != null)
			{
				Select(ParentNodes, Parent, Triple.Parent);
				Select(WithNodes, With, Triple.With);
				Select(ChildNodes, Child, Triple.Child);
			}

			Content = new TableLayout
			{
				Rows =
				{
					new TableRow(
						new TableLayout
						{
							Padding = new Padding(10),
							Spacing = new Size(5, 5),
							Rows = { new TableRow(
                                Parent, ParentWithLabel,
                                With, WithChildLabel,
                                Child) }
						}
					),
					new TableRow(
						new TableLayout
						{
							Padding = new Padding(10),
							Spacing = new Size(5, 5),
							Rows = { new TableRow { ScaleHeight = false, Cells = { null, Cancel, Ok } } }
						}
					),
				}
			};

			Parent.Focus();
		}

		/// <summary>
		/// SelectedValue is the item built by VirtualNodeList, so this is also true when
		/// &lt;New&gt; is chosen.
		/// </summary>
		public bool IsParentSelected
		{
			get
			{
				return Parent.SelectedValue != null;
			}
		}

		/// <summary>
		/// Holds the text typed into an editable box, such as a new node name.
		/// </summary>
		public string ParentText
		{
			get
			{
				return Parent.Text;
			}
		}

		/// <summary>
		/// Returns the Node kept in the selected item's Tag. It throws LogicException when nothing
		/// is selected, or when &lt;New&gt; is selected, because &lt;New&gt; has a null Tag. The
		/// setter selects through Select and so throws for nodes not in the list.
		/// </summary>
		public Node SelectedParent
		{
			get
			{
				var o = Parent.SelectedValue;
				if (!(o is ListItem))
					throw new GarsaNo.LogicException("Parent selected value is not a ListItem");
				var li = o as ListItem;
				if (!(li.Tag is Node))
					throw new GarsaNo.LogicException("Parent selected value is not a ListItem containing a Node");
				return li.Tag as Node;
			}
			set
			{
				Select(ParentNodes, Parent, value);
			}
		}

		public bool IsWithSelected
		{
			get
			{
				return With.SelectedValue != null;
			}
		}

		public string WithText
		{
			get
			{
				return With.Text;
			}
		}

		/// <summary>
		/// Works the same way as SelectedParent for the With box, but has no setter.
		/// </summary>
		public Node SelectedWith
		{
			get
			{
				var o = With.SelectedValue;
				if (!(o is ListItem))
					throw new GarsaNo.LogicException("With selected value is not a ListItem");
				var li = o as ListItem;
				if (!(li.Tag is Node))
					throw new GarsaNo.LogicException("With selected value is not a ListItem containing a Node");
				return li.Tag as Node;
			}
		}

		public bool IsChildSelected
		{
			get
			{
				return Child.SelectedValue != null;
			}
		}

		public string ChildText
		{
			get
			{
				return Child.Text;
			}
		}

		/// <summary>
		/// Works the same way as SelectedParent for the Child box, but has no setter.
		/// </summary>
		public Node SelectedChild
		{
			get
			{
				var o = Child.SelectedValue;
				if (!(o is ListItem))
					throw new GarsaNo.LogicException("Child selected value is not a ListItem");
				var li = o as ListItem;
				if (!(li.Tag is Node))
					throw new GarsaNo.LogicException("Child selected value is not a ListItem containing a Node");
				return li.Tag as Node;
			}
		}

		/// <summary>
		/// Presents the node list as combo items plus one trailing &lt;New&gt; item. Items are
		/// built anew on each index read, and writes through the indexer are ignored.
		/// </summary>
		class VirtualNodeList : System.Collections.Generic.IReadOnlyList<object>
        {
			public System.Collections.Generic.List<Node> Nodes;

			public VirtualNodeList(System.Collections.Generic.List<Node> nodes)
			{
				Nodes = nodes;
			}

			public int Count
			{
				// One more than the node count, to leave room for the <New> slot.
				get { return Nodes.Count + 1; }
			}

			public object this[int index]
			{
				get {
					// Any index at or beyond the node count yields the <New> item, whose Tag is
					// null.
					if (index >= Nodes.Count)
						return new ImageListItem { Text = NewText, Tag = null };
					else
						return new ImageListItem { Text = Nodes[index].Content, Tag = Nodes[index] };
				}
				set { }
			}

			/// <summary>
			/// Enumerates through the indexer, so the last item yielded is the &lt;New&gt; entry.
			/// </summary>
			public System.Collections.Generic.IEnumerator<object> GetEnumerator()
			{
				for (int i = 0; i < Count; i++)
				{
					yield return this[i];
				}
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}
		}

		/// <summary>
		/// Adapts the dialog's Close method to the Click handler signature.
		/// </summary>
		void Close(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Records acceptance before closing, so the caller can tell OK from Cancel once the dialog
		/// is gone.
		/// </summary>
		void OkClicked(object sender, EventArgs e)
		{
			OKed = true;
			Close();
		}
    }
}
