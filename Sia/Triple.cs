/*
 * Holds one edge that cannot be changed after construction: Parent links to Child through the With
 * node, and all three must be non-null when it is created.
 */
using System;
using GarsaNo;

namespace Sia
{
  public class Triple
  {  
    public readonly Node Parent;
    public readonly Node With;
    public readonly Node Child;

    public Triple(Node parent, Node with, Node child)
    {
      if (parent == null) {
        throw new NullReferenceException ("Parent must not be null");
      }
      if (with == null) {
        throw new NullReferenceException ("With must not be null");
      }
      if (child == null) {
        throw new NullReferenceException ("Child must not be null");
      }
      Parent = parent;
      With = with;
      Child = child;
    }

    public void CheckState()
    {
      if (Parent == null) {
        throw new LogicException ("Invalid Triple state, null Parent");
      }
      if (With == null) {
        throw new LogicException ("Invalid Triple state, null With");
      }
      if (Child == null) {
        throw new LogicException ("Invalid Triple state, null Child");
      }
    }

    /// <summary>
    /// A triple counts as a link only when its With node has non-empty content, so triples through
    /// an empty-content node, like those in GenerateTestNetwork, do not count.
    /// </summary>
    public Boolean IsLink {
      get { return With.Content.Length > 0; }
    }
  }
}
