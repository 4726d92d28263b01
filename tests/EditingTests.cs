/*
 * Drives Sia's main window as a person would and checks the network it edits. Each test builds a
 * window from "PARENT|LABEL|CHILD" links and hovers a node or label to select it. It queues
 * answers with Ui.Answer before the key, click or drag that opens a dialog or menu, then compares
 * a node's children written as "LABEL>CHILD". When one action opens several dialogs or menus,
 * their handlers are passed in the order they open. Many tests chain steps, so each assertion
 * depends on the network left by the steps before it.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using GarsaNo.Eto;
using Sia;
using Xunit;

namespace Tests
{
	public class EditingTests
	{
		/// <summary>
		/// The node dialog filled in: its text, then a label picked from the With list, or typed
		/// new after a key in the box, or left as it is (null).
		/// </summary>
		static Func<object, DialogResult> NodeDialog(string text, string pick = null, string typed = null) => asked =>
		{
			// The handler receives the dialog as object, and the cast fails the test if the action
			// opened something else, such as a message box.
			var dialog = (Dialog)asked;
			// Single() fails the test if the dialog ever has no text area, or more than one.
			dialog.Children.OfType<TextArea>().Single().Text = text;
			var with = dialog.Children.OfType<ComboBox>().Single();
			if (pick != null)
				with.SelectedIndex = with.Items.Select(item => item.Text).ToList().IndexOf(pick);
			if (typed != null)
			{
				// A plain letter key goes to the box first, as when a person starts typing;
				// setting Text then replaces whatever that key put there with the whole label.
				Ui.Key(with, Keys.O, 'o');
				with.Text = typed;
			}
			// Presses the Ok button as a person would, besides returning Ok as the answer.
			Ui.Press(dialog, "Ok");
			return DialogResult.Ok;
		};

		/// <summary>
		/// The text box inside a GtComboBox, which receives the keys and typing.
		/// </summary>
		static TextBox TextOf(GtComboBox box) => box.Children.OfType<TextBox>().Single();

		/// <summary>
		/// The GtComboBoxes of the link dialog in child order, which the tests read as parent,
		/// label and child.
		/// </summary>
		static GtComboBox[] Boxes(object dialog) => ((Dialog)dialog).Children.OfType<GtComboBox>().ToArray();

		[Fact]
		public void EditChangesTheTextAndTheLabelOfTheParentLink()
		{
			// An empty middle part makes an unlabelled link, which prints as nothing before '>'.
			var form = SiaUi.Form(SiaUi.Links("root||home", "home|likes|cat", "home||dog"));
			form.Hover("dog");
			Ui.Answer(NodeDialog("puppy", pick: "likes"));
			// F2 edits the hovered node. Its text becomes puppy and home's link to it gets the
			// label likes, while it keeps its place after cat.
			form.Key(Keys.F2);
			Assert.Equal("likes>cat likes>puppy", form.Children("home"));

			// Hovering a label selects the label node, and F2 then renames it. Every link using it
			// changes, so both of home's links read loves.
			form.Hover("likes");
			Ui.Answer(NodeDialog("loves"));
			form.Key(Keys.F2);
			Assert.Equal("loves>cat loves>puppy", form.Children("home"));
		}

		[Fact]
		public void ANewLabelTypedInTheWithBoxLabelsTheLink()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||dog"));
			form.Hover("dog");
			// Typing a label that is in no list makes a new label node for the parent link.
			Ui.Answer(NodeDialog("dog", typed: "owns"));
			form.Key(Keys.F2);
			Assert.Equal("owns>dog", form.Children("home"));

			form.Hover("home");
			Ui.Answer(NodeDialog("cat", typed: "feeds"));
			// Space on a node adds a new child under it, here cat labelled with the newly typed
			// feeds, placed after dog.
			form.Key(Keys.Space);
			Assert.Equal("owns>dog feeds>cat", form.Children("home"));
		}

		[Fact]
		public void ShiftEnterPutsANewlineInTheText()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home"));
			form.Hover("home");
			Ui.Answer(asked =>
			{
				var dialog = (Dialog)asked;
				var text = dialog.Children.OfType<TextArea>().Single();
				// A Range end is inclusive, so (2, 1) is an empty selection: a caret between "ho"
				// and "me".
				text.Selection = new Range<int>(2, 1);
				// The dialog reports Shift+Enter as handled. The final text "ho\nme" shows that
				// the newline went in at the caret and that the plain Enter sent after it added
				// none.
				Assert.True(Ui.Key(dialog, Keys.Shift | Keys.Enter).Handled);
				Ui.Key(text, Keys.Enter);
				return DialogResult.Ok;
			});
			form.Key(Keys.F2);
			// Texts()[0] is the first text painted, which these tests read as the node in focus.
			Assert.Equal("ho\nme", form.Texts()[0]);
		}

		[Fact]
		public void NewChildAddsANodeUnderAnExistingLabel()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home|likes|cat"));
			form.Hover("home");
			Ui.Answer(NodeDialog("bird", pick: "likes"));
			form.Key(Keys.Space);
			Assert.Equal("likes>cat likes>bird", form.Children("home"));

			// The right-click opens the context menu, Choose picks New Child, and the next handler
			// fills the node dialog; with no label picked, the link to fish is unlabelled.
			Ui.Answer(Ui.Choose("New Child"), NodeDialog("fish"));
			form.RightClick(form.Hover("cat"));
			Assert.Equal(">fish", form.Children("cat"));
		}

		[Fact]
		public void NewLinkTakesNodesPickedFromTheListsOrTypedNew()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home|likes|c"));
			form.Hover("home");
			Ui.Answer(dialog =>
			{
				var boxes = Boxes(dialog);
				// The link dialog opens with the hovered node already in the parent box.
				Assert.Equal("home", boxes[0].Text);
				// Single letters complete to existing nodes, l to likes and a to a, so the new
				// link is likes>a to the existing a.
				Ui.Key(TextOf(boxes[1]), Keys.L, 'l');
				Ui.Key(TextOf(boxes[2]), Keys.A, 'a');
				Ui.Press((Dialog)dialog, "Ok");
				return DialogResult.Ok;
			});
			// Enter on a node opens the link dialog.
			form.Key(Keys.Enter);
			Assert.Equal(">a likes>c likes>a", form.Children("home"));

			// Three handlers serve one right-click: the canvas menu, the link dialog, and the menu
			// that the child box opens at the right-click below.
			Ui.Answer(Ui.Choose("New Link"), dialog =>
			{
				var boxes = Boxes(dialog);
				// Ctrl+N switches a box to a new node, so the typed text makes the new nodes sun
				// and warms instead of completing to existing ones.
				Ui.Key(boxes[0], Keys.Control | Keys.N);
				Ui.Type(TextOf(boxes[0]), "sun");
				Ui.Key(boxes[1], Keys.Control | Keys.N);
				Ui.Type(TextOf(boxes[1]), "warms");
				// Right-clicking the child box opens its own menu, answered with New by the third
				// handler, which has the same effect as Ctrl+N.
				Ui.Click(boxes[2], 1, 1, MouseButtons.Alternate);
				Ui.Type(TextOf(boxes[2]), "sea");
				Ui.Press((Dialog)dialog, "Ok");
				return DialogResult.Ok;
			}, Ui.Choose("New"));
			form.RightClick(form.Where("home") + new PointF(2, 2));
			// home's children are unchanged because the new link hangs from sun.
			Assert.Equal(">a likes>c likes>a", form.Children("home"));
			Assert.Equal("warms>sea", form.Children("sun"));
		}

		[Fact]
		public void EditLinkKeepsTheLinksPlaces()
		{
			// b is a child of both home and root; Line uses the first view of b, and the parent
			// box shows it is the one under home.
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home||b", "home|likes|c", "root||b"));
			var line = form.Line("b");
			// Pointing at a line selects that link rather than a node, so F2 edits the link.
			Ui.Move(form.Canvas(), line.X, line.Y);
			Ui.Answer(dialog =>
			{
				var boxes = Boxes(dialog);
				// The dialog is filled from the link, and the missing label shows as an empty box.
				Assert.Equal(new[] { "home", "", "b" }, boxes.Select(box => box.Text));
				Ui.Key(TextOf(boxes[1]), Keys.L, 'l');
				Ui.Press((Dialog)dialog, "Ok");
				return DialogResult.Ok;
			});
			form.Key(Keys.F2);
			// The relabelled link keeps its place between a and c.
			Assert.Equal(">a likes>b likes>c", form.Children("home"));
			var b = form.Network().GetNodes().Single(node => node.Content == "b");
			Node first;
			// b's first parent is still home, so the edit did not move the link in b's parent list
			// either.
			Assert.True(b.TryGetFirstParent(out first));
			Assert.Equal("home", first.Content);
		}

		[Fact]
		public void DeleteRemovesANodeWithItsLinksAndMovesTheFocusOff()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "root||likes", "home|likes|cat", "cat|likes|fish", "home||dog"));
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Hover("home");
			form.Key(Keys.Delete);
			// Single checks that exactly one question was asked for this step.
			Assert.Equal("Delete node 'home'?", Ui.Asked.Single());
			// With home gone, the focus moves to its parent root.
			Assert.Equal("root", form.Texts()[0]);

			form.Hover("likes");
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Key(Keys.Delete);
			// Deleting home removed its link to cat, so only cat to fish still uses likes, hence
			// "1 link".
			Assert.Equal("Delete node 'likes', used in 1 link?", Ui.Asked.Single());
			// cat's likes link to fish went away together with the label node.
			Assert.Equal("", form.Children("cat"));

			Ui.Answer(Ui.Reply(DialogResult.Ok));
			form.Hover("root");
			form.Key(Keys.Delete);
			// Deleting or cutting root is refused with a message that only needs Ok, and root
			// stays.
			Assert.Equal("You can not delete the root node", Ui.Asked.Single());
			Ui.Answer(Ui.Reply(DialogResult.Ok));
			form.Key(Keys.Control | Keys.X);
			Assert.Equal("You can not cut the root node", Ui.Asked.Single());
		}

		[Fact]
		public void TheFocusMovesToItsFirstParentElseFirstChildElseRoot()
		{
			// island and rock start separate trees that are not reached from root; island has the
			// child palm and no parent.
			var form = SiaUi.Form(SiaUi.Links("root||home", "island||palm", "rock||pebble"));
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Hover("home");
			form.Key(Keys.Delete);
			Assert.Equal("root", form.Texts()[0]);

			// Deleting island, which has no parent, moves the focus to its first child palm.
			// Deleting palm, which then has no parent or child, moves it to root.
			foreach (var (node, next) in new[] { ("island", "palm"), ("palm", "root") })
			{
				// Edit > Find is answered with the node's text to reach each node before hovering
				// it.
				Ui.Answer(asked =>
				{
					((Dialog)asked).Children.OfType<TextBox>().Single().Text = node;
					Ui.Press((Dialog)asked, "Ok");
					return DialogResult.Ok;
				});
				form.Click("&Edit", "&Find");
				Ui.Answer(Ui.Reply(DialogResult.Yes));
				form.Hover(node);
				form.Key(Keys.Delete);
				Assert.Equal(next, form.Texts()[0]);
			}
		}

		[Fact]
		public void DeleteRemovesALinkFromItsLineOrItsLabel()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home|likes|b"));
			// The context menu's Delete is answered first and the question second, which is why
			// the question is Ui.Asked[1].
			Ui.Answer(Ui.Choose("Delete"), Ui.Reply(DialogResult.Yes));
			form.RightClick(form.Line("a"));
			Assert.Equal("Delete child link to 'a'?", Ui.Asked[1]);
			Assert.Equal("likes>b", form.Children("home"));

			form.Hover("likes");
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Key(Keys.Delete);
			// Deleting from a label asks about that single link, and the child b stays in the
			// network.
			Assert.Equal("Delete link 'likes' → 'b'?", Ui.Asked.Single());
			Assert.Equal("", form.Children("home"));
			Assert.Contains(form.Network().GetNodes(), node => node.Content == "b");
		}

		[Fact]
		public void CutCopyAndPasteGoThroughTheClipboard()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home|likes|b", "home||c"));
			form.Hover("a");
			form.Key(Keys.Control | Keys.C);
			// Copy puts the hovered node's text, or the label's text, on the clipboard.
			Assert.Equal("a", new Clipboard().Text);
			form.Hover("likes");
			form.Key(Keys.Control | Keys.C);
			Assert.Equal("likes", new Clipboard().Text);
			form.Paste("b", "a");
			// Pasting a under b gives b an unlabelled child a.
			Assert.Equal(">a", form.Children("b"));

			form.Hover("c");
			form.Key(Keys.Control | Keys.X);
			Assert.Equal("c", new Clipboard().Text);
			// Cut removes the node from the network and makes Cut the action to undo.
			Assert.DoesNotContain(form.Network().GetNodes(), node => node.Content == "c");
			Assert.Equal("&Undo Cut", form.Item("&Edit", "&Undo").Text);

			// With an empty clipboard, paste adds nothing, and the undo entry is still the cut's.
			new Clipboard().Text = null;
			form.Hover("a");
			form.Key(Keys.Control | Keys.V);
			Assert.Equal("", form.Children("a"));
			Assert.Equal("&Undo Cut", form.Item("&Edit", "&Undo").Text);
		}

		[Fact]
		public void TheIsSubmenuSetsAndClearsTheNodesSingleClass()
		{
			// warm and cold each link to class with the label is, and the Is submenu offers both
			// for tea.
			var form = SiaUi.Form(SiaUi.Links("root||home", "warm|is|class", "cold|is|class", "home||tea"));
			Ui.Answer(Ui.Choose("Is", "warm"));
			form.RightClick(form.Hover("tea"));
			Assert.Equal("is>warm", form.Children("tea"));
			Ui.Answer(Ui.Choose("Is", "cold"));
			form.RightClick(form.Hover("tea"));
			// Choosing cold replaces warm, so tea keeps a single is link.
			Assert.Equal("is>cold", form.Children("tea"));
			Ui.Answer(asked =>
			{
				// The checked item is tea's current class, and clicking it again clears the class.
				var cold = ((ButtonMenuItem)((ContextMenu)asked).Items.First(i => i.Text == "Is")).Items.OfType<CheckMenuItem>().Single(i => i.Text == "cold");
				Assert.True(cold.Checked);
				cold.PerformClick();
				return DialogResult.Ok;
			});
			form.RightClick(form.Hover("tea"));
			Assert.Equal("", form.Children("tea"));
		}

		[Fact]
		public void SortChildrenOrdersByLabelOrByChildText()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||zeta", "home|beta|x", "home||alpha"));
			Ui.Answer(Ui.Choose("Sort Children"));
			form.RightClick(form.Hover("home"));
			// Each link sorts by its label, or by its child's text when unlabelled, giving alpha,
			// beta, zeta.
			Assert.Equal(">alpha beta>x >zeta", form.Children("home"));
		}

		[Fact]
		public void DraggingANodeOntoANodeReparentsIt()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home||b", "home||c"));
			var a = form.Where("a") + new PointF(2, 2);
			var c = form.View("c");
			// Dropping at half of c's height, just inside its left edge, lands on c itself rather
			// than between siblings.
			form.Drag(a, c.Field<PointF>("Pos") + new PointF(2, c.Field<SizeF>("Size").Height / 2));
			Assert.Equal(">b >c", form.Children("home"));
			Assert.Equal(">a", form.Children("c"));
		}

		[Fact]
		public void DraggingBetweenSiblingsReordersThem()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home||b", "home||c"));
			var a = form.View("a");
			var b = form.View("b");
			var c = form.View("c");
			// gap is the midpoint between b's bottom and c's top, so dropping there places a
			// between b and c.
			var gap = (b.Field<PointF>("Pos").Y + b.Field<SizeF>("Size").Height + c.Field<PointF>("Pos").Y) / 2;
			form.Drag(form.Where("a") + new PointF(2, 2), new PointF(a.Field<PointF>("Pos").X + 2, gap + 2));
			Assert.Equal(">b >a >c", form.Children("home"));

			// Dropping left of c near y 10 lands before the first sibling; near y 440 it lands
			// after the last.
			form.Drag(form.Where("c") + new PointF(2, 2), new PointF(form.Where("c").X - 100, 10));
			Assert.Equal(">c >b >a", form.Children("home"));
			form.Drag(form.Where("c") + new PointF(2, 2), new PointF(form.Where("c").X - 100, 440));
			Assert.Equal(">b >a >c", form.Children("home"));
		}

		[Fact]
		public void DraggingBetweenAncestorsReordersTheParents()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "p1||home", "p2||home"));
			var p1 = form.View("p1");
			var p2 = form.View("p2");
			var gap = (p1.Field<PointF>("Pos").Y + p1.Field<SizeF>("Size").Height + p2.Field<PointF>("Pos").Y) / 2;
			form.Drag(form.Where("root") + new PointF(2, 2), new PointF(p1.Field<PointF>("Pos").X + 2, gap + 2));
			// The texts after the first, which is the focused home, list home's parents in their
			// new order.
			Assert.Equal(new[] { "p1", "root", "p2" }, form.Texts().Skip(1));
		}

		[Fact]
		public void DraggingALinesEndRelinksItAndControlCopiesIt()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "x|likes|home", "home||a", "home||b", "home||c"));
			// Proportion 0.75 grabs a's line near home's end, and dropping on b moves the link so
			// a hangs from b.
			form.Drag(form.Line("a", 0.75f), form.Where("b") + new PointF(2, 2));
			Assert.Equal(">b >c", form.Children("home"));
			Assert.Equal(">a", form.Children("b"));
			// With Control held, the link is copied: c stays under home and also hangs from b.
			form.Drag(form.Line("c", 0.75f), form.Where("b") + new PointF(2, 2), Keys.Control);
			Assert.Equal(">b >c", form.Children("home"));
			Assert.Equal(">a >c", form.Children("b"));
			// Dragging the line between x and home onto root makes that likes link hang from root.
			form.Drag(form.Line("x"), form.Where("root") + new PointF(2, 2));
			Assert.Equal("likes>home >home", form.Children("root"));
		}

		[Fact]
		public void EscapeCancelsADrag()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home||b"));
			var canvas = form.Canvas();
			var a = form.Where("a") + new PointF(2, 2);
			var b = form.Where("b") + new PointF(2, 2);
			Ui.Down(canvas, a.X, a.Y);
			Ui.Move(canvas, b.X, b.Y, MouseButtons.Primary);
			// Escape while the button is held cancels the drag, so the release changes nothing and
			// a is still drawn.
			Ui.Key(canvas, Keys.Escape);
			Ui.Up(canvas, b.X, b.Y);
			Assert.Equal(">a >b", form.Children("home"));
			Assert.Contains("a", form.Texts());
		}
	}
}
