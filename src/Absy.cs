using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;

namespace Microsoft.Boogie {
public interface IToken
{
  int Line { get; }
  int Column { get; }
}

public class Token : IToken
{
  public static readonly IToken NoToken = new Token(0, 0);

  public Token(int line, int column)
  {
    this.Line = line;
    this.Column = column;
  }

  public int Line { get; private set; }
  public int Column { get; private set; }
}

/// <summary>
/// Writes program text; a level indents the line it starts by two spaces a level.
/// </summary>
public class TokenTextWriter
{
  private readonly TextWriter writer;

  public TokenTextWriter(TextWriter writer)
  {
    Contract.Requires(writer != null);
    this.writer = writer;
  }

  public void Write(string text)
  {
    Contract.Requires(text != null);
    this.writer.Write(text);
  }

  public void Write(int level, string text)
  {
    this.WriteIndent(level);
    this.Write(text);
  }

  // node is the node the text belongs to; the text is written as it is.
  public void Write(Absy node, string text)
  {
    Contract.Requires(node != null);
    this.Write(text);
  }

  public void Write(Absy node, int level, string text)
  {
    Contract.Requires(node != null);
    this.Write(level, text);
  }

  public void WriteLine(string text)
  {
    Contract.Requires(text != null);
    this.writer.WriteLine(text);
  }

  public void WriteLine(int level, string text)
  {
    this.WriteIndent(level);
    this.WriteLine(text);
  }

  public void WriteLine(Absy node, string text)
  {
    Contract.Requires(node != null);
    this.WriteLine(text);
  }

  public void WriteIndent(int level)
  {
    this.writer.Write(new string(' ', 2 * level));
  }
}

public class CmdSeq : List<Cmd>
{
}

public class VariableSeq : List<Variable>
{
}

public class ExprSeq : List<Expr>
{
  public ExprSeq(params Expr[] args)
    : base(args)
  {
  }
}

public class IdentifierExprSeq : List<IdentifierExpr>
{
  public IdentifierExprSeq(params IdentifierExpr[] args)
    : base(args)
  {
  }

  public int Length
  {
    get
    {
      return this.Count;
    }
  }

  /// <summary>
  /// Drops the last identifier.
  /// </summary>
  public void Remove()
  {
    Contract.Requires(this.Count > 0);
    this.RemoveAt(this.Count - 1);
  }

  /// <summary>
  /// Writes the identifiers separated by ", ", each followed by ": " and its type when printTypes
  /// is set and the type is known.
  /// </summary>
  public void Emit(TokenTextWriter stream, bool printTypes)
  {
    Contract.Requires(stream != null);
    string sep = "";
    foreach (IdentifierExpr e in this)
    {
      stream.Write(sep);
      e.Emit(stream);
      if (printTypes && e.Type != null)
      {
        stream.Write(": ");
        e.Type.Emit(stream);
      }
      sep = ", ";
    }
  }
}

public class GSet<T> : HashSet<T>
{
}

public abstract class Absy
{
  public IToken tok;

  protected Absy(IToken tok)
  {
    Contract.Requires(tok != null);
    this.tok = tok;
  }

  /// <summary>
  /// Hands the node to the visitor's method for its kind; a kind the visitor has no method for is
  /// returned as it is.
  /// </summary>
  public virtual Absy StdDispatch(StandardVisitor visitor)
  {
    Contract.Requires(visitor != null);
    return this;
  }
}

/// <summary>
/// Counts the errors it reports and prints each on a line of the console.
/// </summary>
public abstract class CheckingContext
{
  public int ErrorCount;

  public void Error(IToken tok, string msg)
  {
    Contract.Requires(tok != null);
    Contract.Requires(msg != null);
    this.ErrorCount++;
    Console.WriteLine("(" + tok.Line + "," + tok.Column + "): " + msg);
  }

  public void Error(Absy node, string msg)
  {
    Contract.Requires(node != null);
    this.Error(node.tok, msg);
  }
}

/// <summary>
/// The names a program declares, by kind: declarations add themselves through Register.
/// </summary>
public class ResolutionContext : CheckingContext
{
  public enum State { Single }

  public State StateMode = State.Single;
  public readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
  public readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>();
  public readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>();
  public readonly Dictionary<string, Block> blocks = new Dictionary<string, Block>();

  public Record LookUpRecord(string name)
  {
    return this.records.GetValueOrDefault(name);
  }

  public Variable LookUpVariable(string name)
  {
    return this.variables.GetValueOrDefault(name);
  }

  public Procedure LookUpProcedure(string name)
  {
    return this.procedures.GetValueOrDefault(name);
  }

  public Block LookUpBlock(string label)
  {
    return this.blocks.GetValueOrDefault(label);
  }
}

public class TypecheckingContext : CheckingContext
{
  /// <summary>
  /// The variables the enclosing procedure may modify, or null when no frame is kept.
  /// </summary>
  public IdentifierExprSeq Frame;

  public TypecheckingContext(IdentifierExprSeq frame)
  {
    this.Frame = frame;
  }
}

public static class Visitor
{
  public enum Lang { QEDPL }
}

/// <summary>
/// Each Visit method returns the node it is given; a caller's visitor overrides the ones it needs.
/// </summary>
public class StandardVisitor
{
  public Visitor.Lang TargetLang = Visitor.Lang.QEDPL;

  public virtual GatedAction VisitGatedAction(GatedAction node)
  {
    return node;
  }

  public virtual Cmd VisitQHavocCmd(QHavocCmd node)
  {
    return node;
  }

  public virtual NewCmd VisitNewCmd(NewCmd node)
  {
    return node;
  }

  public virtual FreeCmd VisitFreeCmd(FreeCmd node)
  {
    return node;
  }

  public virtual AsyncCallCmd VisitAsyncCallCmd(AsyncCallCmd node)
  {
    return node;
  }

  public virtual JoinCmd VisitJoinCmd(JoinCmd node)
  {
    return node;
  }

  public virtual ThrowCmd VisitThrowCmd(ThrowCmd node)
  {
    return node;
  }

  public virtual BeginAbstractCmd VisitAbstractCmd(BeginAbstractCmd node)
  {
    return node;
  }

  public virtual EndAbstractCmd VisitEndAbstractCmd(EndAbstractCmd node)
  {
    return node;
  }

  public virtual AssignLhs VisitFieldAssignLhs(FieldAssignLhs node)
  {
    return node;
  }
}
}
