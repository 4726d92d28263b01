using System.IO;

namespace GarsaNo
{
	public static class FileUtil
	{
		/// <summary>
		/// True when both streams hold the same bytes from where they stand to their ends.
		/// </summary>
		public static bool AreStreamsSame(Stream a, Stream b)
		{
			for (;;)
			{
				int byteA = a.ReadByte();
				if (byteA != b.ReadByte())
					return false;
				if (byteA == -1)
					return true;
			}
		}
	}
}
