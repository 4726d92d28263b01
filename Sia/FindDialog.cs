/*
 * A small modal dialog of fixed size that asks for a search text and whether case matters. Ok sets
 * Oked and closes. Cancel, which is also the abort button, only closes. So after the dialog
 * returns, a caller checks Oked to tell which button ended it, then reads Text and CaseSensitive
 * from the two controls.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Sia;

namespace Sia
{
	public class FindDialog : Dialog
	{
		public bool Oked = false;

		public string Text
		{
			get { return TextBox.Text; }
			set { TextBox.Text = value; }
		}
		public bool CaseSensitive
		{
			// A checkbox in the indeterminate (null) state counts as not case sensitive.
			get { return CaseSensitiveBox.Checked ?? false; }
			set { CaseSensitiveBox.Checked = value; }
		}

		TextBox TextBox = new TextBox();

		CheckBox CaseSensitiveBox = new CheckBox { Text = "Case Sensitive" };

		Button Ok = new Button { Text = "Ok" };
		Button Cancel = new Button { Text = "Cancel" };

		public FindDialog()
		{
			ClientSize = new Size(200, 100);
			MinimumSize = ClientSize;
			Resizable = false;
			AbortButton = Cancel;
			DefaultButton = Ok;
			Title = "Find";

			Ok.Click += (s, e) => { Oked = true; Close(); };
			Cancel.Click += (s, e) => Close();

			// The panel row with ScaleHeight takes all the spare height, which keeps the button
			// row at the bottom.
			Content = new TableLayout
			{
				Spacing = new Size(5, 5), // space between each cell
				Padding = 5, // space around the table's sides
				Rows =
				{
					new TableRow(
						new TableLayout { Rows = { new TableRow(TextBox) } }
					),
					new TableRow(
						new TableLayout { Rows = { new TableRow(CaseSensitiveBox) } }
					),
					new TableRow{ScaleHeight = true,
						Cells = { new TableLayout { Rows = { new TableRow(new Panel()) } } }
					},
					new TableRow(
						new TableLayout { Rows = { new TableRow(Cancel, null, Ok) } }
					),
				}
			};
		}
	}
}
