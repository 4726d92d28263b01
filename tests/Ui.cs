using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Xunit;
using Platform = Eto.GtkSharp.Platform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The person at the screen: raises key and mouse events the way a toolkit does, through the
	/// widget's callback.
	/// </summary>
	static class Ui
	{
		static Ui()
		{
			// Program.Main makes an Application of its own in the start tests.
			Platform.AllowReinitialize = true;
			new Application(Eto.Platforms.Gtk);
		}

		public static void Start()
		{
			Platform.Person = null;
		}

		/// <summary>
		/// What the person was asked since the last Answer: dialogs, menus and message texts.
		/// </summary>
		public static List<object> Asked = new List<object>();

		/// <summary>
		/// The person answers each dialog, menu or message box with the next of these, in turn.
		/// </summary>
		public static void Answer(params Func<object, DialogResult>[] answers)
		{
			var queue = new Queue<Func<object, DialogResult>>(answers);
			Asked.Clear();
			Platform.Person = asked =>
			{
				Asked.Add(asked);
				return queue.Dequeue()(asked);
			};
		}

		public static Func<object, DialogResult> Reply(DialogResult result) => asked => result;

		public static Func<object, DialogResult> PickFile(string fileName) => asked =>
		{
			((FileDialog)asked).FileName = fileName;
			return DialogResult.Ok;
		};

		/// <summary>
		/// Clicks the item of a context menu found by the texts along its path.
		/// </summary>
		public static Func<object, DialogResult> Choose(params string[] path) => asked =>
		{
			IEnumerable<MenuItem> items = ((ContextMenu)asked).Items;
			MenuItem item = null;
			foreach (var text in path)
			{
				item = items.First(i => i.Text == text);
				items = (item as ButtonMenuItem)?.Items;
			}
			item.PerformClick();
			return DialogResult.Ok;
		};

		/// <summary>
		/// Types the text into a text box, as a person replacing what it held.
		/// </summary>
		public static void Type(TextBox box, string text)
		{
			Callback<TextBox.ICallback>(box).OnTextChanging(box, new TextChangingEventArgs(text, new Range<int>(0, box.Text.Length - 1), true));
			box.Text = text;
		}

		/// <summary>
		/// Runs the action in a new temporary folder as the current directory; returns the folder.
		/// </summary>
		public static string InNewFolder(Action action)
		{
			var folder = System.IO.Directory.CreateTempSubdirectory().FullName;
			var current = Environment.CurrentDirectory;
			Environment.CurrentDirectory = folder;
			try
			{
				action();
			}
			finally
			{
				Environment.CurrentDirectory = current;
			}
			return folder;
		}

		public static void Press(Container dialog, string buttonText)
		{
			dialog.Children.OfType<Button>().Single(button => button.Text == buttonText).PerformClick();
		}

		/// <summary>
		/// The widget's callback, through which a toolkit raises its events.
		/// </summary>
		public static T Callback<T>(Widget widget) => (T)((ICallbackSource)widget).Callback;

		static Control.ICallback Callback(Control control) => Callback<Control.ICallback>(control);

		/// <summary>
		/// Paints the drawable at its size and returns what it drew, each "TEXT" at X,Y.
		/// </summary>
		public static List<string> Paint(Drawable drawable)
		{
			Platform.Drawn.Clear();
			Callback<Drawable.ICallback>(drawable).OnPaint(drawable, new PaintEventArgs(new Graphics(new Bitmap(drawable.Size, PixelFormat.Format32bppRgba)), new RectangleF(drawable.Size)));
			return Platform.Drawn.ToList();
		}

		public static KeyEventArgs Key(Control control, Keys keyData, char? keyChar = null)
		{
			var e = new KeyEventArgs(keyData, KeyEventType.KeyDown, keyChar);
			Callback(control).OnKeyDown(control, e);
			return e;
		}

		public static void KeyUp(Control control, Keys keyData)
		{
			Callback(control).OnKeyUp(control, new KeyEventArgs(keyData, KeyEventType.KeyUp));
		}

		public static void Down(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseDown(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Up(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseUp(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Move(Control control, float x, float y, MouseButtons buttons = MouseButtons.None, Keys modifiers = Keys.None)
		{
			Callback(control).OnMouseMove(control, new MouseEventArgs(buttons, modifiers, new PointF(x, y)));
		}

		public static void Click(Control control, float x, float y, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
		{
			Down(control, x, y, buttons, modifiers);
			Up(control, x, y, buttons, modifiers);
		}
	}
}
