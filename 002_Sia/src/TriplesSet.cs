using System.Collections.Generic;

namespace Sia
{
	/// <summary>
	/// Duplicates are dropped by Triple's own Equals and GetHashCode.
	/// </summary>
	public class TriplesSet : HashSet<Triple>
	{
		public TriplesSet()
		{

		}
	}
}
