/*
 * A hash set of nodes whose == and != operators, with the node on either side, test whether that
 * node is a member.
 */
using System.Collections.Generic;
using GarsaNo;

namespace Sia {
    public class NodesSet : HashSet<Node> {
        public NodesSet() : base() { }
        public NodesSet(Node node) {
            Add(node);
        }
        public NodesSet(IEnumerable<Node> nodes) {
            HashSetUtils.AddRange(this, nodes);
        }
        
        /// <summary>
        /// This is membership, not equality: nset == node is true when nset contains node, and a
        /// null nset throws.
        /// </summary>
        public static bool operator ==(NodesSet nset, Node node) { return nset.Contains(node); }
        public static bool operator !=(NodesSet nset, Node node) { return !(nset == node); }
        public static bool operator ==(Node node, NodesSet nset) { return nset.Contains(node); }
        public static bool operator !=(Node node, NodesSet nset) { return !(node == nset); }
        
        /// <summary>
        /// Equals and GetHashCode keep the base behaviour, so the operators above don't change how
        /// sets compare or hash.
        /// </summary>
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
