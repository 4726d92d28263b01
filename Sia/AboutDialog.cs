/*
 * Builds a fixed-size modal about box that shows an image beside the title, version text and a
 * link, above a row holding a legal-notice button and an Ok button that closes it.
 */
using System.Diagnostics;

using Eto.Drawing;
using Eto.Forms;
using GarsaNo;

namespace Sia
{
	internal class AboutDialog : Dialog
	{
		ImageView SiaImage = new ImageView { Size = new Size(250, 250) };
		Label MainText = new Label { Text = "\nSia", Font = new Font(new Font(SystemFont.Default).Family, 18, FontStyle.Bold) };
		Label DetailsText = new Label { Text = "\nv2.0\n© 2001–2016\nAlex Carter\n", Font = new Font(new Font(SystemFont.Default).Family, 10, FontStyle.None) };
		LinkButton Link = new LinkButton { Text = "http://software.example/sia", Font = new Font(new Font(SystemFont.Default).Family, 10, FontStyle.None) };
		Button Ok = new Button { Text = "Ok" };
		Button Credits = new Button { Text = "Legal..." };
		
		public AboutDialog()
		{
			// Setting MinimumSize to the same size and turning off resizing keeps the dialog at
			// 550 by 300.
			ClientSize = new Size(550, 300);
			MinimumSize = ClientSize;
			Resizable = false;
			// Ok is both the abort and the default button, so Escape and Enter each close the
			// dialog.
			AbortButton = Ok;
			DefaultButton = Ok;
			Title = "About Sia";
			
			Ok.Click += (s, e) => Close();
			Credits.Click += (s, e) => MessageBox.Show(this, "Some icons © VisualPharm.\nhttp://www.visualpharm.com", "Required Accreditation", MessageBoxType.Information);
			// Shell execute hands the link's own text to the system's default handler.
			Link.Click += (s, e) => { using var process = new Process { StartInfo = { UseShellExecute = true, FileName = Link.Text } }; process.Start(); };
			
			// This only loads if the name matches the embedded resource.
			SiaImage.Image = Bitmap.FromResource("Sia.Icons.Sia.png");
			// The null cell between Credits and Ok stretches to push Ok to the right edge.
			Content = new TableLayout
			{
				Padding = new Padding(10, 0, 10, 10),
				Spacing = new Size(5, 5),
				Rows =
				{
					new TableRow(new TableCell(new TableLayout
					{
						Rows =
						{
							new TableRow(SiaImage, new TableLayout { Rows = { new TableRow(MainText), new TableRow(DetailsText), new TableRow(Link) } }) { ScaleHeight = true }
						}
					})) { ScaleHeight = true },
					new TableRow(new TableCell(new TableLayout { Rows = { new TableRow(Credits, null, Ok) } }))
				}
			};
		}
	}
}
