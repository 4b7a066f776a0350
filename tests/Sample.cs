using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Boogie;
using Type = Microsoft.Boogie.Type;

// Tests that read the console must not overlap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds nodes as a caller does, and reads what they print.
/// </summary>
static class Sample
{
  public static readonly IToken Tok = Token.NoToken;

  public static IdentifierExpr Id(string name)
  {
    return new IdentifierExpr(Tok, name);
  }

  public static StmtList Body(string label, params Cmd[] cmds)
  {
    CmdSeq seq = new CmdSeq();
    seq.AddRange(cmds);
    return new StmtList(new List<BigBlock> { new BigBlock(label, seq) });
  }

  /// <summary>
  /// record Node { alloc, owner, next }, record R { } without alloc, record Cell { alloc } without
  /// owner; globals y: Node, b: bool, ExBreak and ExContinue; locals x: Node and t: int; procedure
  /// Worker. All are registered and resolved.
  /// </summary>
  public static ResolutionContext Program()
  {
    Type allocType = new CtorType("AllocType");
    List<Declaration> decls = new List<Declaration>
    {
      new Record(Tok, "Node", new VariableSeq { Field("alloc", allocType), Field("owner", Type.Int), Field("next", new UnresolvedTypeIdentifier(Tok, "Node")) }),
      new Record(Tok, "R", new VariableSeq()),
      new Record(Tok, "Cell", new VariableSeq { Field("alloc", allocType) }),
      new LocalVariable(Tok, "x", new UnresolvedTypeIdentifier(Tok, "Node")),
      new GlobalVariable(Tok, "y", new UnresolvedTypeIdentifier(Tok, "Node")),
      new LocalVariable(Tok, "r", new UnresolvedTypeIdentifier(Tok, "R")),
      new LocalVariable(Tok, "c", new UnresolvedTypeIdentifier(Tok, "Cell")),
      new LocalVariable(Tok, "t", Type.Int),
      new GlobalVariable(Tok, "b", Type.Bool),
      new GlobalVariable(Tok, "ExBreak", new CtorType("Exception")),
      new GlobalVariable(Tok, "ExContinue", new CtorType("Exception")),
      new Procedure(Tok, "Worker"),
    };
    ResolutionContext rc = new ResolutionContext();
    decls.ForEach(d => d.Register(rc));
    decls.ForEach(d => d.Resolve(rc));
    return rc;
  }

  static Variable Field(string name, Type type)
  {
    return new LocalVariable(Tok, name, type);
  }

  /// <summary>
  /// Resolves and type checks cmd, with the frame given.
  /// </summary>
  public static TypecheckingContext Check(ResolutionContext rc, Cmd cmd, IdentifierExprSeq frame)
  {
    cmd.Resolve(rc);
    TypecheckingContext tc = new TypecheckingContext(frame);
    cmd.Typecheck(tc);
    return tc;
  }

  public static string Names(IEnumerable<IdentifierExpr> ids)
  {
    return string.Join(", ", System.Linq.Enumerable.Select(ids, id => id.Decl == null ? "?" + id.Name : id.Decl.Name));
  }

  public static string Assigned(Cmd cmd)
  {
    VariableSeq vars = new VariableSeq();
    cmd.AddAssignedVariables(vars);
    return string.Join(", ", System.Linq.Enumerable.Select(vars, v => v.Name));
  }

  /// <summary>
  /// Runs action and returns what it printed on the console.
  /// </summary>
  public static string Printed(Action action)
  {
    TextWriter console = Console.Out;
    StringWriter text = new StringWriter();
    Console.SetOut(text);
    try
    {
      action();
    }
    finally
    {
      Console.SetOut(console);
    }
    return text.ToString().Replace("\r\n", "\n");
  }

  public static string Print(Action<TokenTextWriter> emit)
  {
    StringWriter text = new StringWriter();
    emit(new TokenTextWriter(text));
    return text.ToString().Replace("\r\n", "\n");
  }
}
