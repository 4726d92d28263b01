using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Sia;
using Platform = Eto.GtkSharp.Platform;

namespace Tests
{
	/// <summary>
	/// Sia's window as Program.Main makes it, and what a person sees and does on its canvas.
	/// </summary>
	static class SiaUi
	{
		public static MainForm Form(string fileName = "")
		{
			Ui.Start();
			Config.ShowHidden = false;
			Config.Find = new Config.FindInfo();
			Config.PrintSettings = new PrintSettings();
			var form = new MainForm(fileName);
			Application.Instance.MainForm = form;
			form.Show();
			return form;
		}

		public static Drawable Canvas(this MainForm form) => (Drawable)form.Content;

		public static Network Network(this MainForm form) => (Network)form.Canvas().GetType().GetProperty("Network").GetValue(form.Canvas());

		/// <summary>
		/// The canvas's views of its last layout, for what the stand-in does not record: colours,
		/// fonts and stubs.
		/// </summary>
		public static List<object> Views(this MainForm form) => ((System.Collections.IEnumerable)form.Canvas().GetType().GetField("ViewInfos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.Canvas())).Cast<object>().ToList();

		public static T Field<T>(this object view, string name) => (T)view.GetType().GetField(name).GetValue(view);

		public static object View(this MainForm form, string text) => form.Views().First(view => view.Field<string>("WrappedContent") == text);

		/// <summary>
		/// A network of "PARENT|LABEL|CHILD" links, each node made on its first mention.
		/// </summary>
		public static Network Links(params string[] links)
		{
			var network = new Network();
			foreach (var link in links)
			{
				var parts = link.Split('|');
				network.GetNode(parts[0]).AddChild(network.GetNode(parts[1]), network.GetNode(parts[2]));
			}
			return network;
		}

		/// <summary>
		/// The window on this network, saved to a file of its own.
		/// </summary>
		public static MainForm Form(Network network)
		{
			var file = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory().FullName, "doc.sia");
			network.SaveAs(file);
			return Form(file);
		}

		/// <summary>
		/// Paints the canvas and returns what it drew, each "TEXT" at X,Y.
		/// </summary>
		public static List<string> Paint(this MainForm form) => Ui.Paint(form.Canvas());

		public static List<string> Texts(this MainForm form) => form.Paint().Select(drawn => drawn.Substring(1, drawn.LastIndexOf("\" at ") - 1)).ToList();

		public static PointF Where(this MainForm form, string text)
		{
			var drawn = form.Paint().First(d => d.StartsWith("\"" + text + "\" at "));
			var xy = drawn.Substring(drawn.LastIndexOf(" at ") + 4).Split(',');
			return new PointF(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Moves the pointer onto the node or label showing this text, which selects it.
		/// </summary>
		public static PointF Hover(this MainForm form, string text)
		{
			var where = form.Where(text) + new PointF(2, 2);
			Ui.Move(form.Canvas(), where.X, where.Y);
			return where;
		}

		public static void Key(this MainForm form, Keys keys) => Ui.Key(form.Canvas(), keys);

		public static void RightClick(this MainForm form, PointF where) => Ui.Click(form.Canvas(), where.X, where.Y, MouseButtons.Alternate);

		/// <summary>
		/// A point on the line from a view back to the view it hangs from: at proportion 0 the
		/// view's end, at 1 the other.
		/// </summary>
		public static PointF Line(this MainForm form, string text, float proportion = 0.5f)
		{
			var view = form.View(text);
			var back = view.Field<object>("Back");
			var from = (PointF)view.GetType().GetProperty("BackLinePos").GetValue(view);
			var to = (PointF)back.GetType().GetMethod("GetForwardLinePos").Invoke(back, new[] { view.Field<object>("TheSide") });
			return from + (to - from) * proportion;
		}

		/// <summary>
		/// Presses the left button at from, pulls it right past the drag threshold, moves to to and
		/// releases.
		/// </summary>
		public static void Drag(this MainForm form, PointF from, PointF to, Keys modifiers = Keys.None)
		{
			var canvas = form.Canvas();
			Ui.Down(canvas, from.X, from.Y, MouseButtons.Primary, modifiers);
			Ui.Move(canvas, from.X + 2.5f, from.Y, MouseButtons.Primary, modifiers);
			Ui.Move(canvas, to.X, to.Y, MouseButtons.Primary, modifiers);
			Ui.Up(canvas, to.X, to.Y, MouseButtons.Primary, modifiers);
		}

		/// <summary>
		/// The texts of a node's links, in order: "LABEL>CHILD".
		/// </summary>
		public static string Children(this MainForm form, string text)
		{
			var links = new List<string>();
			form.Network().GetNodes().First(node => node.Content == text).ForEachChild(triple =>
			{
				links.Add(triple.With.Content + ">" + triple.Child.Content);
				return true;
			});
			return string.Join(" ", links);
		}

		public static MenuItem Item(this MainForm form, string menu, string item)
		{
			var submenu = (ButtonMenuItem)form.Menu.Items.Single(i => i.Text == menu);
			return submenu.Items.First(i => i.Text.StartsWith(item));
		}

		public static void Click(this MainForm form, string menu, string item) => form.Item(menu, item).PerformClick();

		/// <summary>
		/// Pastes the text as a new child of the node showing nodeText.
		/// </summary>
		public static void Paste(this MainForm form, string nodeText, string text)
		{
			new Clipboard().Text = text;
			form.Hover(nodeText);
			form.Key(Keys.Control | Keys.V);
		}
	}
}
