/*
 * Defines Boogie nodes for abstract regions, fork, join, try and catch statements, and an
 * assignment target that names a record field. BeginAbstractCmd and EndAbstractCmd each hold a
 * list of identifiers that they resolve, typecheck, print and report as assigned. BeginAbstractCmd
 * also carries a read/write flag and an assumption expression. The statement classes take labels
 * from the shared APLStmt.APLStmtCounter, each with its own prefix. FieldAssignLhs must be
 * resolved before it is typechecked, and typechecked without error before AsSimpleAssignment; that
 * last step turns a field store into an assignment to the field's map variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Microsoft.Boogie;


namespace Microsoft.Boogie {
/// <summary>
/// Opens an abstract region over the listed variables. The isRead flag picks whether the printed
/// form says read or write.
/// </summary>
public class BeginAbstractCmd : Cmd
{
  public BeginAbstractCmd(IToken tok, IdentifierExprSeq vars, bool isRead, Expr assumption)
    : base(tok)
  {
    Contract.Requires(vars != null);
    this.varSeq = vars;
    this.isRead = isRead;
    this.expr = assumption;
  }

  private IdentifierExprSeq varSeq;
  public IdentifierExprSeq Vars
  /*ensures result == varSeq;*/
  {
    get
    {
      return this.varSeq;
    }
  }

  bool isRead = false;
  public bool IsRead
  /*ensures result == isRead;*/
  {
    get
    {
      return isRead;
    }
  }
   
  /// <summary>
  /// IsWrite is always the negation of IsRead, so Emit prints exactly one of "r" or "w".
  /// </summary>
  public bool IsWrite
  {
    get
    {
      return !isRead;
    }
  }

  Expr expr;
  public Expr Assumption
  {
    get
    {
      return this.expr;
    }
  }
    
  public override void Emit(TokenTextWriter stream, int level)
  {
    Contract.Requires(stream != null);
    // A read region over x and y prints as "abstract r x, y;".
    stream.Write(this, level, "abstract ");
    if(IsRead) stream.Write(this, "r");
    if(IsWrite) stream.Write(this, "w");
    stream.Write(this, " "); 

    // sep starts out empty so that no comma comes before the first identifier.
    string sep = "";
    foreach (IdentifierExpr ie in this.varSeq)
    {
      stream.Write(sep);
      ie.Emit(stream);
      sep = ", ";
    }     
            
    stream.WriteLine(this, ";");
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    Contract.Requires(tc != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      ie.Typecheck(tc);        
    }
  }

  public override void Resolve(ResolutionContext rc)
  {
    Contract.Requires(rc != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      ie.Resolve(rc);        
    }
  }

  /// <summary>
  /// Every listed variable counts as assigned, whichever mode the region has. ie.Decl is the
  /// declaration bound by Resolve.
  /// </summary>
  public override void AddAssignedVariables(VariableSeq assignedVars)
  {
    Contract.Requires(assignedVars != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      assignedVars.Add(ie.Decl);
    }
  }

  public override Absy StdDispatch(StandardVisitor visitor)
  {
    Contract.Requires(visitor != null);
    // The result must be non-null, so a visitor override that returns null fails the assertion.
    BeginAbstractCmd result = visitor.VisitAbstractCmd(this);
    Contract.Assert(result != null);
    return result;
  }
}

/// <summary>
/// Closes an abstract region. It has only a variable list, with no mode and no assumption.
/// </summary>
public class EndAbstractCmd : Cmd
{
    public EndAbstractCmd(IToken tok, IdentifierExprSeq vars)
      : base(tok)
    {
      Contract.Requires(vars != null);
      this.varSeq = vars;
    }

    IdentifierExprSeq varSeq;
    public IdentifierExprSeq Vars
    /*ensures result == varSeq;*/
    {
      get {
        return this.varSeq;
      }
    }

  public override void Emit(TokenTextWriter stream, int level)
  {
    Contract.Requires(stream != null);
    // A second space follows, so ending a region over x prints as "endabstract  x;" with two
    // spaces.
    stream.Write(this, level, "endabstract ");
    stream.Write(this, " ");
    string sep = "";
    foreach (IdentifierExpr ie in this.varSeq)
    {
      stream.Write(sep);
      ie.Emit(stream);
      sep = ", ";
    }       
    stream.WriteLine(this, ";");
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    Contract.Requires(tc != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      ie.Typecheck(tc);        
    }
  }

  public override void Resolve(ResolutionContext rc)
  {
    Contract.Requires(rc != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      ie.Resolve(rc);        
    }
  }

  /// <summary>
  /// Like BeginAbstractCmd, it reports every listed variable as assigned, using the declarations
  /// bound in Resolve.
  /// </summary>
  public override void AddAssignedVariables(VariableSeq assignedVars)
  {
    Contract.Requires(assignedVars != null);
    foreach (IdentifierExpr ie in this.varSeq)
    {
      assignedVars.Add(ie.Decl);
    }
  }

  public override Absy StdDispatch(StandardVisitor visitor)
  {
    Contract.Requires(visitor != null);
    EndAbstractCmd result = visitor.VisitEndAbstractCmd(this);
    Contract.Assert(result != null);
    return result;
  }
}

public class ForkStmt : APLStmt
{
  public static string GenerateLabel()
  {
    // The prefix increment bumps the counter before it is read, so a counter of 4 gives "Fork_5".
    // The counter is shared across all statement kinds, so a label is never reused within one run
    // of the counter.
    return "Fork_" + ++APLStmt.APLStmtCounter;
  }

  public override string AssignLabel()
  {
    label = GenerateLabel();
    return label;
  }
}

public class JoinStmt : APLStmt
{
  public static string GenerateLabel()
  {
    // Uses the same shared counter as Fork, so a join that follows "Fork_5" gets "Join_6".
    return "Join_" + ++APLStmt.APLStmtCounter;
  }

  public override string AssignLabel()
  {
    label = GenerateLabel();
    return label;
  }
}

public partial class TryCatchStmt : APLStmt
{
  /// <summary>
  /// The catch clauses, printed in order after the try body.
  /// </summary>
  List<CatchStmt> catchList;

  public TryCatchStmt(IToken /*non-null*/ tok, string l, StmtList /*non-null*/ b, List<CatchStmt> /*non-null*/ cl)
    : base(tok, l, b)
  {
    Contract.Requires(tok != null);
    Contract.Requires(b != null);
    Contract.Requires(cl != null);
    this.catchList = cl;
  }

  public override void Emit(TokenTextWriter /*non-null*/ stream, int level)
  {
    Contract.Requires(stream != null);
    // The body is indented one level deeper, and each catch is printed at the try's own level.
    stream.WriteLine(level, "try {");
    body.Emit(stream, level + 1);
    stream.WriteLine("}");
    for (int i = 0; i < catchList.Count; ++i)
    {
      catchList[i].Emit(stream, level);
    }
  }

  public static string GenerateLabel()
  {
    return "Try_" + ++APLStmt.APLStmtCounter;
  }

  public override string AssignLabel()
  {
    label = GenerateLabel();
    return label;
  }
}

public partial class CatchStmt : APLStmt
{
  /// <summary>
  /// Identifiers that are printed by name inside the catch's parentheses.
  /// </summary>
  List<IdentifierExpr> labels;

  /// <summary>
  /// A catch with an empty body that goes to the block labelled gotoLabel.
  /// </summary>
  public CatchStmt(IToken tok, List<IdentifierExpr> l, string gotoLabel)
    : this(tok, l, new StmtList(new List<BigBlock>()))
  {
    Contract.Requires(gotoLabel != null);
    // Setting GotoLabel also clears any block that was resolved earlier.
    this.GotoLabel = gotoLabel;
  }

  public CatchStmt(IToken /*non-null*/ tok, List<IdentifierExpr> /*non-null*/ l, StmtList /*non-null*/ b)
    : base(tok, null, b)
  {
    Contract.Requires(tok != null);
    Contract.Requires(b != null);
    // The other constructor leaves gotoLabel null, and reading GotoLabel then fails its assertion.
    labels = l;
  }

  string gotoLabel;
  public string GotoLabel
  /*ensures result != null;*/
  {
    get
    {
      string result = gotoLabel;
      Contract.Assert(result != null);
      return result;
    }
    set
    {
      Contract.Requires(value != null);
      gotoLabel = value;
      // Clearing gotoBlock keeps the block from going stale once the label changes.
      gotoBlock = null;
    }
  }
  Block /*might be null*/ gotoBlock;
  public Block GotoBlock
  {
    set
    {
      gotoBlock = value;
      // Copying the block's label keeps gotoLabel and gotoBlock in step.
      gotoLabel = gotoBlock.Label;
    }
    get
    /*ensures result == gotoBlock;*/
    {
      return gotoBlock;
    }
  }

  public override void Emit(TokenTextWriter /*non-null*/ stream, int level)
  {
    Contract.Requires(stream != null);
    stream.Write(level, "catch ");
    // The parentheses are printed only when there are labels. Labels A and B give "catch (A, B){",
    // and no labels give "catch {".
    if (labels.Count > 0)
    {
      stream.Write("(");
      string separator = "";
      foreach (IdentifierExpr e in labels)
      {
        stream.Write(separator);
        stream.Write(e.Name);
        separator = ", ";
      }
      stream.Write(")");
    }
    stream.WriteLine("{");
    body.Emit(stream, level + 1);
    stream.WriteLine(level, "}");
  }

  public static string GenerateLabel()
  {
    return "Catch_" + ++APLStmt.APLStmtCounter;
  }

  public override string AssignLabel()
  {
    label = GenerateLabel();
    return label;
  }
}

public partial class FieldAssignLhs : AssignLhs
{
  Expr obj;
  string fieldName;
  /// <summary>
  /// record and fieldMapLhs are set only by Typecheck and stay null until it runs.
  /// </summary>
  Record record;
  Dictionary<string, Record> records;
  SimpleAssignLhs fieldMapLhs;
  Type TypeAttr;
  TypeParamInstantiation TypeParameters;

  public override Type Type
  {
    get
    {
      return this.TypeAttr;
    }
  }
    
  public override IdentifierExpr DeepAssignedIdentifier
  {
    get
    {
      // As with DeepAssignedVariable, before Typecheck or after an invalid field name fieldMapLhs is
      // null and no identifier is reported.
      return fieldMapLhs == null ? null : fieldMapLhs.DeepAssignedIdentifier;
    }
  }

  public override Variable DeepAssignedVariable
  {
    get
    {
      return fieldMapLhs == null ? null : fieldMapLhs.DeepAssignedVariable;
    }
  }

  public FieldAssignLhs(IToken /*non-null*/ tok, Expr /*non-null*/ o, string /*non-null*/ fld)
    : base(tok)
  {
    Contract.Requires(tok != null);
    Contract.Requires(o != null);
    Contract.Requires(fld != null);

    this.TypeParameters = null;
    this.TypeAttr = null;
    this.obj = o;
    this.fieldName = fld;
  }

  public override void Resolve(ResolutionContext rc)
  {
    Contract.Requires(rc != null);
    // The records dictionary is kept here because Typecheck hands it to FieldSelect.Typecheck. For
    // that reason Resolve must run first.
    records = rc.records;
    obj.Resolve(rc);
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    Contract.Requires(tc != null);
    obj.Typecheck(tc);
    ExprSeq exprs = new ExprSeq();
    exprs.Add(obj);
    exprs.Add(obj);
    TypeParamInstantiation typeParams;
    Record recd;
    // Gives back the field's type, the type parameter instantiation and the record that declares
    // the field.
    this.TypeAttr =
      FieldSelect.Typecheck(this.tok, ref exprs, out typeParams, tc, this.fieldName, this.records, out recd);
    this.TypeParameters = typeParams;
    this.record = recd;
    Variable fieldMap = this.record.GetFieldMap(this.fieldName);
    // When the field name is invalid, an error is reported and fieldMapLhs stays null.
    // DeepAssignedIdentifier and DeepAssignedVariable then return null.
    if (fieldMap == null)
    {
      tc.Error(tok, "ERROR: Field name is invalid: " + this.record.Name + "." + this.fieldName);
    }
    else
    {
      this.fieldMapLhs = new SimpleAssignLhs(tok, new IdentifierExpr(Token.NoToken, fieldMap));
      this.fieldMapLhs.Typecheck(tc);
      //Added for proc framing
      if (tc.Frame != null)
      {
        bool exists = false;
        foreach (IdentifierExpr id in tc.Frame)
        {
          Contract.Assert(id != null);
          if (id.Decl == fieldMap)
          {
            exists = true;
            break;
          }
        }
        if (!exists)
          tc.Frame.Add(new IdentifierExpr(Token.NoToken, fieldMap));
      }
    }
  }

  public override void Emit(TokenTextWriter stream)
  {
    Contract.Requires(stream != null);
    obj.Emit(stream);
    stream.Write("." + this.fieldName);
  }

  public override Expr /*non-null? (out of laziness)*/ AsExpr
  {
    get
    {
      NAryExpr fieldSelect;
      // After Typecheck the record is known and is passed along. Before Typecheck, the overload
      // that only takes the field name is used.
      if (this.record != null)
        fieldSelect = Expr.FieldSelect(this.tok, this.obj, this.fieldName, this.record);
      else
        fieldSelect = Expr.FieldSelect(this.tok, this.obj, this.fieldName);
      fieldSelect.TypeParameters = this.TypeParameters;
      Contract.Assert(fieldSelect != null);
      return fieldSelect;
    }
  }

  internal override void AsSimpleAssignment(Expr /*non-null*/ rhs, out IdentifierExpr simpleLhs, out Expr simpleRhs)
  {
    Contract.Assert(this.record != null);
    Contract.Assert(this.fieldMapLhs != null);
    // The store writes rhs into the field of obj. fieldMapLhs then turns it into an assignment to
    // the field map variable, so o.f := e becomes map := FieldStore(o, f, e). Both assertions hold
    // only after Typecheck has succeeded.
    NAryExpr update = Expr.FieldStore(this.tok, this.obj, this.fieldName, rhs, this.record);
    update.TypeParameters = this.TypeParameters;
    Contract.Assert(update != null);
    this.fieldMapLhs.AsSimpleAssignment(update, out simpleLhs, out simpleRhs);
  }

  public override Absy StdDispatch(StandardVisitor visitor)
  {
    Contract.Requires(visitor != null);
    return visitor.VisitFieldAssignLhs(this);
  }
}
}
