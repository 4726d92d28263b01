/*
 * Keeps one node of a graph whose edges are Triple objects, each linking a parent to a child
 * through a third node called With. Each triple is stored twice, once in the parent's Children and
 * once in the child's Parents. Every add or remove on one side calls a private helper on the other
 * side to keep both lists in step, and CheckState verifies this pairing. List order matters: the
 * insert, move and sort methods rearrange it, and Write records each child triple's position among
 * its child's parents. The query methods filter triples by whether With belongs to a NodesSet.
 */
using System;
using System.Linq;

using System.Collections.Generic;

using Newtonsoft.Json;
using GarsaNo;
using System.Diagnostics.Contracts;


namespace Sia
{
  public class Node
  {
    /// <summary>
    /// FindPropertyList uses it to look up the "is" nodes, and CheckState requires it to be
    /// non-null.
    /// </summary>
    Network Network;

    /// <summary>
    /// Id alone decides Equals and GetHashCode, and Write emits it to identify nodes.
    /// </summary>
    public Int32 Id;
    public String Content = "";
    /// <summary>
    /// Holds, in order, the triples where this node is the Child; it may hold null slots while
    /// LoadParentLink fills it.
    /// </summary>
    List<Triple> Parents = new List<Triple> ();
    /// <summary>
    /// Holds, in order, the triples where this node is the Parent; each one is the same instance as
    /// an entry in its child's Parents.
    /// </summary>
    List<Triple> Children = new List<Triple> ();
    
    public Node(Network network, Int32 id, String content)
    {
      Network = network; Id = id; Content = content;
    }
  
    /// <summary>
    /// Creates one triple (this, with, child) and adds that same instance to both lists. Calling
    /// again with the same arguments creates a separate second triple.
    /// </summary>
    public void AddChild(Node with, Node child)
    {
      if (with == null) {
        throw new NullReferenceException ("with must not be null");
      }
      if (child == null) {
        throw new NullReferenceException ("child must not be null");
      }
      Triple triple = new Triple (this, with, child);
      Children.Add (triple);
      child.AddedParentTriple (triple);
    }

    /// <summary>
    /// Both positions accept Count itself, which means append: with 3 children, pos 3 puts the
    /// triple last. All checks run before any insert, so a bad position leaves both lists
    /// unchanged.
    /// </summary>
    public void AddChildAt(Node with, Node child, Int32 pos, Int32 parentPos)
    {
      if (with == null) {
        throw new NullReferenceException ("with must not be null");
      }
      if (child == null) {
        throw new NullReferenceException ("child must not be null");
      }
      if (pos < 0 || pos > Children.Count) {
        throw new ArgumentOutOfRangeException ("Invalid pos " + pos);
      }
      if (parentPos < 0 || parentPos > child.Parents.Count) {
        throw new ArgumentOutOfRangeException ("Invalid parentPos " + parentPos);
      }
      Triple triple = new Triple (this, with, child);
      Children.Insert (pos, triple);
      child.AddedParentTripleAt (parentPos, triple);
    }

    /// <summary>
    /// Mirror of AddChild: the triple has this node as Child and is appended to parent's Children.
    /// </summary>
    public void AddParent(Node with, Node parent)
    {
      if (with == null) {
        throw new NullReferenceException ("with must not be null");
      }
      if (parent == null) {
        throw new NullReferenceException ("parent must not be null");
      }
      Triple triple = new Triple (parent, with, this);
      Parents.Add (triple);
      parent.AddedChildTriple (triple);
    }
    /// <summary>
    /// This is the receiving side of AddParent. It touches only this list because the caller has
    /// already added the other side.
    /// </summary>
    private void AddedChildTriple(Triple triple)
    {
      if (triple == null) {
        throw new NullReferenceException ("triple must not be null");
      }
      Children.Add (triple);
    }

    private void AddedParentTriple(Triple triple)
    {
      if (triple == null) {
        throw new NullReferenceException ("triple must not be null");
      }
      Parents.Add (triple);
    }

    private void AddedParentTripleAt(Int32 parentPos, Triple triple)
    {
      if (triple == null) {
        throw new NullReferenceException ("triple must not be null");
      }
      Parents.Insert (parentPos, triple);
    }

    /// <summary>
    /// Unlike AddChild, this touches only this list, so the matching Parents entry must be added
    /// separately or CheckState fails.
    /// </summary>
    public void LoadNextChildLink (Triple triple)
    {
      Children.Add (triple);
    }

    /// <summary>
    /// Pads Parents with nulls so triples can arrive in any order. For example, index 2 on an empty
    /// list gives [null, null, triple], and a later call for index 0 fills the first slot. A slot
    /// that is already filled throws; a slot never filled stays null and fails CheckState.
    /// </summary>
    public void LoadParentLink (Triple triple, Int32 index)
    {
      while (Parents.Count <= index) {
        Parents.Add (null);
      }
      if (Parents[index] != null) {
        throw new Exception ("Duplicate parent link at index " + index);
      }
      Parents[index] = triple;
    }

    public void LoadNextParentLink (Triple triple)
    {
      Parents.Add (triple);
    }
    /// <summary>
    /// For each triple on either side, checks that it points back at this node, that the node at
    /// the other end holds the same instance, and that its fields are set. The null test comes
    /// first because the later checks dereference the triple.
    /// </summary>
    public void CheckState()
    {
      if (Network == null) {
        throw new LogicException ("Invalid Node state, null Network");
      }
      if (Content == null) {
        throw new LogicException ("Invalid Node state, null Content");
      }
      foreach (Triple parentTriple in Parents) {
        if (parentTriple == null) {
          throw new LogicException ("Invalid Node state, null Parent");
        }
        if (parentTriple.Child != this) {
          throw new LogicException ("Invalid Node state, parent triple's child not this");
        }
        parentTriple.Parent.CheckHasChildTriple (parentTriple);
        parentTriple.CheckState ();
      }
      CheckTriplesUnique (Parents, "parents");

      foreach (Triple childTriple in Children) {
        if (childTriple == null) {
          throw new LogicException ("Invalid Node state, null Child");
        }
        if (childTriple.Parent != this) {
          throw new LogicException ("Invalid Node state, child triple's parent not this");
        }
        childTriple.Child.CheckHasParentTriple (childTriple);
        childTriple.CheckState ();
      }
      CheckTriplesUnique (Children, "children");
    }

    private void CheckHasChildTriple(Triple triple)
    {
      if (!Children.Where (child => child == triple).Any ()) {
        throw new LogicException ("Missing child triple");
      }
    }

    private void CheckHasParentTriple(Triple triple)
    {
      if (!Parents.Where (parent => parent == triple).Any ()) {
        throw new LogicException ("Missing parent triple");
      }
    }

    /// <summary>
    /// Compares by reference, so two separate triples with identical nodes both pass. A count of 1
    /// means the entry appears exactly once; the cost is quadratic in list length.
    /// </summary>
    private void CheckTriplesUnique(List<Triple> triples, String listName)
    {
      foreach (Triple triple in triples) {
        Int32 count = 0;
        foreach (Triple other in triples) {
          if (triple == other) {
            count++;
          }
        }
        if (count != 1) {
          throw new LogicException ("Triple appears more than once (" + count + " times) in " + listName);
        }
      }
    }
    /// <summary>
    /// Writes one JSON array per child triple: parent Id, With Id, child Id, and the triple's index
    /// in the child's Parents. Only Children are written, and that index is the kind LoadParentLink
    /// takes, so the child's parent order can be restored. GetParentIndex throws if the pairing is
    /// broken.
    /// </summary>
    internal void Write(JsonTextWriter writer)
    {
      foreach (Triple childTriple in Children) {
        writer.WriteStartArray ();
        writer.WriteValue (childTriple.Parent.Id);
        writer.WriteValue (childTriple.With.Id);
        writer.WriteValue (childTriple.Child.Id);
        writer.WriteValue (childTriple.Child.GetParentIndex(childTriple));
        writer.WriteEndArray ();
      }
    }

    /// <summary>
    /// Iterates over a copy, so the callback may add or remove children without breaking the
    /// enumeration. Returns false as soon as the callback does, and true if it never does or there
    /// are no children.
    /// </summary>
    public Boolean ForEachChild(Func<Triple, bool> f)
    {
      foreach (Triple triple in Children.ToList ()) {
        if (!f(triple)) {
          return false;
        }
      }
      return true;
    }

    public Int32 NumChildren {
      get {
        return Children.Count;
      }
    }

    /// <summary>
    /// Same as ForEachChild, but over a copy of Parents.
    /// </summary>
    public Boolean ForEachParent(Func<Triple, bool> f)
    {
      foreach (Triple triple in Parents.ToList ()) {
        if (!f(triple)) {
          return false;
        }
      }
      return true;
    }

    public Int32 NumParents {
      get {
        return Parents.Count;
      }
    }
    public override String ToString()
    {
      return Content;
    }

    // These hash functions are needed to use Node as a dictionary key
    public override int GetHashCode()
    {
      return Id;
    }

    /// <summary>
    /// Compares Id only, so two distinct Node objects with the same Id are equal. The triple
    /// lookups in this class use reference comparison instead.
    /// </summary>
    public override bool Equals(System.Object obj)
    {
      if (! (obj is Node)) {
        return false;
      }
      Node node = obj as Node;
      return this.Id == node.Id;
    }
    
    /// <summary>
    /// Removes only the first triple whose With and Child match by reference, then drops it from
    /// the child's Parents. Returning right after Remove avoids continuing a foreach over a
    /// modified list, which would throw.
    /// </summary>
    public void RemoveChild(Node with, Node child)
    {
      foreach (Triple triple in Children) {
        if (triple.With == with && triple.Child == child) {
          Children.Remove (triple);
          triple.Child.RemovedParent (triple);
          return;
        }
      }
      throw new LogicException ("Node.RemoveChild(): Can not find child to remove");
    }

    /// <summary>
    /// Throws before touching the child if the triple is not among Children, so a miss leaves both
    /// sides unchanged.
    /// </summary>
    public void RemoveChild(Triple triple)
    {
      if (!Children.Remove (triple)) {
        throw new LogicException ("Node.RemoveChild(Triple): Can not find child to remove");
      }
      triple.Child.RemovedParent (triple);
    }

    /// <summary>
    /// Mirror of RemoveChild: finds the first matching triple in Parents and drops it from the
    /// parent's Children.
    /// </summary>
    internal void RemoveParent(Node with, Node parent)
    {
      foreach (Triple triple in Parents) {
        if (triple.With == with && triple.Parent == parent) {
          Parents.Remove (triple);
          triple.Parent.RemovedChild (triple);
          return;
        }
      }
      throw new LogicException ("Node.RemoveParent(): Can not find parent to remove");
    }

    internal void RemoveParent(Triple triple)
    {
      if (!Parents.Remove (triple)) {
        throw new LogicException ("Node.RemoveParent(Triple): Can not find parent to remove");
      }
      triple.Parent.RemovedChild (triple);
    }

    private void RemovedParent(Triple triple)
    {
      if (!Parents.Remove (triple)) {
        throw new LogicException ("Node.RemovedParent(): Can not find parent triple to remove");
      }
    }

    /// <summary>
    /// Removes, from both sides, every triple of this node where node is the With or the node at
    /// the other end. The index only advances when nothing was removed, because RemoveAt shifts the
    /// next entry into slot i. The other side is told before RemoveAt, while slot i still holds
    /// that triple.
    /// </summary>
    public void DetachNode(Node node)
    {
      Int32 i;
      i = 0;
      while (i < Children.Count) {
        if (Children [i].With == node || Children [i].Child == node) {
          Children [i].Child.RemovedParent (Children [i]);
          Children.RemoveAt (i);
        }
        else {
          i++;
        }
      }
      i = 0;
      while (i < Parents.Count) {
        if (Parents [i].With == node || Parents [i].Parent == node) {
          Parents [i].Parent.RemovedChild (Parents [i]);
          Parents.RemoveAt (i);
        }
        else {
          i++;
        }
      }
    }

    private void RemovedChild(Triple triple)
    {
      if (!Children.Remove (triple)) {
        throw new LogicException ("Node.RemovedChild(): Can not find child triple to remove");
      }
    }
    /// <summary>
    /// Reorders Children only; each child's Parents order is left as it was.
    /// </summary>
    public void SortChildren()
    {
      Children.Sort(new ChildComparer());
    }

    /// <summary>
    /// The sort key is the With node's content, or the child's content when With's content is
    /// empty. For example, (with "is", child "good") sorts on "is", while (with "", child "home")
    /// sorts on "home" and so comes first. String.CompareTo is culture-sensitive, and List.Sort is
    /// unstable, so triples with equal keys may swap.
    /// </summary>
    private class ChildComparer : IComparer<Triple>
    {
      public int Compare(Triple a, Triple b)
      {
        String a_content = a.With.Content;
        if (a_content == "") {
          a_content = a.Child.Content;
        }
        String b_content = b.With.Content;
        if (b_content == "") {
          b_content = b.Child.Content;
        }
        return a_content.CompareTo(b_content);
      }
    }
    /// <summary>
    /// Uses the first triple in Parents, so the answer depends on the current Parents order.
    /// </summary>
    public Boolean TryGetFirstParent(out Node node)
    {
      if (Parents.Count == 0)
      {
        node = null;
        return false;
      }
      node = Parents[0].Parent;
      return true;
    }
    public Boolean TryGetFirstChild(out Node node)
    {
      if (Children.Count == 0)
      {
        node = null;
        return false;
      }
      node = Children[0].Child;
      return true;
    }

    /// True if there's a triple with isNodes as the With member and childNodes
    /// as the child
    public Boolean HasChild(NodesSet isNodes, NodesSet childNodes)
    {
      return Children.Any (triple => isNodes.Contains (triple.With) && childNodes.Contains (triple.Child));
    }

    /// <summary>
    /// Uses the same index-walking removal as DetachNode, matching only on whether With is in the
    /// set.
    /// </summary>
    public void RemoveChildren(NodesSet withs)
    {
      Int32 i = 0;
      while (i < Children.Count)
      {
        if (withs.Contains (Children [i].With))
        {
          Children [i].Child.RemovedParent (Children [i]);
          Children.RemoveAt (i);
        }
        else
        {
          i++;
        }
      }
    }

    /// <summary>
    /// Removes a triple only when its With and its Child are both in the given sets.
    /// </summary>
    public void RemoveChildren(NodesSet withs, NodesSet children)
    {
      Int32 i = 0;

      while (i < Children.Count)
      {
        if (withs.Contains (Children [i].With) && children.Contains (Children [i].Child))
        {
          Children [i].Child.RemovedParent (Children [i]);
          Children.RemoveAt (i);
        }
        else
        {
          i++;
        }
      }
    }

    /// <summary>
    /// Takes the children reached through any node in property, then the children reached through
    /// the nodes Network.FindNodes returns for "is", and adds their own property children. For
    /// example, if home links to good through "is" and good links to x through a property node, x
    /// is included after home's direct results.
    /// </summary>
    public IEnumerable<Node> FindPropertyList(NodesSet property)
    {
      NodesList list = new NodesList ();
      var first = FindChildrenList(property);
      list.AddRange (first);
      NodesSet aclasses = Network.FindNodes ("is");
      var second = FindChildrenList (aclasses).SelectMany (aclass => aclass.FindChildrenList (property));
      list.AddRange (second);
      return list;
    }

    private NodesSet FindChildrenSet(NodesSet property)
    {
      NodesSet result = new NodesSet ();
      result.AddRange (FindChildrenList (property));
      return result;
    }

    /// <summary>
    /// The query is evaluated lazily, when it is enumerated, so later changes to Children show up
    /// in it.
    /// </summary>
    public IEnumerable<Node> FindChildrenList(NodesSet property)
    {
      return Children.Where (triple => property.Contains (triple.With)).Select (triple => triple.Child);
    }

    /// As above, but the properties reference the Parents instead of the Children.
    public IEnumerable<Node> FindParentsList(NodesSet property)
    {
      return Parents.Where (triple => property.Contains (triple.With)).Select (triple => triple.Parent);
    }

    /// Set the triple at index oldPos to newPos
    public void SetChildPos(Int32 oldPos, Int32 newPos)
    {
      // newPos is a position before removal and may equal Count, whereas oldPos must name an
      // existing entry.
      if (oldPos < 0 || oldPos >= Children.Count) {
        throw new ArgumentOutOfRangeException ("Invalid oldPos " + oldPos);
      }
      if (newPos < 0 || newPos > Children.Count) {
        throw new ArgumentOutOfRangeException ("Invalid newPos " + newPos);
      }
      if (oldPos == newPos) {
        return;
      }
      Triple triple = Children [oldPos];
      Children.RemoveAt (oldPos);
      // Removal shifts later entries down by one, so a forward move targets one slot less. For
      // Children [A,B,C,D] with oldPos 1 and newPos 3, removing B gives [A,C,D], newPos becomes 2,
      // and the result is [A,C,B,D]; newPos 4 would put B last.
      if (oldPos <= newPos) {
        newPos--;
      }
      Children.Insert (newPos, triple);
    }
    /// <summary>
    /// Searches by reference and throws instead of returning -1.
    /// </summary>
    public Int32 GetChildIndex(Triple triple)
    {
      Int32 index = Children.FindIndex (childTriple => childTriple == triple);
      if (index == -1) {
        throw new LogicException ("Node.GetChildIndex(): Triple not found in Node's Children");
      }
      return index;
    }
    public Int32 GetParentIndex(Triple triple)
    {
      Int32 index = Parents.FindIndex (parentTriple => parentTriple == triple);
      if (index == -1) {
        throw new LogicException ("Node.GetParentIndex(): Triple not found in Node's Parents");
      }
      return index;
    }
    /// <summary>
    /// Uses the same move rule as SetChildPos but has no range checks of its own, so out-of-range
    /// positions raise List's own exceptions.
    /// </summary>
    internal void SetParentPos(Int32 oldPos, Int32 newPos)
    {
      if (oldPos == newPos) {
        return;
      }
      Triple triple = Parents [oldPos];
      Parents.RemoveAt (oldPos);
      if (oldPos <= newPos) {
        newPos--;
      }
      Parents.Insert (newPos, triple);
    }
  }
}
