/*
 * Checks the shortcut text of modifier sets, keys, two-stroke chords and mouse events. Modifiers
 * come first in Ctrl, Shift, Alt order, parts join with '+', and the strokes of a chord join with
 * ", ".
 */
using Eto.Forms;
using GarsaNo.Eto;
using Xunit;

namespace Tests
{
	public class LabelTests
	{
		[Fact]
		public void ModifiersKeysChordsAndMouseEventsReadAsShortcuts()
		{
			Assert.Equal("Ctrl+Shift+Alt", new KeyModifiers { Control = true, Shift = true, Alt = true }.ToString());
			Assert.Equal("Shift", new KeyModifiers { Shift = true }.ToString());
			Assert.Equal("Ctrl+Shift+F5", new KeyDesc(Keys.Control | Keys.Shift | Keys.F5).ToString());
			Assert.Equal("Alt+X", new KeyDesc(Keys.Alt | Keys.X).ToString());
			// A KeySeqDesc built from a one-key KeySeqDesc and one further key reads as both
			// strokes in order.
			Assert.Equal("Ctrl+K, Ctrl+C", new KeySeqDesc(new KeySeqDesc(Keys.Control | Keys.K), Keys.Control | Keys.C).ToString());
			Assert.Equal("Ctrl+Left", new MouseEventDesc(left: true, control: true).ToString());
			Assert.Equal("Shift+Drop", new MouseEventDesc(new KeyModifiers { Shift = true }, MouseButtonEvent.Drop).ToString());
			Assert.Equal("Left+Right", new MouseEventDesc(left: true, right: true).ToString());
		}
	}
}
