// Stand-in for Microsoft.Contracts.ReadsAttribute, from the contract tools of the larger program,
// which no package registry serves. It only marks a method with what it reads; nothing checks it.
using System;

namespace Microsoft.Contracts {
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public class ReadsAttribute : Attribute
  {
    public enum Reads { Nothing }

    public ReadsAttribute(Reads reads)
    {
      this.What = reads;
    }

    public Reads What { get; private set; }
  }
}
