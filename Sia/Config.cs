/*
 * Process-wide settings held in mutable static fields: canvas focus proportion, font sizes,
 * whether hidden items show, print settings, and the current find text with its case option.
 */
using System.Text.RegularExpressions;
using Eto.Forms;

namespace Sia
{
	public class Config
	{
		public static float GetCanvasFocusXProportion = 0.25f;
		public static float FocusFontSize = 16;
		public static float FontSize = 14;

		public static bool ShowHidden = false;

		public static PrintSettings PrintSettings = new PrintSettings();

		public static FindInfo Find = new FindInfo();
		public class FindInfo
		{
			public string Text = "";
			public bool CaseSensitive;
			public Regex Regex
			{
				get
				{
					// The text is escaped, so it matches literally. A new Regex is built on every
					// read.
					if (CaseSensitive)
						return new Regex(Regex.Escape(Text));
					else
						return new Regex(Regex.Escape(Text), RegexOptions.IgnoreCase);
				}
			}
		}
	}
}
