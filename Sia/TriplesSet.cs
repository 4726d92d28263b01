using System.Collections.Generic;

namespace Sia
{
	/// <summary>
	/// Duplicates, triples of the same parent, with and child, are dropped.
	/// </summary>
	public class TriplesSet : HashSet<Triple>
	{
		public TriplesSet() : base(EqualityComparer<Triple>.Create(
			(a, b) => a.Parent == b.Parent && a.With == b.With && a.Child == b.Child,
			triple => System.HashCode.Combine(triple.Parent, triple.With, triple.Child)))
		{

		}
	}
}
