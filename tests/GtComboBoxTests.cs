/*
 * Tests GtComboBox, which is built from a text box, a drop button, a border drawable and a
 * drop-down form. The tests drive it through keys and callbacks sent to its text box. The
 * constructor gives each test a fresh box of 23 items, alpha, beta, bravo and item 1 to item 20,
 * shown in its own form. DropDown reads the box's private drop-down window by reflection, so it
 * breaks if that field is renamed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using GarsaNo.Eto;
using Xunit;
using Platform = Eto.GtkSharp.Platform;

namespace Tests
{
	public class GtComboBoxTests
	{
		GtComboBox Box;
		TextBox Text;

		public GtComboBoxTests()
		{
			Ui.Start();
			var items = new[] { "alpha", "beta", "bravo" }.Concat(Enumerable.Range(1, 20).Select(i => "item " + i));
			Box = new GtComboBox { DataStore = items.Select(text => new ListItem { Text = text }).ToList() };
			new Form { Content = Box }.Show();
			Text = Box.Children.OfType<TextBox>().Single();
		}

		Form DropDown => (Form)typeof(GtComboBox).GetField("DropDown", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box);

		Drawable ListContent => DropDown.Children.OfType<Drawable>().Single();

		void Key(Keys keyData, char? keyChar = null) => Ui.Key(Text, keyData, keyChar);

		[Fact]
		public void ShowsItemsByTextAndMovesTheSelectionWithKeys()
		{
			Assert.Equal("alpha", Text.Text);
			Key(Keys.Down);
			Assert.Equal(1, Box.SelectedIndex);
			Assert.Equal("beta", Text.Text);
			Key(Keys.PageDown);
			// A page is twelve rows here. PageDown goes from index 1 to 13 (item 11); the next
			// PageDown would reach 25, which is clamped to the last index 22; PageUp from 22 gives
			// 10.
			Assert.Equal("item 11", Text.Text);
			Key(Keys.PageDown);
			Assert.Equal(22, Box.SelectedIndex);
			Key(Keys.Down);
			Assert.Equal(22, Box.SelectedIndex);
			Key(Keys.PageUp);
			Assert.Equal(10, Box.SelectedIndex);
			Key(Keys.PageUp);
			// Two PageUps from 10 reach 0, and Up then stays there.
			Key(Keys.Up);
			Assert.Equal(0, Box.SelectedIndex);
			Key(Keys.Control | Keys.End);
			Assert.Equal("item 20", Text.Text);
			Key(Keys.Control | Keys.Home);
			Assert.Equal("alpha", Box.Text);
			Assert.Equal("alpha", ((ListItem)Box.SelectedValue).Text);
		}

		[Fact]
		public void ReadOnlyTypeAheadPicksByPrefixWithinTheTimeout()
		{
			Box.ReadOnly = true;
			// Read-only typing builds a prefix: b finds beta, then br finds bravo.
			Key(Keys.B, 'b');
			Assert.Equal("beta", Text.Text);
			Key(Keys.R, 'r');
			Assert.Equal("bravo", Text.Text);
			// Past the timeout the prefix starts over, so i finds item 1 at index 3 instead of
			// searching for bri.
			Thread.Sleep(2600);
			Key(Keys.I, 'i');
			Assert.Equal("item 1", Text.Text);
			Assert.Equal(3, Box.SelectedIndex);

			// A store of plain strings without ListItems is matched by text too.
			Box = new GtComboBox { DataStore = new object[] { "red", "green" }, ReadOnly = true };
			new Form { Content = Box }.Show();
			Text = Box.Children.OfType<TextBox>().Single();
			Key(Keys.G, 'g');
			Assert.Equal("green", Text.Text);
		}

		[Fact]
		public void TypingInEditableModeLeavesNoSelectedValueUntilAnItemIsPicked()
		{
			Box.ReadOnly = true;
			Key(Keys.Down);
			Box.ReadOnly = false;
			// Switching to editable drops the selection.
			Assert.Equal(-1, Box.SelectedIndex);
			Assert.Null(Box.SelectedValue);
			// A text change reported through the platform callback leaves no item selected either.
			Ui.Callback<TextBox.ICallback>(Text).OnTextChanging(Text, new TextChangingEventArgs("z", new Range<int>(0, -1), true));
			Key(Keys.Z, 'z');
			Assert.Null(Box.SelectedValue);
			// Down with nothing selected picks the first item.
			Key(Keys.Down);
			Assert.Equal("alpha", ((ListItem)Box.SelectedValue).Text);
		}

		[Fact]
		public void TheDropButtonShowsTheListAndARowClickPicksAndHidesIt()
		{
			var button = Box.Children.OfType<ImageView>().Single();
			Ui.Click(button, 1, 1);
			Assert.True(DropDown.Visible);
			Box.Width = 120;
			Assert.Equal(100, ListContent.Width);
			Assert.Equal("\"alpha\" at 0,0", Ui.Paint(ListContent)[0]);
			Ui.Click(button, 1, 1);
			Assert.False(DropDown.Visible);

			Ui.Click(button, 1, 1);
			// Rows are 14.4 high here, so y = 2 × 14.4 + 10 = 38.8 falls in the third row, bravo.
			Ui.Move(ListContent, 5, 2 * 14.4f + 10);
			Ui.Click(ListContent, 5, 2 * 14.4f + 10);
			Assert.Equal("bravo", Text.Text);
			Assert.False(DropDown.Visible);

			Ui.Click(button, 1, 1);
			Ui.Key(DropDown, Keys.Escape);
			Assert.False(DropDown.Visible);
		}

		[Fact]
		public void TheFrameColourFollowsFocus()
		{
			var border = Box.Children.OfType<Drawable>().Single();
			var color = border.GetType().GetField("BorderColor");
			Assert.Equal(Colors.Black, color.GetValue(border));
			Ui.Callback<Control.ICallback>(Text).OnGotFocus(Text, EventArgs.Empty);
			Assert.Equal(SystemColors.Highlight, color.GetValue(border));
			// After losing focus the border takes the disabled-text colour, not the black it
			// started with.
			Ui.Callback<Control.ICallback>(Text).OnLostFocus(Text, EventArgs.Empty);
			Assert.Equal(SystemColors.DisabledText, color.GetValue(border));
		}
	}
}
