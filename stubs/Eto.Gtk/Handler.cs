// Part of the stand-in for the Eto Gtk platform (see Platform.cs): the one handler class for every
// handler interface, made per interface with DispatchProxy. A setter stores its value under the
// property's name and a getter returns it; Create stores its arguments under their parameters'
// names; every other call returns the default of its type, but for the few toolkit behaviours
// written out below.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.GtkSharp
{
	public class Handler : DispatchProxy
	{
		/// <summary>
		/// One text for every Clipboard, as the system has one clipboard.
		/// </summary>
		static readonly Dictionary<string, object> ClipboardValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		Type Type;
		Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		Timer Timer;

		public static object Create(Type type)
		{
			var proxy = DispatchProxy.Create(type, typeof(Handler));
			var handler = (Handler)proxy;
			handler.Type = type;
			if (typeof(Clipboard.IHandler).IsAssignableFrom(type))
				handler.Values = ClipboardValues;
			return proxy;
		}

		Widget Widget => Get("Widget") as Widget;

		static object CallbackOf(Widget widget) => ((ICallbackSource)widget).Callback;

		object Get(string name) => Values.TryGetValue(name, out var value) ? value : null;

		int GetInt(string name) => Get(name) as int? ?? 0;

		protected override object Invoke(MethodInfo method, object[] args)
		{
			var name = method.Name;
			if (name.StartsWith("get_") && args.Length == 0)
				return GetProperty(name.Substring(4), method.ReturnType);
			if (name.StartsWith("set_") && args.Length == 1)
			{
				SetProperty(name.Substring(4), args[0]);
				return null;
			}
			switch (name)
			{
				case "Create":
				case "CreateFromImage":
					var parameters = method.GetParameters();
					for (int i = 0; i < args.Length; i++)
						Values[parameters[i].Name] = args[i];
					break;
				case "MeasureString":
					// Text size here is a fixed estimate, unlike Eto, which measures with the
					// font's real metrics. Width is 0.6 of the font size per character of the
					// longest line, and height is 1.2 of it per line; for "ab\ncde" at size 10
					// that gives 18 by 24.
					return Measure(args.Length == 2 ? (Font)args[0] : (Font)Widget, (string)args[args.Length - 1]);
				case "DrawText" when args.Length == 5:
					Platform.Drawn.Add($"\"{args[4]}\" at {args[2]},{args[3]}");
					break;
				case "Show" when Widget is Window:
					ShowWindow((Window)Widget);
					break;
				case "Show" when Widget is ContextMenu:
					Platform.Person?.Invoke(Widget);
					break;
				case "ShowModal":
					ShowWindow((Window)Widget);
					Platform.Person?.Invoke(Widget);
					break;
				case "ShowDialog":
					return ShowDialog();
				case "Print":
					PrintPages((PrintDocument)Widget);
					break;
				case "Start" when Widget is UITimer:
					var timer = (UITimer)Widget;
					var interval = TimeSpan.FromSeconds(Get("Interval") as double? ?? 1);
					Timer?.Dispose();
					// Elapsed is raised on a thread-pool thread by System.Threading.Timer, whereas
					// Eto raises UITimer.Elapsed on the UI thread.
					Timer = new Timer(state => ((UITimer.ICallback)CallbackOf(timer)).OnElapsed(timer, EventArgs.Empty), null, interval, interval);
					break;
				case "Stop" when Widget is UITimer:
					Timer?.Dispose();
					Timer = null;
					break;
				case "Run":
					Run((Application)Widget);
					break;
				case "Quit":
					var form = ((Application)Widget).MainForm;
					var closing = new CancelEventArgs();
					((Window.ICallback)CallbackOf(form)).OnClosing(form, closing);
					if (!closing.Cancel)
						((Window.ICallback)CallbackOf(form)).OnClosed(form, EventArgs.Empty);
					break;
			}
			return Default(method.ReturnType);
		}

		object GetProperty(string name, Type type)
		{
			if (type == typeof(Size) && (name == "Size" || name == "ClientSize"))
				return new Size(GetInt("Width"), GetInt("Height"));
			var value = Get(name);
			if (value != null && type.IsInstanceOfType(value))
				return value;
			if (name == "Size" && type == typeof(float))
				return 12f;
			if ((name == "Enabled" || name == "Visible") && type == typeof(bool))
				return true;
			if (name == "SelectedIndex")
				return -1;
			if (name == "Text" && type == typeof(string) && Values != ClipboardValues)
				return "";
			if (name == "CommonModifier")
				return Keys.Control;
			if (name == "RecurseToChildren")
				return true;
			if (Type == typeof(SystemColors.IHandler))
				return Color.FromRgb(0x101010 * (Array.FindIndex(Type.GetProperties(), p => p.Name == name) + 1));
			if (name == "VisualControls")
				return (Widget as Eto.Forms.Container)?.Controls ?? Enumerable.Empty<Control>();
			return Default(type);
		}

		void SetProperty(string name, object value)
		{
			if (value is Size size && (name == "Size" || name == "ClientSize"))
				Resize(size.Width, size.Height);
			else if (name == "Width" && value is int width)
				Resize(width, GetInt("Height"));
			else if (name == "Height" && value is int height)
				Resize(GetInt("Width"), height);
			else
				Values[name] = value;
			if (name == "Content" && value is Control content)
				content.Size = new Size(GetInt("Width"), GetInt("Height"));
		}

		void Resize(int width, int height)
		{
			if (width == GetInt("Width") && height == GetInt("Height"))
				return;
			Values["Width"] = width;
			Values["Height"] = height;
			if (Widget is Control control)
				((Control.ICallback)CallbackOf(control)).OnSizeChanged(control, EventArgs.Empty);
		}

		static object Default(Type type) => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;

		static SizeF Measure(Font font, string text)
		{
			var lines = text.Split('\n');
			return new SizeF(0.6f * font.Size * lines.Max(line => line.Length), 1.2f * font.Size * lines.Length);
		}

		static Graphics NewGraphics(Size size) => new Graphics(new Bitmap(size, PixelFormat.Format32bppRgba));

		/// <summary>
		/// LoadComplete, Shown and SizeChanged, as a toolkit raises them once the window is on
		/// screen and its sizes are given.
		/// </summary>
		static void ShowWindow(Window window)
		{
			((Window.ICallback)CallbackOf(window)).OnLoadComplete(window, EventArgs.Empty);
			foreach (var control in window.Children.Prepend(window).ToList())
			{
				((Control.ICallback)CallbackOf(control)).OnShown(control, EventArgs.Empty);
				((Control.ICallback)CallbackOf(control)).OnSizeChanged(control, EventArgs.Empty);
			}
		}

		DialogResult ShowDialog()
		{
			if (Type == typeof(MessageBox.IHandler))
			{
				var text = (string)Get("Text");
				if (Platform.Person != null)
					return Platform.Person(text);
				// With no Person set, the message box is only written to the console and answered
				// Ok, No or Cancel at once, where Eto shows it and waits for the user.
				Console.WriteLine(Get("Caption") + ": " + text);
				var buttons = Get("Buttons") as MessageBoxButtons? ?? MessageBoxButtons.OK;
				if (buttons == MessageBoxButtons.OK)
					return DialogResult.Ok;
				return buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
			}
			var result = Platform.Person?.Invoke(Widget) ?? DialogResult.Cancel;
			if (result == DialogResult.Ok && Get("Document") is PrintDocument document)
				document.Print();
			return result;
		}

		/// <summary>
		/// Raises PrintPage for each page, at an A4 page size in the orientation of its settings.
		/// </summary>
		static void PrintPages(PrintDocument document)
		{
			var pageSize = document.PrintSettings?.Orientation == PageOrientation.Landscape ? new Size(842, 595) : new Size(595, 842);
			for (int page = 0; page < document.PageCount; page++)
				((PrintDocument.ICallback)CallbackOf(document)).OnPrintPage(document, new PrintPageEventArgs(NewGraphics(pageSize), pageSize, page));
		}

		/// <summary>
		/// There is no event loop: the main form is shown, each Drawable in it painted once, and
		/// the window and the texts drawn printed.
		/// </summary>
		static void Run(Application application)
		{
			((Application.ICallback)CallbackOf(application)).OnInitialized(application, EventArgs.Empty);
			var form = application.MainForm;
			int first = Platform.Drawn.Count;
			foreach (var drawable in form.Children.OfType<Drawable>().ToList())
				((Drawable.ICallback)CallbackOf(drawable)).OnPaint(drawable, new PaintEventArgs(NewGraphics(drawable.Size), new RectangleF(drawable.Size)));
			Console.WriteLine($"window \"{form.Title}\" {form.Width}x{form.Height}");
			foreach (var text in Platform.Drawn.Skip(first).ToList())
				Console.WriteLine(text);
		}
	}
}
