/*
 * Defines commands and a declaration for a language with threads, freeing of records and
 * exceptions; each can print, resolve and type check itself and dispatches only to a QEDPL
 * visitor. The free command needs Resolve before Typecheck: Resolve captures the record table,
 * Typecheck picks the record matching the object's type and adds its alloc and owner maps to the
 * frame, and Desugar then turns the command into asserts and map updates. The async call puts its
 * result variable in the output list only while printing or collecting assigned variables. Throw
 * commands bind their catch target when resolved, and can be built to model break and continue.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace Microsoft.Boogie {
  public partial class FreeCmd : Cmd
  {
    Expr obj;
    /// <summary>
    /// Chosen in Typecheck from the record table; null until then, and Desugar and
    /// AddAssignedVariables rely on it being set.
    /// </summary>
    Record record;
    /// <summary>
    /// Record table keyed by type name, taken from the resolution context in Resolve.
    /// </summary>
    Dictionary<string, Record> records;

    public FreeCmd(IToken tok, Expr obj)
      : base(tok) {
      Contract.Requires(obj != null);
      this.obj = obj;
    }

    public override void Emit(TokenTextWriter stream, int level) {
      stream.WriteIndent(level);
      stream.Write("Free ");
      this.obj.Emit(stream);
      stream.WriteLine(";");
    }

    public override void Typecheck(TypecheckingContext tc) {
      this.obj.Typecheck(tc);
      Type tp = this.obj.Type;

      // Find the field type name
      foreach (string fieldTypeName in this.records.Keys) {
        // The object's type name comes from Record.GetNameFromType. If Resolve has not run,
        // records is null and the loop throws before any comparison.
        if (Record.GetNameFromType(tp) == fieldTypeName) {
          this.record = this.records[fieldTypeName];
          break;
        }
      }
      
      // A type with no matching record fails this assertion instead of reporting a type error.
      Contract.Assert(this.record != null);
      this.record.Typecheck(tc);

      /* Add record fields to modified variable set */
      if(tc.Frame != null) {
        // The alloc and owner maps that Desugar writes are added to the frame, each only once; the
        // loop below compares declarations to avoid a duplicate entry.
        Variable v = this.record.GetFieldMap("alloc");
        if (v == null) {
          tc.Error(this.tok, "ERROR: Field name is invalid: " + this.record.Name + ".alloc");
        } else {
          bool allocInFrame = false;
          foreach (IdentifierExpr ie in tc.Frame) {
            if (ie.Decl == v) {
              allocInFrame = true;
              break;
            }
          }
          if (!allocInFrame) {
            tc.Frame.Add(new IdentifierExpr(Token.NoToken, v));
          }
          v = this.record.GetFieldMap("owner");
          // owner is added only when that map exists; unlike alloc, a missing owner map reports no
          // error here.
          if (v != null && !tc.Frame.Exists(ie => ie.Decl == v)) {
            tc.Frame.Add(new IdentifierExpr(Token.NoToken, v));
          }
        }
      }
    }

    /// <summary>
    /// Expects Typecheck to have chosen the record. For object o it emits, in order: assert
    /// alloc[o] == Alloc; alloc[o] := Dealloc; assert owner[o] == tid; owner[o] := 0. Each check
    /// reads its map before that map is updated. tid, Alloc and Dealloc are built by name only,
    /// without declarations.
    /// </summary>
    public static CmdSeq Desugar(FreeCmd freeCmd) {
      CmdSeq cmds = new CmdSeq();

      Expr tidExpr = new IdentifierExpr(Token.NoToken, "tid", new UnresolvedTypeIdentifier(Token.NoToken, "TID" ));
      Expr allocExpr = new IdentifierExpr(Token.NoToken, "Alloc", new UnresolvedTypeIdentifier(Token.NoToken, "AllocType"));
      Expr deallocExpr = new IdentifierExpr(Token.NoToken, "Dealloc", new UnresolvedTypeIdentifier(Token.NoToken, "AllocType"));
      Record record = freeCmd.record;
      Expr objExpr = freeCmd.obj;
      Debug.Assert(record != null);
      IdentifierExpr mapExpr = record.GetFieldMapExpr("alloc");
      Debug.Assert(mapExpr != null && mapExpr.Decl != null);
      cmds.Add(new AssertCmd(Token.NoToken, Expr.Eq(Expr.Select(mapExpr, objExpr), allocExpr)));
      cmds.Add(Cmd.MapAssign(Token.NoToken, mapExpr, objExpr, deallocExpr));

      mapExpr = record.GetFieldMapExpr("owner");
      Debug.Assert(mapExpr != null && mapExpr.Decl != null);
      cmds.Add(new AssertCmd(Token.NoToken, Expr.Eq(Expr.Select(mapExpr, objExpr), tidExpr)));
      cmds.Add(Cmd.MapAssign(Token.NoToken, mapExpr, objExpr, Expr.Literal(0)));

      return cmds;
    }

    public override Absy StdDispatch(StandardVisitor visitor) {
      Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
      return visitor.VisitFreeCmd(this);
    }

    public override void Resolve(ResolutionContext rc) {
      this.obj.Resolve(rc);
      // Typecheck reads this table, so Resolve has to run first.
      this.records = rc.records;
    }

    /// <summary>
    /// Reports alloc and then owner as assigned. A missing map prints to the console rather than
    /// through the type checker, and a missing alloc skips owner too.
    /// </summary>
    public override void AddAssignedVariables(VariableSeq vars) {
      Contract.Assert(this.record != null);
      Variable v;      
      v = this.record.GetFieldMap("alloc");
      if(v == null)
      	System.Console.WriteLine("ERROR: Field name is invalid: " + this.record.Name + ".alloc");
      else {
        vars.Add(v);
        v = this.record.GetFieldMap("owner");
        if (v == null)
          System.Console.WriteLine("ERROR: Field name is invalid: " + this.record.Name + ".owner");
        else
          vars.Add(v);
      }
    }
  }

public partial class AsyncCallCmd : CallCmd
  {
    /// <summary>
    /// Optional variable for the new thread's id, kept out of Outs so the base call has no outputs.
    /// </summary>
    IdentifierExpr lhs;

    /// <summary>
    /// The call starts with no outputs; lhs, where given, receives the new thread's id.
    /// </summary>
    public AsyncCallCmd(IToken tok, string callee, ExprSeq ins, IdentifierExpr lhs)
      : base(tok, callee, ins, new IdentifierExprSeq()) {
      this.lhs = lhs;
    }

    /// <summary>
    /// lhs goes into Outs only for the base call, so it prints as the call's result, and is then
    /// cleared. Outs starts empty from the constructor, so clearing restores that state. The base
    /// gets level 0 because level was already applied when writing "async".
    /// </summary>
    public override void Emit(TokenTextWriter stream, int level) {
      stream.Write(level, "async ");
      if (this.lhs != null) {
        this.Outs.Add(this.lhs);
      }
      base.Emit(stream, 0);
      if (this.lhs != null) {
        this.Outs.Clear();
      }
    }

    public override void Resolve(ResolutionContext rc) {
      if (this.lhs != null)
        this.lhs.Resolve(rc);
      base.Resolve(rc);
    }

    public override void Typecheck(TypecheckingContext tc) {
      if (this.lhs != null) {
        this.lhs.Typecheck(tc);
      }
      base.Typecheck(tc);
    }

    /// <summary>
    /// Same temporary use of Outs as in Emit, so the base collects lhs as assigned.
    /// </summary>
    public override void AddAssignedVariables(VariableSeq vars) {
      if (this.lhs != null) {
        this.Outs.Add(this.lhs);
      }
      base.AddAssignedVariables(vars);
      if (this.lhs != null) {
        this.Outs.Clear();
      }
    }

    public override Absy StdDispatch(StandardVisitor visitor) {
      Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
      return visitor.VisitAsyncCallCmd(this);
    }
	}

  public partial class JoinCmd : Cmd
  {
    Expr tid;

    public JoinCmd(IToken tok, Expr tid)
      : base(tok) {
      Contract.Requires(tid != null);
      this.tid = tid;
    }

    public override void Emit(TokenTextWriter stream, int level) {
      stream.WriteIndent(level);
      stream.Write("join ");
      this.tid.Emit(stream);
      stream.WriteLine(";");
    }

    public override void Typecheck(TypecheckingContext tc) {
      this.tid.Typecheck(tc);
      // A missing type or any non-int type falls through to the error.
      if (tid.Type != null && tid.Type.IsInt)
        return;
      tc.Error(this.tid, "Thread id expression must be of type \"int\"!");
    }

    public override void Resolve(ResolutionContext rc) {
      this.tid.Resolve(rc);
    }

    /// <summary>
    /// Joining assigns no variable.
    /// </summary>
    public override void AddAssignedVariables(VariableSeq vars) {
    }

    public override Absy StdDispatch(StandardVisitor visitor) {
      Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
      return visitor.VisitJoinCmd(this);
    }
  }

public partial class ThrowCmd : ReturnCmd
{
  Expr ex;
  /// <summary>
  /// Target handler; when null, Resolve binds nothing.
  /// </summary>
  public readonly CatchStmt catchStmt;

  public ThrowCmd(IToken tok, Expr ex, CatchStmt catchStmt)
    : base(tok) {
    Contract.Requires(ex != null);
    this.ex = ex;
    this.catchStmt = catchStmt;
  }

  public override void Emit(TokenTextWriter stream, int level) {
    stream.WriteIndent(level);
    stream.Write("throw ");
    this.ex.Emit(stream);
    stream.WriteLine(";");
  }

  public override void Typecheck(TypecheckingContext tc) {
    this.ex.Typecheck(tc);
  }

  /// <summary>
  /// A catch statement with only a label gets its block looked up here, and that block must exist.
  /// If the block is already bound, its label must equal the stored label.
  /// </summary>
  public override void Resolve(ResolutionContext rc) {
    this.ex.Resolve(rc);
    if (this.catchStmt != null && this.catchStmt.GotoBlock == null) {
      Contract.Assert(this.catchStmt.GotoLabel != null);
      this.catchStmt.GotoBlock = rc.LookUpBlock(this.catchStmt.GotoLabel);
      Contract.Assert(this.catchStmt.GotoBlock != null);
    }
    else {
      Contract.Assert(this.catchStmt == null || (this.catchStmt.GotoLabel != null && this.catchStmt.GotoBlock.Label == this.catchStmt.GotoLabel));
    }
  }

  /// <summary>
  /// Models break as throwing ExBreak, caught at the enclosure's label plus "_done"; for an
  /// enclosure labelled L the target is L_done.
  /// </summary>
  public static ThrowCmd CreateForBreak(BreakCmd breakCmd) {
    BigBlock breakEnclosure = breakCmd.BreakEnclosure;
    List<IdentifierExpr> exList = new List<IdentifierExpr>();
    exList.Add(new IdentifierExpr(Token.NoToken, "ExBreak"));
    CatchStmt catchStmt = new CatchStmt(Token.NoToken, exList, breakEnclosure.LabelName + "_done" );
    return new ThrowCmd(breakCmd.tok, new IdentifierExpr(Token.NoToken, "ExBreak"), catchStmt);
  }

  /// <summary>
  /// Same scheme for continue: it throws ExContinue to the enclosure's label plus "_back", e.g.
  /// L_back.
  /// </summary>
  public static ThrowCmd CreateForContinue(ContinueCmd continueCmd) {
    BigBlock continueEnclosure = continueCmd.ContinueEnclosure;
    List<IdentifierExpr> exList = new List<IdentifierExpr>();
    exList.Add(new IdentifierExpr(Token.NoToken, "ExContinue"));
    CatchStmt catchStmt = new CatchStmt(Token.NoToken, exList, continueEnclosure.LabelName + "_back");
    return new ThrowCmd(continueCmd.tok, new IdentifierExpr(Token.NoToken, "ExContinue"), catchStmt);
  }

  public override Absy StdDispatch(StandardVisitor visitor) {
    Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
    return visitor.VisitThrowCmd(this);
  }
}

	public partial class SubtypeDecl : Declaration
  {
    IdentifierExpr subType;
    IdentifierExpr superType;

    public SubtypeDecl(IToken tok, IdentifierExpr subt, IdentifierExpr supert)
      : base(tok) {
      this.subType = subt;
      this.superType = supert;
    }
    
    public override void Emit(TokenTextWriter stream, int level) {
      stream.Write(this, level, "subtype ");
      this.subType.Emit(stream);
      stream.Write(" ");
      this.superType.Emit(stream);
      stream.WriteLine(";");
    }

    /// <summary>
    /// Adds nothing to the resolution context.
    /// </summary>
    public override void Register(ResolutionContext rc) {
    }
    
    /// <summary>
    /// Both names resolve in single-state mode, and the second check confirms resolving them left
    /// that mode unchanged.
    /// </summary>
    public override void Resolve(ResolutionContext rc) {
      Contract.Assert(rc.StateMode == ResolutionContext.State.Single);
      this.subType.Resolve(rc);
      this.superType.Resolve(rc);
      Contract.Assert(rc.StateMode == ResolutionContext.State.Single);
    }

    public override void Typecheck(TypecheckingContext tc) {
      this.subType.Typecheck(tc);
      this.superType.Typecheck(tc);
    }


  }

}
