/*
 * Emits one of each extended node into a single writer and compares the whole text. The check pins
 * down keywords, separators, spacing and indentation, where each indent level adds two spaces.
 */
using System.Collections.Generic;
using Microsoft.Boogie;
using Xunit;
using static Sample;

public class PrintTests
{
  [Fact]
  public void EveryNodeWritesItsText()
  {
    StmtList body = Body("L", new JoinCmd(Tok, Id("t")));
    QKeyValue attributes = new QKeyValue("layer", new List<object> { Expr.Literal(1), "a" }, null);
    List<CatchStmt> catches = new List<CatchStmt> { new CatchStmt(Tok, new List<IdentifierExpr> { Id("ExBreak"), Id("ExContinue") }, body) };
    string text = Print(s =>
    {
      // Attributes print in braces after the keyword, followed by two spaces; the body is indented
      // one level inside the braces.
      new ForeachStmt(Tok, Id("i"), Id("c"), new List<PredicateCmd>(), body, attributes).Emit(s, 0);
      // A call statement prints only its body, not its label or the call.
      new CallStmt(Tok, "Call_1", body, new CallCmd(Tok, "Worker", new ExprSeq(), new IdentifierExprSeq())).Emit(s, 1);
      new GatedAction(Tok, Id("g"), Id("a"), new IdentifierExprSeq(Id("x"), Id("y"))).Emit(s, 0);
      // Each indent level adds two spaces, and field targets print as x.next.
      new QHavocCmd(Tok, new List<AssignLhs> { new FieldAssignLhs(Tok, Id("x"), "next"), new SimpleAssignLhs(Tok, Id("y")) }).Emit(s, 1);
      new NewCmd(Tok, new SimpleAssignLhs(Tok, Id("x")), new UnresolvedTypeIdentifier(Tok, "Node")).Emit(s, 0);
      new FreeCmd(Tok, Id("x")).Emit(s, 0);
      new AsyncCallCmd(Tok, "Worker", new ExprSeq(Id("x"), Id("y")), Id("t")).Emit(s, 0);
      new ThrowCmd(Tok, Id("ExBreak"), null).Emit(s, 0);
      new SubtypeDecl(Tok, Id("A"), Id("B")).Emit(s, 0);
      // The flag selects the mode letter: false prints w and true prints r.
      new BeginAbstractCmd(Tok, new IdentifierExprSeq(Id("x"), Id("y")), false, null).Emit(s, 0);
      new BeginAbstractCmd(Tok, new IdentifierExprSeq(Id("x")), true, null).Emit(s, 0);
      // With no mode letter, endabstract is followed by two spaces.
      new EndAbstractCmd(Tok, new IdentifierExprSeq(Id("x"), Id("y"))).Emit(s, 0);
      // The try label is not printed; catch lists its names in parentheses before the body.
      new TryCatchStmt(Tok, "Try_1", body, catches).Emit(s, 0);
    });
    Assert.Equal(
      "foreach {:layer 1, \"a\"}  (i in c) {\n" +
      "  L:\n" +
      "  join t;\n" +
      "}\n" +
      "  L:\n" +
      "  join t;\n" +
      "action g, a, x, y;\n" +
      "  havoc x.next, y;\n" +
      "x := New Node;\n" +
      "Free x;\n" +
      "async call t := Worker(x, y);\n" +
      "throw ExBreak;\n" +
      "subtype A B;\n" +
      "abstract w x, y;\n" +
      "abstract r x;\n" +
      "endabstract  x, y;\n" +
      "try {\n" +
      "  L:\n" +
      "  join t;\n" +
      "}\n" +
      "catch (ExBreak, ExContinue){\n" +
      "  L:\n" +
      "  join t;\n" +
      "}\n",
      text);
  }
}
