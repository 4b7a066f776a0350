/*
 * Defines the simple commands (havoc, call, return, assert, assume and map assignment) and the
 * structured statements built from them. A simple command prints itself at an indent level, binds
 * its names in Resolve, types its parts in Typecheck, and lists through AddAssignedVariables the
 * declarations it writes. Typecheck relies on the declarations that Resolve bound, so Resolve has
 * to run first on each command. A command that writes calls CheckAssignments last, which compares
 * what it assigns against the frame kept in the context. While loops, breaks, continues, big
 * blocks and statement lists only hold and print structure.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Microsoft.Boogie {
public abstract class Cmd : Absy
{
  protected Cmd(IToken tok)
    : base(tok)
  {
  }

  public abstract void Emit(TokenTextWriter stream, int level);

  public abstract void Resolve(ResolutionContext rc);

  public abstract void Typecheck(TypecheckingContext tc);

  public abstract void AddAssignedVariables(VariableSeq vars);

  /// <summary>
  /// Builds the assignment "map[index] := value".
  /// </summary>
  public static Cmd MapAssign(IToken tok, IdentifierExpr map, Expr index, Expr value)
  {
    // The static factory hands back a MapAssignCmd as a plain Cmd, so callers need not name the
    // subclass.
    return new MapAssignCmd(tok, map, index, value);
  }

  /// <summary>
  /// Reports each global variable this command assigns that a kept frame lacks.
  /// </summary>
  public void CheckAssignments(TypecheckingContext tc)
  {
    Contract.Requires(tc != null);
    // A null frame turns the whole check off. With a frame, every assigned variable is compared
    // against it by declaration, not by name.
    if (tc.Frame == null)
    {
      return;
    }
    VariableSeq vars = new VariableSeq();
    this.AddAssignedVariables(vars);
    foreach (Variable v in vars)
    {
      // Only GlobalVariable instances are reported, so locals never need a frame entry. For
      // example, with frame [y], assigning y passes, while assigning a global z reports "z". A
      // frame identifier whose Decl is still null matches nothing.
      if (v is GlobalVariable && !tc.Frame.Exists(id => id.Decl == v))
      {
        tc.Error(this, "command assigns to a global variable that is not in the frame: " + v.Name);
      }
    }
  }
}

public class HavocCmd : Cmd
{
  public IdentifierExprSeq Vars;

  public HavocCmd(IToken tok, IdentifierExprSeq vars)
    : base(tok)
  {
    Contract.Requires(vars != null);
    this.Vars = vars;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    // Passing false prints the names without their types, for example "havoc a, b;".
    stream.Write(this, level, "havoc ");
    this.Vars.Emit(stream, false);
    stream.WriteLine(";");
  }

  public override void Resolve(ResolutionContext rc)
  {
    foreach (IdentifierExpr ie in this.Vars)
    {
      ie.Resolve(rc);
    }
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    foreach (IdentifierExpr ie in this.Vars)
    {
      ie.Typecheck(tc);
    }
    this.CheckAssignments(tc);
  }

  public override void AddAssignedVariables(VariableSeq vars)
  {
    foreach (IdentifierExpr ie in this.Vars)
    {
      // The Decl is added as it stands, so an identifier that failed to resolve adds null, and
      // CheckAssignments then skips that entry.
      vars.Add(ie.Decl);
    }
  }
}

public class CallCmd : Cmd
{
  /// <summary>
  /// The callee is kept as a name until Resolve binds Proc to the procedure it names.
  /// </summary>
  private readonly string callee;
  public Procedure Proc;
  public ExprSeq Ins;
  public IdentifierExprSeq Outs;

  public CallCmd(IToken tok, string callee, ExprSeq ins, IdentifierExprSeq outs)
    : base(tok)
  {
    Contract.Requires(callee != null);
    Contract.Requires(ins != null);
    Contract.Requires(outs != null);
    this.callee = callee;
    this.Ins = ins;
    this.Outs = outs;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.Write(this, level, "call ");
    // With no outputs, the " := " part is left out, so the text is "call Worker(y);" rather than
    // "call a := Worker(y);".
    if (this.Outs.Count > 0)
    {
      this.Outs.Emit(stream, false);
      stream.Write(" := ");
    }
    stream.Write(this.callee + "(");
    Expr.EmitList(stream, this.Ins);
    stream.WriteLine(");");
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.Proc = rc.LookUpProcedure(this.callee);
    // An unknown callee is reported, but the arguments are still resolved, so each undeclared
    // argument is reported as well.
    if (this.Proc == null)
    {
      rc.Error(this, "undeclared procedure: " + this.callee);
    }
    this.Ins.ForEach(e => e.Resolve(rc));
    this.Outs.ForEach(e => e.Resolve(rc));
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    this.Ins.ForEach(e => e.Typecheck(tc));
    this.Outs.ForEach(e => e.Typecheck(tc));
    this.CheckAssignments(tc);
  }

  public override void AddAssignedVariables(VariableSeq vars)
  {
    // Only the outputs count as assigned, because the inputs are only read.
    this.Outs.ForEach(e => vars.Add(e.Decl));
  }
}

/// <summary>
/// A return names nothing and assigns nothing.
/// </summary>
public class ReturnCmd : Cmd
{
  public ReturnCmd(IToken tok)
    : base(tok)
  {
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.WriteLine(level, "return;");
  }

  public override void Resolve(ResolutionContext rc)
  {
  }

  public override void Typecheck(TypecheckingContext tc)
  {
  }

  public override void AddAssignedVariables(VariableSeq vars)
  {
  }
}

public abstract class PredicateCmd : Cmd
{
  /// <summary>
  /// The keyword is the word printed before the expression; the two subclasses below pass "assert"
  /// and "assume".
  /// </summary>
  private readonly string keyword;
  public Expr Expr;

  protected PredicateCmd(IToken tok, string keyword, Expr expr)
    : base(tok)
  {
    Contract.Requires(expr != null);
    this.keyword = keyword;
    this.Expr = expr;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.Write(this, level, this.keyword + " ");
    this.Expr.Emit(stream);
    stream.WriteLine(";");
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.Expr.Resolve(rc);
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    this.Expr.Typecheck(tc);
  }

  /// <summary>
  /// A predicate writes nothing, so it adds no variables, and its Typecheck does not call
  /// CheckAssignments.
  /// </summary>
  public override void AddAssignedVariables(VariableSeq vars)
  {
  }
}

public class AssertCmd : PredicateCmd
{
  public AssertCmd(IToken tok, Expr expr)
    : base(tok, "assert", expr)
  {
  }
}

public class AssumeCmd : PredicateCmd
{
  public AssumeCmd(IToken tok, Expr expr)
    : base(tok, "assume", expr)
  {
  }
}

/// <summary>
/// Assigns one entry of a map: "map[index] := value".
/// </summary>
public class MapAssignCmd : Cmd
{
  public IdentifierExpr Map;
  public Expr Index;
  public Expr Rhs;

  public MapAssignCmd(IToken tok, IdentifierExpr map, Expr index, Expr rhs)
    : base(tok)
  {
    Contract.Requires(map != null);
    Contract.Requires(index != null);
    Contract.Requires(rhs != null);
    this.Map = map;
    this.Index = index;
    this.Rhs = rhs;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.WriteIndent(level);
    // A MapSelect node is built only for printing, so "map[index]" comes out exactly as a read of
    // that entry would; the node is not kept.
    Expr.Select(this.Map, this.Index).Emit(stream);
    stream.Write(" := ");
    this.Rhs.Emit(stream);
    stream.WriteLine(";");
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.Map.Resolve(rc);
    this.Index.Resolve(rc);
    this.Rhs.Resolve(rc);
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    this.Map.Typecheck(tc);
    this.Index.Typecheck(tc);
    this.Rhs.Typecheck(tc);
    this.CheckAssignments(tc);
  }

  public override void AddAssignedVariables(VariableSeq vars)
  {
    // Only the map variable is recorded; the index and the right side are only read. A global map
    // must therefore be in the frame.
    vars.Add(this.Map.Decl);
  }
}

/// <summary>
/// Derives from Absy rather than Cmd, so it has no Resolve or Typecheck and cannot be placed in a
/// CmdSeq; it only prints.
/// </summary>
public class WhileCmd : Absy
{
  public Expr Guard;
  public List<PredicateCmd> Invariants;
  public StmtList Body;

  /// <summary>
  /// A null guard is the nondeterministic one, printed as "*".
  /// </summary>
  public WhileCmd(IToken tok, Expr guard, List<PredicateCmd> invariants, StmtList body)
    : base(tok)
  {
    Contract.Requires(invariants != null);
    Contract.Requires(body != null);
    this.Guard = guard;
    this.Invariants = invariants;
    this.Body = body;
  }

  public virtual void Emit(TokenTextWriter stream, int level)
  {
    stream.Write(this, level, "while (");
    if (this.Guard == null)
    {
      stream.Write("*");
    }
    else
    {
      this.Guard.Emit(stream);
    }
    stream.WriteLine(")");
    // Each invariant is printed through its expression alone, after "invariant", so an assume
    // invariant and an assert invariant look the same. At level 0 the output is "while (*)", then
    // "  invariant e;", then "{", the body two spaces in, and "}".
    foreach (PredicateCmd inv in this.Invariants)
    {
      stream.Write(level + 1, "invariant ");
      inv.Expr.Emit(stream);
      stream.WriteLine(";");
    }
    stream.WriteLine(level, "{");
    this.Body.Emit(stream, level + 1);
    stream.WriteLine(level, "}");
  }
}

public class BreakCmd : Absy
{
  /// <summary>
  /// The constructor does not require the enclosing block, so it may be null.
  /// </summary>
  public BigBlock BreakEnclosure;

  public BreakCmd(IToken tok, BigBlock enclosure)
    : base(tok)
  {
    this.BreakEnclosure = enclosure;
  }
}

public class ContinueCmd : Absy
{
  public BigBlock ContinueEnclosure;

  public ContinueCmd(IToken tok, BigBlock enclosure)
    : base(tok)
  {
    this.ContinueEnclosure = enclosure;
  }
}

/// <summary>
/// A run of simple commands, with a label or none.
/// </summary>
public class BigBlock
{
  /// <summary>
  /// A null label means the block has none, and StmtList.Emit then prints no label line for it.
  /// </summary>
  public string LabelName;
  public CmdSeq simpleCmds;

  public BigBlock(string labelName, CmdSeq simpleCmds)
  {
    Contract.Requires(simpleCmds != null);
    this.LabelName = labelName;
    this.simpleCmds = simpleCmds;
  }
}

public class StmtList
{
  public List<BigBlock> BigBlocks;

  public StmtList(List<BigBlock> bigBlocks)
  {
    Contract.Requires(bigBlocks != null);
    this.BigBlocks = bigBlocks;
  }

  public void Emit(TokenTextWriter stream, int level)
  {
    Contract.Requires(stream != null);
    foreach (BigBlock b in this.BigBlocks)
    {
      if (b.LabelName != null)
      {
        // A label is printed at the same level as its commands, followed by a colon.
        stream.WriteLine(level, b.LabelName + ":");
      }
      foreach (Cmd c in b.simpleCmds)
      {
        c.Emit(stream, level);
      }
    }
  }
}

/// <summary>
/// A labelled target of the unstructured program; ResolutionContext.blocks holds them by label.
/// </summary>
public class Block
{
  public readonly string Label;

  public Block(string label)
  {
    Contract.Requires(label != null);
    this.Label = label;
  }
}

/// <summary>
/// A statement of the language that wraps a body: call, fork, join, try and catch. All kinds take
/// their labels from one counter.
/// </summary>
public abstract class APLStmt : Absy
{
  /// <summary>
  /// The counter is static, so one value is shared by every instance built in the same process.
  /// </summary>
  public static int APLStmtCounter = 0;
  protected string label;
  protected StmtList body;
  public QKeyValue attributes;

  /// <summary>
  /// This constructor uses NoToken and leaves the label, body and attributes null, so Emit prints
  /// nothing for the statement.
  /// </summary>
  protected APLStmt()
    : base(Token.NoToken)
  {
  }

  protected APLStmt(IToken tok, string label, StmtList body, QKeyValue kv = null)
    : base(tok)
  {
    this.label = label;
    this.body = body;
    this.attributes = kv;
  }

  public abstract string AssignLabel();

  /// <summary>
  /// Writes the label, where there is one, and then the body.
  /// </summary>
  public virtual void Emit(TokenTextWriter stream, int level)
  {
    Contract.Requires(stream != null);
    if (this.label != null)
    {
      stream.WriteLine(level, this.label + ":");
    }
    // A null body is allowed, and only the label line is printed.
    if (this.body != null)
    {
      this.body.Emit(stream, level);
    }
  }
}
}
