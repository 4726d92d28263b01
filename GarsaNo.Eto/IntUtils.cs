namespace GarsaNo
{
	public static class IntUtils
	{
		/// <summary>
		/// The singular for a count of 1, the plural for any other count.
		/// </summary>
		public static string Plural(this int count, string singular, string plural)
		{
			return count == 1 ? singular : plural;
		}
	}
}
