/*
 * Represents an abstract command over a list of variables, with a read-or-write flag and an
 * assumption expression. Emit prints it as "abstract", then "r" or "w", then the comma-separated
 * variables. Resolution, type checking and assigned-variable collection each walk the same
 * variable list, and dispatch accepts only a QEDPL visitor.
 */
using System.Diagnostics.Contracts;

namespace Microsoft.Boogie {
  public partial class BeginAbstractCmd : Cmd
  {
    public IdentifierExprSeq Vars {
      get {
        return this.varSeq;
      }
    }

    public bool IsRead {
      get {
        return this.isRead;
      }
    }

    public bool IsWrite {
      get
      {
        return !this.isRead;
      }
    }

    public Expr Assumption {
      get {
        return this.expr;
      }
    }

    public override void Emit(TokenTextWriter stream, int level) {
      stream.Write(this, level, "abstract ");
      if (this.IsRead)
        stream.Write(this, "r");
      // IsWrite is the negation of IsRead, so exactly one of "r" or "w" is printed.
      if (this.IsWrite)
        stream.Write(this, "w");
      stream.Write(this, " ");
      string sep = "";
      foreach (IdentifierExpr ie in this.varSeq) {
        stream.Write(sep);
        ie.Emit(stream);
        sep = ", ";
      }
      stream.WriteLine(this, ";");
    }

    public override void Typecheck(TypecheckingContext tc) {
      foreach (IdentifierExpr ie in this.varSeq) {
        ie.Typecheck(tc);
      }
    }

    public override void Resolve(ResolutionContext rc) {
      foreach (IdentifierExpr ie in this.varSeq) {
        ie.Resolve(rc);
      }
    }

    /// <summary>
    /// Every listed variable's declaration is reported as assigned, for the read and write forms
    /// alike.
    /// </summary>
    public override void AddAssignedVariables(VariableSeq assignedVars) {
      foreach (IdentifierExpr ie in this.varSeq) {
        assignedVars.Add(ie.Decl);
      }
    }

    public override Absy StdDispatch(StandardVisitor visitor) {
      Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
      BeginAbstractCmd result = visitor.VisitAbstractCmd(this);
      return result;
    }


  }
}
