// Shows how the library is used: builds a small program in code, resolves and type checks some of
// the language's commands, prints them with what they assign and their desugared form, and
// composes mover types.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Boogie;
using Type = Microsoft.Boogie.Type;

static class Program
{
  static readonly IToken tok = Token.NoToken;

  static IdentifierExpr Id(string name)
  {
    return new IdentifierExpr(tok, name);
  }

  static void Main()
  {
    // record Node { alloc, owner, next }; global y: Node; locals x: Node, t: int; procedure Worker.
    Type node = new UnresolvedTypeIdentifier(tok, "Node");
    VariableSeq fields = new VariableSeq
    {
      new LocalVariable(tok, "alloc", new CtorType("AllocType")),
      new LocalVariable(tok, "owner", Type.Int),
      new LocalVariable(tok, "next", node),
    };
    GlobalVariable y = new GlobalVariable(tok, "y", node);
    List<Declaration> decls = new List<Declaration>
    {
      new Record(tok, "Node", fields), y, new LocalVariable(tok, "x", node), new LocalVariable(tok, "t", Type.Int),
      new Procedure(tok, "Worker"),
    };
    ResolutionContext rc = new ResolutionContext();
    decls.ForEach(d => d.Register(rc));
    decls.ForEach(d => d.Resolve(rc));

    NewCmd alloc = new NewCmd(tok, new SimpleAssignLhs(tok, Id("x")), new UnresolvedTypeIdentifier(tok, "Node"));
    FreeCmd free = new FreeCmd(tok, Id("x"));
    Cmd[] cmds =
    {
      alloc,
      new QHavocCmd(tok, new List<AssignLhs> { new FieldAssignLhs(tok, Id("x"), "next"), new SimpleAssignLhs(tok, Id("y")) }),
      free,
      new JoinCmd(tok, Id("t")),
      new AsyncCallCmd(tok, "Worker", new ExprSeq(Id("y")), Id("t")),
    };
    // The procedure may modify y; type checking adds the record maps that the commands change.
    IdentifierExprSeq frame = new IdentifierExprSeq(new IdentifierExpr(tok, y));
    TypecheckingContext tc = new TypecheckingContext(frame);
    foreach (Cmd cmd in cmds)
    {
      cmd.Resolve(rc);
      cmd.Typecheck(tc);
    }

    TokenTextWriter stream = new TokenTextWriter(Console.Out);
    decls.ForEach(d => d.Emit(stream, 0));
    Console.WriteLine("// errors: " + (rc.ErrorCount + tc.ErrorCount) + "; frame: " + string.Join(", ", frame.Select(id => id.Name)));
    foreach (Cmd cmd in cmds)
    {
      cmd.Emit(stream, 0);
      VariableSeq assigned = new VariableSeq();
      cmd.AddAssignedVariables(assigned);
      Console.WriteLine("  // assigns " + string.Join(", ", assigned.Select(v => v.Name)));
    }
    Console.WriteLine("// New and Free, desugared:");
    foreach (Cmd cmd in NewCmd.Desugar(alloc).Concat(FreeCmd.Desugar(free)))
    {
      cmd.Emit(stream, 1);
    }

    Console.WriteLine("// movers:");
    Console.WriteLine("  right ; left = " + MoverType.ComposeSeq(MoverType.RightMover, MoverType.LeftMover));
    Console.WriteLine("  right ; both = " + MoverType.ComposeSeq(MoverType.RightMover, MoverType.BothMover));
    Console.WriteLine("  left | right = " + MoverType.ComposeCho(MoverType.LeftMover, MoverType.RightMover));
    Console.WriteLine("  loop of left = " + MoverType.ComposeLoop(MoverType.LeftMover));
  }
}
