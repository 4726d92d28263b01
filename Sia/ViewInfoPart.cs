/*
 * Records the result of ViewInfo.TryFindPart: which box was hit, whether on its body or its back
 * line, and how far along that line.
 */
using Eto.Drawing;
using Eto.Forms;
namespace Sia
{
	internal class ViewInfoPart
	{
		public ViewInfo ViewInfo;
		public enum Part { Body, Line }
		public Part ThePart;
		public float Proportion;

		public ViewInfoPart(ViewInfo vi, Part part, float proportion = 0)
		{
			ViewInfo = vi;
			ThePart = part;
			Proportion = proportion;
		}
	}
}
