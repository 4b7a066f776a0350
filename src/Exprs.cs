/*
 * Holds the expressions, the operators that give NAryExpr its meaning, the types, and the
 * assignment targets. An expression binds its identifiers in Resolve and gets its type in
 * Typecheck; NAryExpr types its arguments first and then asks its Operator for the result type. A
 * record field is a global map "R.f" keyed by the record's type. FieldSelect reads the entry of
 * that map at an object, and FieldStore yields the whole map with one entry replaced. Both find
 * the record from the object's type, using the record table they took from the context at Resolve,
 * so Resolve must come before Typecheck. Types turn written names into record types in
 * ResolveType.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Microsoft.Boogie {
public abstract class Expr : Absy
{
  /// <summary>
  /// Set by Typecheck, or given when the expression is built.
  /// </summary>
  public Type Type;

  protected Expr(IToken tok)
    : base(tok)
  {
  }

  public abstract void Emit(TokenTextWriter stream);

  public abstract void Resolve(ResolutionContext rc);

  public abstract void Typecheck(TypecheckingContext tc);

  /// <summary>
  /// Writes a comma separated list with no separator before the first item; an empty list writes
  /// nothing.
  /// </summary>
  public static void EmitList(TokenTextWriter stream, IEnumerable<Expr> exprs)
  {
    string sep = "";
    foreach (Expr e in exprs)
    {
      stream.Write(sep);
      e.Emit(stream);
      sep = ", ";
    }
  }

  public static NAryExpr Eq(Expr e1, Expr e2)
  {
    // The new node takes the token of the first operand.
    return new NAryExpr(e1.tok, new EqualityOperator(), e1, e2);
  }

  public static NAryExpr Select(Expr map, Expr index)
  {
    return new NAryExpr(map.tok, new MapSelect(), map, index);
  }

  public static LiteralExpr Literal(int value)
  {
    return new LiteralExpr(Token.NoToken, value);
  }

  public static NAryExpr FieldSelect(IToken tok, Expr obj, string field)
  {
    return FieldSelect(tok, obj, field, null);
  }

  public static NAryExpr FieldSelect(IToken tok, Expr obj, string field, Record record)
  {
    // The record may be null here, because type checking replaces it with the record found from
    // the object's type.
    return new NAryExpr(tok, new FieldSelect(field, record), obj);
  }

  public static NAryExpr FieldStore(IToken tok, Expr obj, string field, Expr rhs, Record record)
  {
    // The record is required because FieldStore.Emit prints the record's name, which it needs even
    // before type checking.
    Contract.Requires(record != null);
    return new NAryExpr(tok, new FieldStore(field, record), obj, rhs);
  }
}

public class IdentifierExpr : Expr
{
  public readonly string Name;
  /// <summary>
  /// Set by Resolve or by the constructor that takes a Variable; it stays null when the name is
  /// unknown.
  /// </summary>
  public Variable Decl;

  public IdentifierExpr(IToken tok, string name)
    : base(tok)
  {
    Contract.Requires(name != null);
    this.Name = name;
  }

  public IdentifierExpr(IToken tok, string name, Type type)
    : this(tok, name)
  {
    this.Type = type;
  }

  /// <summary>
  /// The type is copied now, so if v.Type is later replaced by Variable.Resolve, this copy keeps
  /// the old type until Typecheck copies Decl.Type again.
  /// </summary>
  public IdentifierExpr(IToken tok, Variable v)
    : this(tok, v.Name, v.Type)
  {
    this.Decl = v;
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write(this, this.Name);
  }

  public override void Resolve(ResolutionContext rc)
  {
    // Each call looks the name up again and overwrites Decl, including one given to the
    // constructor; an unknown name leaves Decl null.
    this.Decl = rc.LookUpVariable(this.Name);
    if (this.Decl == null)
    {
      rc.Error(this, "undeclared identifier: " + this.Name);
    }
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    // With no Decl, the type is left as it was, and nothing is reported here, since Resolve
    // already reported the name.
    if (this.Decl != null)
    {
      this.Type = this.Decl.Type;
    }
  }
}

/// <summary>
/// An integer literal: it names nothing, and its type is int.
/// </summary>
public class LiteralExpr : Expr
{
  public readonly int Value;

  public LiteralExpr(IToken tok, int value)
    : base(tok)
  {
    this.Value = value;
    // The type is fixed at int when the literal is built, so Typecheck has nothing to do.
    this.Type = Type.Int;
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write(this, this.Value.ToString());
  }

  public override void Resolve(ResolutionContext rc)
  {
  }

  public override void Typecheck(TypecheckingContext tc)
  {
  }
}

/// <summary>
/// What a generic operator's type parameters stand for at one application, by name.
/// </summary>
public class TypeParamInstantiation : Dictionary<string, Type>
{
}

/// <summary>
/// The operator of an NAryExpr: it prints, resolves and types its application to the arguments.
/// </summary>
public abstract class Operator
{
  public virtual void Resolve(ResolutionContext rc)
  {
  }

  /// <summary>
  /// An operator may replace the argument list through the reference, and it returns null when it
  /// reports an error.
  /// </summary>
  public abstract Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc);

  public abstract void Emit(ExprSeq args, TokenTextWriter stream);
}

public class NAryExpr : Expr
{
  public Operator Fun;
  public ExprSeq Args;
  public TypeParamInstantiation TypeParameters;

  public NAryExpr(IToken tok, Operator fun, params Expr[] args)
    : base(tok)
  {
    Contract.Requires(fun != null);
    this.Fun = fun;
    this.Args = new ExprSeq(args);
  }

  public override void Emit(TokenTextWriter stream)
  {
    this.Fun.Emit(this.Args, stream);
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.Fun.Resolve(rc);
    this.Args.ForEach(e => e.Resolve(rc));
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    // The arguments are typed first because each operator reads args[i].Type; Args is passed by
    // reference so the operator can replace it.
    this.Args.ForEach(e => e.Typecheck(tc));
    this.Type = this.Fun.Typecheck(this.tok, ref this.Args, out this.TypeParameters, tc);
  }
}

/// <summary>
/// "a == b"; an equality inside another is put in parentheses.
/// </summary>
public class EqualityOperator : Operator
{
  public override Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc)
  {
    typeParams = new TypeParamInstantiation();
    // The result is bool without any check of the operand types.
    return Type.Bool;
  }

  public override void Emit(ExprSeq args, TokenTextWriter stream)
  {
    this.EmitArg(args[0], stream);
    stream.Write(" == ");
    this.EmitArg(args[1], stream);
  }

  private void EmitArg(Expr arg, TokenTextWriter stream)
  {
    NAryExpr nary = arg as NAryExpr;
    // Only a direct equality operand is put in parentheses. Eq(Eq(a, b), c) prints "(a == b) ==
    // c", while a map select operand prints without them.
    bool nested = nary != null && nary.Fun is EqualityOperator;
    stream.Write(nested ? "(" : "");
    arg.Emit(stream);
    stream.Write(nested ? ")" : "");
  }
}

/// <summary>
/// "m[i]": the entry of map m at i.
/// </summary>
public class MapSelect : Operator
{
  public override Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc)
  {
    typeParams = new TypeParamInstantiation();
    // An argument with a null type fails this cast as well, so it is reported as not a map.
    MapType map = args[0].Type as MapType;
    if (map == null)
    {
      tc.Error(tok, "only a map can be indexed");
      return null;
    }
    return map.Result;
  }

  public override void Emit(ExprSeq args, TokenTextWriter stream)
  {
    args[0].Emit(stream);
    stream.Write("[");
    args[1].Emit(stream);
    stream.Write("]");
  }
}

/// <summary>
/// "o.f": field f of the record object o, which is the entry at o of the field's map.
/// </summary>
public class FieldSelect : Operator
{
  protected readonly string fieldName;
  protected Record record;
  /// <summary>
  /// This is the whole record table taken at Resolve. Typecheck searches it, so it needs Resolve to
  /// have run first.
  /// </summary>
  protected Dictionary<string, Record> records;

  public FieldSelect(string fieldName, Record record)
  {
    Contract.Requires(fieldName != null);
    this.fieldName = fieldName;
    this.record = record;
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.records = rc.records;
  }

  /// <summary>
  /// Finds the record from the type of the first argument, the object, and returns the type of
  /// the field, or null. The record is handed back even when it lacks the field; an object that
  /// is no record is reported.
  /// </summary>
  public static Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc,
                               string fieldName, Dictionary<string, Record> records, out Record record)
  {
    Contract.Requires(args.Count > 0);
    typeParams = new TypeParamInstantiation();
    // For x : Node, the resolved type is CtorType "Node", which gives the name "Node" and then the
    // record. For int, AsCtor is null, so the name is null and an error is reported. A named type
    // such as AllocType, which matches no record, is reported the same way.
    string name = Record.GetNameFromType(args[0].Type);
    record = name == null ? null : records.GetValueOrDefault(name);
    if (record == null)
    {
      tc.Error(tok, "the object of a field access is not a record: ." + fieldName);
      return null;
    }
    Variable fieldMap = record.GetFieldMap(fieldName);
    if (fieldMap == null)
    {
      // A missing field returns null without a report, because the instance Typecheck below
      // reports it with the record's name.
      return null;
    }
    // The Record constructor builds every field map as a MapType, so this cast holds. For
    // Node.next, whose map is [Node]Node, the result is Node.
    Type fieldType = ((MapType) fieldMap.Type).Result;
    // The instantiation records which record and which field type this application used, under the
    // names "Record" and "Field".
    typeParams.Add("Record", record.RecordType);
    typeParams.Add("Field", fieldType);
    return fieldType;
  }

  public override Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc)
  {
    // The out argument overwrites this.record, so a record given at construction is replaced by
    // the one found from the object's type, or by null.
    Type fieldType = Typecheck(tok, ref args, out typeParams, tc, this.fieldName, this.records, out this.record);
    // A record together with a null type means only the field was missing; a missing record was
    // already reported inside.
    if (this.record != null && fieldType == null)
    {
      tc.Error(tok, "Field name is invalid: " + this.record.Name + "." + this.fieldName);
    }
    return fieldType;
  }

  public override void Emit(ExprSeq args, TokenTextWriter stream)
  {
    args[0].Emit(stream);
    stream.Write("." + this.fieldName);
  }
}

/// <summary>
/// "R.f[o := v]": the map of field f of record R with its entry at o set to v.
/// </summary>
public class FieldStore : FieldSelect
{
  public FieldStore(string fieldName, Record record)
    : base(fieldName, record)
  {
  }

  public override Type Typecheck(IToken tok, ref ExprSeq args, out TypeParamInstantiation typeParams, TypecheckingContext tc)
  {
    Type fieldType = base.Typecheck(tok, ref args, out typeParams, tc);
    // Calls FieldSelect's instance Typecheck directly. The result is the field's whole map type,
    // so a store into Node.next has type [Node]Node rather than Node.
    return fieldType == null ? null : this.record.GetFieldMap(this.fieldName).Type;
  }

  public override void Emit(ExprSeq args, TokenTextWriter stream)
  {
    // Prints "Node.next[x := v]"; after type checking, the record is the one found from the
    // object's type.
    stream.Write(this.record.Name + "." + this.fieldName + "[");
    args[0].Emit(stream);
    stream.Write(" := ");
    args[1].Emit(stream);
    stream.Write("]");
  }
}

public abstract class Type
{
  public static readonly Type Int = new BasicType("int");
  public static readonly Type Bool = new BasicType("bool");

  public virtual bool IsInt
  {
    get
    {
      return false;
    }
  }

  public virtual CtorType AsCtor
  {
    get
    {
      return null;
    }
  }

  public virtual Type ResolveType(ResolutionContext rc)
  {
    // Basic and named types refer to nothing that needs looking up, so they resolve to themselves.
    return this;
  }

  public abstract void Emit(TokenTextWriter stream);
}

public class BasicType : Type
{
  private readonly string name;

  public BasicType(string name)
  {
    this.name = name;
  }

  public override bool IsInt
  {
    get
    {
      // The check compares names, so a BasicType("int") built separately also counts as int.
      return this.name == "int";
    }
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write(this.name);
  }
}

/// <summary>
/// A named type: a record's type, or one a caller names, such as the type of Alloc and Dealloc.
/// </summary>
public class CtorType : Type
{
  public readonly string Name;

  public CtorType(string name)
  {
    Contract.Requires(name != null);
    this.Name = name;
  }

  public override CtorType AsCtor
  {
    get
    {
      return this;
    }
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write(this.Name);
  }
}

public class MapType : Type
{
  public readonly Type Arg;
  public readonly Type Result;

  public MapType(Type arg, Type result)
  {
    Contract.Requires(arg != null);
    Contract.Requires(result != null);
    this.Arg = arg;
    this.Result = result;
  }

  public override Type ResolveType(ResolutionContext rc)
  {
    // Builds a new map type instead of changing this one, after resolving both the key type and
    // the value type.
    return new MapType(this.Arg.ResolveType(rc), this.Result.ResolveType(rc));
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write("[");
    this.Arg.Emit(stream);
    stream.Write("]");
    this.Result.Emit(stream);
  }
}

/// <summary>
/// A type name as written; ResolveType gives the type of the record of that name.
/// </summary>
public class UnresolvedTypeIdentifier : Type
{
  private readonly IToken tok;
  public readonly string Name;

  public UnresolvedTypeIdentifier(IToken tok, string name)
  {
    Contract.Requires(tok != null);
    Contract.Requires(name != null);
    this.tok = tok;
    this.Name = name;
  }

  public override Type ResolveType(ResolutionContext rc)
  {
    Record record = rc.LookUpRecord(this.Name);
    if (record == null)
    {
      rc.Error(this.tok, "undeclared type: " + this.Name);
      // An unknown name is reported and the identifier is kept as it is. Since this class does not
      // override AsCtor, a later field access on a variable of this type is reported as "not a
      // record".
      return this;
    }
    // Every use of the name resolves to the record's single CtorType instance.
    return record.RecordType;
  }

  public override void Emit(TokenTextWriter stream)
  {
    stream.Write(this.Name);
  }
}

public abstract class AssignLhs : Absy
{
  protected AssignLhs(IToken tok)
    : base(tok)
  {
  }

  public abstract Type Type { get; }

  public abstract IdentifierExpr DeepAssignedIdentifier { get; }

  public abstract Variable DeepAssignedVariable { get; }

  public abstract void Resolve(ResolutionContext rc);

  public abstract void Typecheck(TypecheckingContext tc);

  public abstract void Emit(TokenTextWriter stream);

  public abstract Expr AsExpr { get; }

  /// <summary>
  /// Gives the variable and the value that assigning rhs to this target comes down to.
  /// </summary>
  internal abstract void AsSimpleAssignment(Expr rhs, out IdentifierExpr simpleLhs, out Expr simpleRhs);
}

public class SimpleAssignLhs : AssignLhs
{
  public IdentifierExpr AssignedVariable;

  public SimpleAssignLhs(IToken tok, IdentifierExpr assignedVariable)
    : base(tok)
  {
    Contract.Requires(assignedVariable != null);
    this.AssignedVariable = assignedVariable;
  }

  public override Type Type
  {
    get
    {
      return this.AssignedVariable.Type;
    }
  }

  public override IdentifierExpr DeepAssignedIdentifier
  {
    get
    {
      return this.AssignedVariable;
    }
  }

  public override Variable DeepAssignedVariable
  {
    get
    {
      // This is null until the identifier resolves.
      return this.AssignedVariable.Decl;
    }
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.AssignedVariable.Resolve(rc);
  }

  public override void Typecheck(TypecheckingContext tc)
  {
    this.AssignedVariable.Typecheck(tc);
  }

  public override void Emit(TokenTextWriter stream)
  {
    this.AssignedVariable.Emit(stream);
  }

  public override Expr AsExpr
  {
    get
    {
      return this.AssignedVariable;
    }
  }

  internal override void AsSimpleAssignment(Expr rhs, out IdentifierExpr simpleLhs, out Expr simpleRhs)
  {
    // A plain variable target comes down to itself, with the right side unchanged.
    simpleLhs = this.AssignedVariable;
    simpleRhs = rhs;
  }
}

/// <summary>
/// An attribute "{:key p, q}", the first of a chain linked through Next. A parameter is an
/// expression or a string.
/// </summary>
public class QKeyValue
{
  public readonly string Key;
  /// <summary>
  /// An Expr parameter is printed as an expression; any other value is printed in double quotes, as
  /// in {:key x, "s"}.
  /// </summary>
  public readonly List<object> Params;
  public QKeyValue Next;

  public QKeyValue(string key, List<object> parameters, QKeyValue next)
  {
    Contract.Requires(key != null);
    Contract.Requires(parameters != null);
    this.Key = key;
    this.Params = parameters;
    this.Next = next;
  }

  public void Emit(TokenTextWriter stream)
  {
    stream.Write("{:" + this.Key);
    string sep = " ";
    foreach (object p in this.Params)
    {
      stream.Write(sep);
      Expr e = p as Expr;
      if (e != null)
      {
        e.Emit(stream);
      }
      else
      {
        // Concatenation turns the value into text through ToString, and a null parameter prints as
        // "".
        stream.Write("\"" + p + "\"");
      }
      sep = ", ";
    }
    // Only this attribute is written; the chain through Next is not followed.
    stream.Write("}");
  }
}
}
