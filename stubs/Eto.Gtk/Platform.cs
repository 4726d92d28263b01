// A plain stand-in for the Eto Gtk platform, not the toolkit itself: it keeps the state of every
// widget and raises the events a toolkit raises, and draws nothing on a screen. Its behaviour is
// the one that ../../../shared/STANDIN.md specifies.
using System;
using System.Collections.Generic;
using Eto.Forms;

namespace Eto.GtkSharp
{
	public class Platform : Eto.Platform
	{
		/// <summary>
		/// Every DrawText appends "TEXT" at X,Y here.
		/// </summary>
		public static readonly List<string> Drawn = new List<string>();

		/// <summary>
		/// The person at the screen: called with each modal dialog once it is shown, each context
		/// menu, each file or print dialog and the text of each message box; the answer is the
		/// dialog's result. Only a test or a run of the program sets it.
		/// </summary>
		public static Func<object, DialogResult> Person;

		public override string ID => "gtk";
		public override bool IsGtk => true;
		public override bool IsDesktop => true;

		public Platform()
		{
			foreach (var type in typeof(Widget).Assembly.GetTypes())
				if (type.IsInterface && type.IsNested && type.Name == "IHandler" && !type.ContainsGenericParameters)
					Add(type, () => Handler.Create(type));
		}
	}
}
