/*
 * Tests how resolution and type checking treat extended commands against the sample program. The
 * tests check which record maps enter the frame and which variables a command reports as assigned.
 * They also check which errors reach the console and the two error counts. Console text is
 * captured, so its exact lines and order are part of what is checked.
 */
using System.Collections.Generic;
using Microsoft.Boogie;
using Xunit;
using static Sample;

public class ResolveTests
{
  /// <summary>
  /// Builds a simple assignment target for the named variable.
  /// </summary>
  static SimpleAssignLhs Lhs(string name)
  {
    return new SimpleAssignLhs(Tok, Id(name));
  }

  [Fact]
  public void NewAndFreeFindTheRecordAndPutItsAllocAndOwnerMapsIntoTheFrameOnce()
  {
    ResolutionContext rc = Program();
    IdentifierExprSeq frame = new IdentifierExprSeq();
    NewCmd alloc = new NewCmd(Tok, Lhs("x"), new UnresolvedTypeIdentifier(Tok, "Node"));
    TypecheckingContext tc = Check(rc, alloc, frame);
    // A second type check adds nothing, so the frame holds each map once.
    alloc.Typecheck(tc);
    Assert.Equal("Node.alloc, Node.owner", Names(frame));
    FreeCmd free = new FreeCmd(Tok, Id("y"));
    // Freeing y, also of type Node, finds both maps already in the frame and adds nothing.
    Check(rc, free, frame);
    Assert.Equal(0, tc.ErrorCount + rc.ErrorCount);
    Assert.Equal("Node.alloc, Node.owner", Names(frame));
    IdentifierExprSeq freeFrame = new IdentifierExprSeq();
    Check(rc, free, freeFrame);
    Assert.Equal("Node.alloc, Node.owner", Names(freeFrame));
    // Allocation assigns both maps and its target x; free assigns only the maps.
    Assert.Equal("Node.alloc, Node.owner, x", Assigned(alloc));
    Assert.Equal("Node.alloc, Node.owner", Assigned(free));
  }

  [Fact]
  public void HavocOfAFieldPutsItsMapIntoTheFrameAndReportsAGlobalTheFrameLacks()
  {
    ResolutionContext rc = Program();
    IdentifierExprSeq frame = new IdentifierExprSeq();
    QHavocCmd havoc = new QHavocCmd(Tok, new List<AssignLhs> { new FieldAssignLhs(Tok, Id("x"), "next"), Lhs("y") });
    TypecheckingContext tc = null;
    // Havoc of x.next puts the Node.next map into the frame, and Vars takes that map in place of
    // x.next. Global y is not in the frame, so exactly one error is printed with its token
    // position.
    string printed = Printed(() => tc = Check(rc, havoc, frame));
    Assert.Equal("Node.next", Names(frame));
    Assert.Equal("Node.next, y", Names(havoc.Vars));
    Assert.Equal("Node.next, y", Assigned(havoc));
    Assert.Equal(1, tc.ErrorCount);
    Assert.Equal("(0,0): command assigns to a global variable that is not in the frame: y\n", printed);

    // No frame, no check.
    Assert.Equal(0, Check(rc, havoc, null).ErrorCount);
  }

  [Fact]
  public void JoinWantsAnIntThreadId()
  {
    ResolutionContext rc = Program();
    JoinCmd join = new JoinCmd(Tok, Id("t"));
    Assert.Equal(0, Check(rc, join, null).ErrorCount);
    Assert.Equal("", Assigned(join));

    TypecheckingContext tc = null;
    // The thread id must be an int, so bool b gives one error.
    string printed = Printed(() => tc = Check(rc, new JoinCmd(Tok, Id("b")), null));
    Assert.Equal(1, tc.ErrorCount);
    Assert.Equal("(0,0): Thread id expression must be of type \"int\"!\n", printed);
  }

  [Fact]
  public void AsyncCallBindsTheProcedureAndLeavesOutsAsItWas()
  {
    ResolutionContext rc = Program();
    // The call binds Proc to Worker, counts t as its only assigned variable, and leaves Outs
    // empty.
    AsyncCallCmd call = new AsyncCallCmd(Tok, "Worker", new ExprSeq(Id("x")), Id("t"));
    Assert.Equal(0, Check(rc, call, new IdentifierExprSeq()).ErrorCount);
    Assert.Equal("Worker", call.Proc.Name);
    Assert.Equal("async call t := Worker(x);\n", Print(s => call.Emit(s, 0)));
    Assert.Equal("t", Assigned(call));
    Assert.Empty(call.Outs);

    CallCmd plain = new CallCmd(Tok, "Worker", new ExprSeq(), new IdentifierExprSeq());
    CallStmt stmt = new CallStmt(Tok, "Call_1", Body(null, plain), plain);
    plain.Resolve(rc);
    // CalleeName reads the name from the call command once it is resolved.
    Assert.Equal("Worker", stmt.CalleeName);
  }

  [Fact]
  public void ActionsAbstractionsThrowsAndSubtypesResolveTheirNames()
  {
    ResolutionContext rc = Program();
    IdentifierExprSeq vars = new IdentifierExprSeq(Id("y"), Id("b"));
    GatedAction action = new GatedAction(Tok, Expr.Eq(Id("t"), Expr.Literal(0)), Id("b"), new IdentifierExprSeq(Id("y")));
    Cmd[] cmds = { action, new BeginAbstractCmd(Tok, vars, true, null), new EndAbstractCmd(Tok, vars), new ThrowCmd(Tok, Id("ExBreak"), null) };
    foreach (Cmd cmd in cmds)
    {
      Assert.Equal(0, Check(rc, cmd, null).ErrorCount);
    }
    // An action assigns only its listed variables, not its gate or b; both abstraction commands
    // assign all their variables; a throw assigns nothing.
    Assert.Equal("y", Assigned(action));
    Assert.Equal("y, b", Assigned(cmds[1]));
    Assert.Equal("y, b", Assigned(cmds[2]));
    Assert.Equal("", Assigned(cmds[3]));

    SubtypeDecl subtype = new SubtypeDecl(Tok, Id("x"), Id("y"));
    int declared = rc.variables.Count;
    subtype.Register(rc);
    subtype.Resolve(rc);
    subtype.Typecheck(new TypecheckingContext(null));
    // Registering, resolving and typing a subtype declaration adds no variable and no error.
    Assert.Equal(declared, rc.variables.Count);
    Assert.Equal(0, rc.ErrorCount);
  }

  [Fact]
  public void MissingFieldsAndNamesAreReported()
  {
    ResolutionContext rc = Program();
    TypecheckingContext tc = null;
    NewCmd noAlloc = new NewCmd(Tok, Lhs("r"), new UnresolvedTypeIdentifier(Tok, "R"));
    NewCmd noOwner = new NewCmd(Tok, Lhs("c"), new UnresolvedTypeIdentifier(Tok, "Cell"));
    FreeCmd freeNoOwner = new FreeCmd(Tok, Id("c"));
    QHavocCmd badField = new QHavocCmd(Tok, new List<AssignLhs> { new FieldAssignLhs(Tok, Id("x"), "prev") });
    // R lacks alloc and Cell lacks owner, and Assigned leaves out the missing map. Some of these
    // errors print without a position. Only two errors count in tc, which is used only for the R
    // allocation and the bad field, and one counts in rc.
    string printed = Printed(() =>
    {
      tc = Check(rc, noAlloc, new IdentifierExprSeq());
      Assigned(noAlloc);
      Check(rc, noOwner, null);
      Check(rc, freeNoOwner, null);
      Assert.Equal("Cell.alloc", Assigned(noOwner));
      Assert.Equal("Cell.alloc", Assigned(freeNoOwner));
      badField.Resolve(rc);
      badField.Typecheck(tc);
      Id("z").Resolve(rc);
    });
    Assert.Equal(2, tc.ErrorCount);
    Assert.Equal(1, rc.ErrorCount);
    Assert.Equal(
      "(0,0): Field name is invalid: R.alloc\n" +
      "ERROR: Field name is invalid: R.alloc\n" +
      "ERROR: Field name is invalid: Cell.owner\n" +
      "ERROR: Field name is invalid: Cell.owner\n" +
      "(0,0): ERROR: Field name is invalid: Node.prev\n" +
      "(0,0): undeclared identifier: z\n",
      printed);
  }
}
