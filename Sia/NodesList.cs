/*
 * A list of nodes that can start empty, with one node, or copied from a sequence.
 */
using System.Collections.Generic;

namespace Sia
{
	public class NodesList : List<Node>
	{
		public NodesList() : base()
		{

		}

		public NodesList(Node node)
		{
			Add(node);
		}

		public NodesList(IEnumerable<Node> nodes) : base(nodes)
		{

		}
	}
}
