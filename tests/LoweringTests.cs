/*
 * Tests that extended commands lower into plain commands and that statement labels and visitor
 * dispatch behave as callers expect. Each lowering test first builds the resolved sample program
 * and resolves and type checks its nodes. It then compares the printed text of the result. Break
 * and continue are checked through the throws they become, whose catch targets come from blocks
 * registered by label. Labels come from one static counter, so the label test reads the counter
 * first and checks offsets from it; tests run one at a time, so no other test moves it meanwhile.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Boogie;
using Xunit;
using static Sample;

public class LoweringTests
{
  /// <summary>
  /// Emits each command at indent 0 into one writer, so the result is their lines in list order,
  /// each ending in a newline.
  /// </summary>
  static string PrintAll(CmdSeq cmds)
  {
    return Print(s => cmds.ForEach(c => c.Emit(s, 0)));
  }

  [Fact]
  public void DesugarGivesPlainCommandsInOrder()
  {
    // Resolved declarations give the names Node, x and tid that the desugared text prints.
    ResolutionContext rc = Program();
    QHavocCmd havoc = new QHavocCmd(Tok, new List<AssignLhs> { new SimpleAssignLhs(Tok, Id("x")), new SimpleAssignLhs(Tok, Id("y")) });
    NewCmd alloc = new NewCmd(Tok, new SimpleAssignLhs(Tok, Id("x")), new UnresolvedTypeIdentifier(Tok, "Node"));
    FreeCmd free = new FreeCmd(Tok, Id("x"));
    foreach (Cmd cmd in new Cmd[] { havoc, alloc, free })
    {
      // A null frame skips the frame check, so only resolution and typing run before desugaring.
      Check(rc, cmd, null);
    }
    // A havoc of two targets becomes one plain havoc per target, in the order they were listed.
    Assert.Equal("havoc x;\nhavoc y;\n", PrintAll(QHavocCmd.Desugar(havoc)));
    // Allocation havocs x, assumes the slot was deallocated before marking it Alloc, then assumes
    // owner 0 before setting the owner to tid; each assume precedes the store it guards.
    Assert.Equal(
      "havoc x;\n" +
      "assume Node.alloc[x] == Dealloc;\n" +
      "Node.alloc[x] := Alloc;\n" +
      "assume Node.owner[x] == 0;\n" +
      "Node.owner[x] := tid;\n",
      PrintAll(NewCmd.Desugar(alloc)));
    // Free mirrors allocation with asserts in place of assumes and writes the states back: alloc
    // to Dealloc, owner to 0.
    Assert.Equal(
      "assert Node.alloc[x] == Alloc;\n" +
      "Node.alloc[x] := Dealloc;\n" +
      "assert Node.owner[x] == tid;\n" +
      "Node.owner[x] := 0;\n",
      PrintAll(FreeCmd.Desugar(free)));
    // A nested equality on the left is printed in parentheses, so the text keeps the tree's
    // grouping.
    Assert.Equal("(x == y) == b", Print(s => Expr.Eq(Expr.Eq(Id("x"), Id("y")), Id("b")).Emit(s)));
  }

  [Fact]
  public void AFieldAssignmentComesDownToAStoreIntoTheFieldMap()
  {
    ResolutionContext rc = Program();
    FieldAssignLhs lhs = new FieldAssignLhs(Tok, Id("x"), "next");
    // Before resolution the field access already prints in source form.
    Assert.Equal("x.next", Print(s => lhs.AsExpr.Emit(s)));
    lhs.Resolve(rc);
    TypecheckingContext tc = new TypecheckingContext(null);
    lhs.Typecheck(tc);
    Expr select = lhs.AsExpr;
    Assert.Equal("x.next", Print(s => select.Emit(s)));
    select.Resolve(rc);
    select.Typecheck(tc);
    // After resolving and typing, the select takes the record type Node, which is the declared
    // type of field next.
    Assert.Same(rc.records["Node"].RecordType, select.Type);

    IdentifierExpr simpleLhs;
    Expr simpleRhs;
    // The field store x.next := y is rewritten as a plain assignment to the Node.next map, updated
    // at key x.
    lhs.AsSimpleAssignment(Id("y"), out simpleLhs, out simpleRhs);
    Assert.Same(rc.records["Node"].GetFieldMap("next"), simpleLhs.Decl);
    Assert.Equal("Node.next[x := y]", Print(s => simpleRhs.Emit(s)));
    Assert.Equal(0, tc.ErrorCount + rc.ErrorCount);
  }

  [Fact]
  public void BreakAndContinueBecomeThrowsCaughtAtTheirBlocksLabels()
  {
    ResolutionContext rc = Program();
    BigBlock loop = new BigBlock("L", new CmdSeq());
    // A break or continue on the BigBlock labelled L becomes a throw whose catch must later be
    // bound to a block.
    ThrowCmd breakThrow = ThrowCmd.CreateForBreak(new BreakCmd(Tok, loop));
    ThrowCmd continueThrow = ThrowCmd.CreateForContinue(new ContinueCmd(Tok, loop));
    foreach (Block b in new[] { new Block("L_done"), new Block("L_back") })
    {
      // Resolve looks the catch targets up by label, so the blocks must be in the context first;
      // break binds to L_done and continue to L_back.
      rc.blocks[b.Label] = b;
    }
    breakThrow.Resolve(rc);
    continueThrow.Resolve(rc);
    Assert.Same(rc.blocks["L_done"], breakThrow.catchStmt.GotoBlock);
    Assert.Same(rc.blocks["L_back"], continueThrow.catchStmt.GotoBlock);
    Assert.Equal("throw ExBreak;\nthrow ExContinue;\n", Print(s => { breakThrow.Emit(s, 0); continueThrow.Emit(s, 0); }));

    // A target already bound is left alone.
    CatchStmt bound = new CatchStmt(Tok, new List<IdentifierExpr>(), "L_done");
    // A catch whose GotoBlock is already set keeps it, even though the context holds another block
    // with the same label.
    Block own = new Block("L_done");
    bound.GotoBlock = own;
    new ThrowCmd(Tok, Id("ExBreak"), bound).Resolve(rc);
    Assert.Same(own, bound.GotoBlock);
    Assert.Equal(0, rc.ErrorCount);
  }

  [Fact]
  public void StatementsTakeTheirLabelsFromOneCounter()
  {
    StmtList body = Body(null);
    APLStmt[] stmts =
    {
      new CallStmt(Tok, "c", body, new CallCmd(Tok, "Worker", new ExprSeq(), new IdentifierExprSeq())),
      new ForkStmt(),
      new JoinStmt(),
      new TryCatchStmt(Tok, null, body, new List<CatchStmt>()),
      new CatchStmt(Tok, new List<IdentifierExpr>(), body),
    };
    // Each AssignLabel adds one to the shared counter and prefixes the statement's kind, so with n
    // = 10 the labels run Call_11 through Catch_15.
    int n = APLStmt.APLStmtCounter;
    string[] labels = stmts.Select(s => s.AssignLabel()).ToArray();
    Assert.Equal(new[] { "Call_" + (n + 1), "Fork_" + (n + 2), "Join_" + (n + 3), "Try_" + (n + 4), "Catch_" + (n + 5) }, labels);
    // GenerateLabel draws from the same counter, so it continues at n + 6.
    Assert.Equal("Join_" + (n + 6), JoinStmt.GenerateLabel());
    // A fork statement prints only its assigned label followed by a colon.
    Assert.Equal("Fork_" + (n + 2) + ":\n", Print(s => stmts[1].Emit(s, 0)));
  }

  /// <summary>
  /// Records which visit method each node reached; VisitNewCmd returns Replacement so the test can
  /// show that the visitor's return value becomes the dispatch result.
  /// </summary>
  class Recorder : StandardVisitor
  {
    public readonly List<string> Seen = new List<string>();
    public NewCmd Replacement;

    public override GatedAction VisitGatedAction(GatedAction node) { Seen.Add("GatedAction"); return node; }
    public override Cmd VisitQHavocCmd(QHavocCmd node) { Seen.Add("QHavocCmd"); return node; }
    public override NewCmd VisitNewCmd(NewCmd node) { Seen.Add("NewCmd"); return Replacement; }
    public override FreeCmd VisitFreeCmd(FreeCmd node) { Seen.Add("FreeCmd"); return node; }
    public override AsyncCallCmd VisitAsyncCallCmd(AsyncCallCmd node) { Seen.Add("AsyncCallCmd"); return node; }
    public override JoinCmd VisitJoinCmd(JoinCmd node) { Seen.Add("JoinCmd"); return node; }
    public override ThrowCmd VisitThrowCmd(ThrowCmd node) { Seen.Add("ThrowCmd"); return node; }
    public override BeginAbstractCmd VisitAbstractCmd(BeginAbstractCmd node) { Seen.Add("BeginAbstractCmd"); return node; }
    public override EndAbstractCmd VisitEndAbstractCmd(EndAbstractCmd node) { Seen.Add("EndAbstractCmd"); return node; }
    public override AssignLhs VisitFieldAssignLhs(FieldAssignLhs node) { Seen.Add("FieldAssignLhs"); return node; }
  }

  [Fact]
  public void EachNodeReachesItsOwnVisitMethod()
  {
    IdentifierExprSeq vars = new IdentifierExprSeq(Id("x"));
    Absy[] nodes =
    {
      new GatedAction(Tok, Id("g"), Id("a"), vars),
      new QHavocCmd(Tok, new List<AssignLhs>()),
      new NewCmd(Tok, new SimpleAssignLhs(Tok, Id("x")), new UnresolvedTypeIdentifier(Tok, "Node")),
      new FreeCmd(Tok, Id("x")),
      new AsyncCallCmd(Tok, "Worker", new ExprSeq(), null),
      new JoinCmd(Tok, Id("t")),
      new ThrowCmd(Tok, Id("ExBreak"), null),
      new BeginAbstractCmd(Tok, vars, false, null),
      new EndAbstractCmd(Tok, vars),
      new FieldAssignLhs(Tok, Id("x"), "next"),
    };
    Recorder recorder = new Recorder();
    recorder.Replacement = new NewCmd(Tok, new SimpleAssignLhs(Tok, Id("y")), new UnresolvedTypeIdentifier(Tok, "Node"));
    Absy[] results = nodes.Select(node => node.StdDispatch(recorder)).ToArray();
    // The recorded names match the nodes' class names in order, so each node reached its own visit
    // method exactly once.
    Assert.Equal(nodes.Select(node => node.GetType().Name), recorder.Seen);
    // Index 2 is the NewCmd, whose visit returned the replacement.
    Assert.Same(recorder.Replacement, results[2]);
  }
}
