/*
 * xUnit tests that drive the Sia main window through its menus, keys and mouse clicks and check
 * what the canvas then shows. They take the first of form.Texts() as the node in focus. Dialogs
 * are answered by Func<object, DialogResult> lambdas such as Find and NewNode, which fill in the
 * dialog's controls, press Ok and return Ok.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Sia;
using Xunit;

namespace Tests
{
	public class CanvasTests
	{
		/// <summary>
		/// The cast requires a Dialog, and Single() fails the test unless the dialog holds exactly
		/// one TextBox and exactly one CheckBox.
		/// </summary>
		static Func<object, DialogResult> Find(string text, bool caseSensitive) => dialog =>
		{
			var find = (Dialog)dialog;
			find.Children.OfType<TextBox>().Single().Text = text;
			find.Children.OfType<CheckBox>().Single().Checked = caseSensitive;
			Ui.Press(find, "Ok");
			return DialogResult.Ok;
		};

		/// <summary>
		/// The new-node dialog must hold exactly one TextArea, which gets the node's text before Ok
		/// is pressed.
		/// </summary>
		static Func<object, DialogResult> NewNode(string text) => dialog =>
		{
			((Dialog)dialog).Children.OfType<TextArea>().Single().Text = text;
			Ui.Press((Dialog)dialog, "Ok");
			return DialogResult.Ok;
		};

		[Fact]
		public void TheFocusSitsInTheLeftQuarterWithDescendantsRightAndAncestorsLeft()
		{
			// Each link string names a parent, a label and a child between bars, with the label
			// left empty for a plain link, as root||home.
			var network = SiaUi.Links("root||home", "home|is|good", "home||child");
			// An empty node, whose text is expected on the canvas as "empty".
			network.GetNode("home").AddChild(network.GetNode("note"), network.NewNode(""));
			// Twelve words, expected to be wrapped five to a line, giving lines of 5, 5 and 2
			// words.
			network.GetNode("home").AddChild(network.GetNode(""), network.NewNode(string.Join(" ", Enumerable.Repeat("word", 12))));
			// Thirty lines, expected to be cut short to fewer than 29 line breaks and to end with
			// an ellipsis.
			network.GetNode("home").AddChild(network.GetNode(""), network.NewNode(string.Join("\n", Enumerable.Repeat("line", 30))));
			// Thirty blank lines before "low", expected to show as a bare ellipsis.
			network.GetNode("home").AddChild(network.GetNode(""), network.NewNode(new string('\n', 30) + "low"));
			var form = SiaUi.Form(network);

			var texts = form.Texts();
			Assert.Equal("home", texts[0]);
			// home's X plus half the width held in its view's Size field, which is its centre,
			// must equal 200 to three decimal places.
			Assert.Equal(200, form.Where("home").X + form.View("home").Field<SizeF>("Size").Width / 2, 3);
			Assert.True(form.Where("is").X > form.Where("home").X);
			Assert.True(form.Where("good").X > form.Where("is").X);
			Assert.True(form.Where("child").X > form.Where("home").X);
			Assert.True(form.Where("root").X < form.Where("home").X);
			Assert.Contains("empty", texts);
			Assert.Contains("word word word word word\nword word word word word\nword word", texts);
			var cut = texts.Single(text => text.StartsWith("line\n"));
			Assert.EndsWith("…", cut);
			Assert.True(cut.Count(c => c == '\n') < 29);
			Assert.Contains("…", texts);
		}

		[Fact]
		public void StubsColoursAndFontsFollowTheNetwork()
		{
			// Colours come from color and background-color labels whose children are hex texts;
			// #zzzzzz cannot be parsed, and the 40 leaves added below crowd home.
			var network = SiaUi.Links("root||home", "root||child", "home||child", "home|is|warm", "warm|color|#ff0000", "child|background-color|#00ff00", "home||notes", "notes|color|#zzzzzz");
			for (int i = 0; i < 40; i++)
				network.GetNode("home").AddChild(network.GetNode(""), network.NewNode("leaf " + i));
			// Trace output is captured only while the form is built and painted, and the listener
			// is then removed so that later tests do not write into this log.
			var log = new StringWriter();
			var listener = new TextWriterTraceListener(log);
			Trace.Listeners.Add(listener);
			var form = SiaUi.Form(network);
			form.Paint();
			Trace.Listeners.Remove(listener);

			Assert.Equal(1, form.View("child").Field<int>("NumParentStubs"));
			Assert.Equal(1, form.View("root").Field<int>("NumChildStubs"));
			Assert.Equal(Color.Parse("#ff0000"), form.View("home").Field<Color>("Color"));
			Assert.Equal(Color.Parse("#00ff00"), form.View("child").Field<Color>("BackgroundColor"));
			// notes' unparsable colour must leave it with the same colour as child, which has no
			// color link of its own.
			Assert.Equal(form.View("child").Field<Color>("Color"), form.View("notes").Field<Color>("Color"));
			Assert.Contains("Invalid colour '#zzzzzz', is color of 'notes'", log.ToString());
			// With 40 leaves under home, a leaf is expected to be drawn in a font smaller than
			// Config.FontSize.
			Assert.True(form.View("leaf 0").Field<Font>("Font").Size < Config.FontSize);
		}

		[Fact]
		public void LabelsShownFalseAreHiddenUnlessShowHidden()
		{
			// secret|show|false marks the label secret as hidden. Both that label and its child
			// treasure must stay off the canvas until View > Show Hidden, while the visible
			// label's child door shows throughout.
			var form = SiaUi.Form(SiaUi.Links("root||home", "home|secret|treasure", "secret|show|false", "home|open|door"));
			Assert.DoesNotContain("secret", form.Texts());
			Assert.DoesNotContain("treasure", form.Texts());
			Assert.Contains("door", form.Texts());
			form.Click("&View", "&Show Hidden");
			Assert.Contains("secret", form.Texts());
			Assert.Contains("treasure", form.Texts());
		}

		[Fact]
		public void ClicksHomeBackAndForwardMoveTheFocus()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a", "home|likes|b"));
			// Back and Forward start disabled, because no move has been made yet.
			Assert.False(form.Item("&View", "&Back").Enabled);
			Assert.False(form.Item("&View", "&Forward").Enabled);

			var a = form.Where("a");
			// The click lands two pixels inside the node's position so that it hits the node.
			Ui.Click(form.Canvas(), a.X + 2, a.Y + 2);
			Assert.Equal("a", form.Texts()[0]);
			// As the asserts below show, Backspace works as Back and Shift+Backspace as Forward.
			form.Key(Keys.Backspace);
			Assert.Equal("home", form.Texts()[0]);
			form.Key(Keys.Shift | Keys.Backspace);
			Assert.Equal("a", form.Texts()[0]);
			form.Click("&View", "&Home");
			Assert.Equal("home", form.Texts()[0]);
			form.Click("&View", "&Back");
			Assert.Equal("a", form.Texts()[0]);
			form.Click("&View", "&Forward");
			Assert.Equal("home", form.Texts()[0]);

			// Clicking a label focuses the child it leads to. The label is looked up again after
			// the layout has moved, and a second click on it goes back to the parent.
			var likes = form.Where("likes");
			Ui.Click(form.Canvas(), likes.X + 2, likes.Y + 2);
			Assert.Equal("b", form.Texts()[0]);
			likes = form.Where("likes");
			Ui.Click(form.Canvas(), likes.X + 2, likes.Y + 2);
			Assert.Equal("home", form.Texts()[0]);
		}

		[Fact]
		public void ADeletedNodeLeavesTheHistory()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||a"));
			var a = form.Where("a");
			Ui.Click(form.Canvas(), a.X + 2, a.Y + 2);
			// Going Back from a makes Forward available, so the later Delete of a must disable it
			// again.
			form.Key(Keys.Backspace);
			Assert.True(form.Item("&View", "&Forward").Enabled);

			form.Hover("a");
			// Yes answers the delete question asserted just below.
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Key(Keys.Delete);
			Assert.Equal("Delete node 'a'?", Ui.Asked.Single());
			Assert.False(form.Item("&View", "&Forward").Enabled);
			form.Key(Keys.Shift | Keys.Backspace);
			// a is gone from both the canvas and the history, leaving only home and its parent
			// root.
			Assert.Equal(new[] { "home", "root" }, form.Texts());
		}

		[Fact]
		public void UndoAndRedoAreNamedAndANewActionDropsTheRedoChain()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home"));
			// Two actions, a Paste and then a New Node made with Space on the hovered node, build
			// the undo chain that the rest of the test walks back and forth.
			form.Paste("home", "p1");
			form.Hover("home");
			Ui.Answer(NewNode("n1"));
			form.Key(Keys.Space);
			Assert.Equal("&Undo New Node", form.Item("&Edit", "&Undo").Text);

			form.Click("&Edit", "&Undo");
			Assert.DoesNotContain("n1", form.Texts());
			Assert.Equal("&Redo New Node", form.Item("&Edit", "&Redo").Text);
			form.Click("&Edit", "&Undo");
			Assert.DoesNotContain("p1", form.Texts());
			Assert.False(form.Item("&Edit", "&Undo").Enabled);
			Assert.Equal("&Redo Paste", form.Item("&Edit", "&Redo").Text);

			form.Click("&Edit", "&Redo");
			Assert.Contains("p1", form.Texts());
			form.Click("&Edit", "&Redo");
			Assert.Contains("n1", form.Texts());
			Assert.False(form.Item("&Edit", "&Redo").Enabled);

			// After both are undone, pasting p2 is a new action: it must drop the redo chain of p1
			// and n1, so a single Undo then leaves only home and root.
			form.Click("&Edit", "&Undo");
			form.Click("&Edit", "&Undo");
			form.Paste("home", "p2");
			Assert.False(form.Item("&Edit", "&Redo").Enabled);
			form.Click("&Edit", "&Undo");
			Assert.Equal(new[] { "home", "root" }, form.Texts());
		}

		[Fact]
		public void FindMatchesLiterallyWithOrWithoutCaseAndWrapsRound()
		{
			// APPLE tests case folding, and a.c tests literal matching: the dot must match only
			// itself, not the b in abc.
			var form = SiaUi.Form(SiaUi.Links("root||home", "home||apple", "home||APPLE", "home||abc", "home||a.c"));
			// Find Next stays disabled until a search has been made.
			Assert.False(form.Item("&Edit", "Find &Next").Enabled);
			Ui.Answer(Find("apple", false));
			form.Click("&Edit", "&Find");
			Assert.Equal("apple", form.Texts()[0]);
			// Next goes from apple to APPLE and wraps round to apple again; Previous goes the
			// other way.
			form.Click("&Edit", "Find &Next");
			Assert.Equal("APPLE", form.Texts()[0]);
			form.Click("&Edit", "Find &Next");
			Assert.Equal("apple", form.Texts()[0]);
			form.Click("&Edit", "Find &Previous");
			Assert.Equal("APPLE", form.Texts()[0]);

			// A case-sensitive search must land on apple, never on APPLE.
			Ui.Answer(Find("apple", true));
			form.Click("&Edit", "&Find");
			Assert.Equal("apple", form.Texts()[0]);

			Ui.Answer(Find("a.c", false));
			form.Click("&Edit", "&Find");
			Assert.Equal("a.c", form.Texts()[0]);

			// A text found nowhere gives a message, which is the second thing asked and is
			// answered Ok, and the focus stays on a.c.
			Ui.Answer(Find("pear", false), Ui.Reply(DialogResult.Ok));
			form.Click("&Edit", "&Find");
			Assert.Equal("Text 'pear' not found", Ui.Asked[1]);
			Assert.Equal("a.c", form.Texts()[0]);
		}

		[Fact]
		public void GarbageCollectRemovesWhatRootDoesNotReachAndUndoBringsItBack()
		{
			// orphan links to home, but root does not reach orphan, so Garbage Collect must remove
			// orphan and its label weird and keep root, home, is and kind.
			var form = SiaUi.Form(SiaUi.Links("root||home", "orphan||home", "orphan|weird|home", "root|is|kind"));
			var orphan = form.Where("orphan");
			// Visiting orphan and then going Home puts orphan in the history, so the Back after
			// the collect checks that orphan was dropped from the history too.
			Ui.Click(form.Canvas(), orphan.X + 2, orphan.Y + 2);
			form.Click("&View", "&Home");

			form.Click("&Edit", "&Garbage Collect");
			Assert.DoesNotContain("orphan", form.Texts());
			Assert.DoesNotContain("weird", form.Texts());
			Assert.Equal(new[] { "root", "", "home", "is", "kind" }, form.Network().GetNodes().Select(node => node.Content));
			Assert.Equal("&Undo Garbage Collect", form.Item("&Edit", "&Undo").Text);
			form.Click("&View", "&Back");
			Assert.Equal("home", form.Texts()[0]);

			form.Click("&Edit", "&Undo");
			Assert.Contains("orphan", form.Texts());
		}

		[Fact]
		public void AnExceptionInAKeyActionRestoresTheNetwork()
		{
			var form = SiaUi.Form(SiaUi.Links("root||home", "home|is|good"));
			// Pasting onto the label "is" is expected to throw inside the key action. The Ok
			// answers the error message, and afterwards the network must hold no "pasted" node and
			// show the nodes it had before.
			Ui.Answer(Ui.Reply(DialogResult.Ok));
			form.Paste("is", "pasted");
			Assert.Equal("Unexpected Error: Object reference not set to an instance of an object.\nNetwork restored", Ui.Asked.Single());
			Assert.DoesNotContain(form.Network().GetNodes(), node => node.Content == "pasted");
			Assert.Equal(new[] { "home", "is", "good", "root" }, form.Texts());
		}
	}
}
