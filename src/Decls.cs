using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Microsoft.Boogie {
public abstract class Declaration : Absy
{
  protected Declaration(IToken tok)
    : base(tok)
  {
  }

  public abstract void Emit(TokenTextWriter stream, int level);

  /// <summary>
  /// Adds the names this declaration introduces to the context.
  /// </summary>
  public abstract void Register(ResolutionContext rc);

  public abstract void Resolve(ResolutionContext rc);

  public abstract void Typecheck(TypecheckingContext tc);
}

public abstract class Variable : Declaration
{
  public readonly string Name;
  public Type Type;

  protected Variable(IToken tok, string name, Type type)
    : base(tok)
  {
    Contract.Requires(name != null);
    Contract.Requires(type != null);
    this.Name = name;
    this.Type = type;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.Write(this, level, "var " + this.Name + ": ");
    this.Type.Emit(stream);
    stream.WriteLine(";");
  }

  public override void Register(ResolutionContext rc)
  {
    rc.variables[this.Name] = this;
  }

  public override void Resolve(ResolutionContext rc)
  {
    this.Type = this.Type.ResolveType(rc);
  }

  /// <summary>
  /// A variable holds a resolved type and nothing else to check.
  /// </summary>
  public override void Typecheck(TypecheckingContext tc)
  {
  }
}

public class GlobalVariable : Variable
{
  public GlobalVariable(IToken tok, string name, Type type)
    : base(tok, name, type)
  {
  }
}

public class LocalVariable : Variable
{
  public LocalVariable(IToken tok, string name, Type type)
    : base(tok, name, type)
  {
  }
}

/// <summary>
/// A procedure, known by its name to the calls that resolve to it.
/// </summary>
public class Procedure : Declaration
{
  public readonly string Name;

  public Procedure(IToken tok, string name)
    : base(tok)
  {
    Contract.Requires(name != null);
    this.Name = name;
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.WriteLine(level, "procedure " + this.Name + "();");
  }

  public override void Register(ResolutionContext rc)
  {
    rc.procedures[this.Name] = this;
  }

  public override void Resolve(ResolutionContext rc)
  {
  }

  public override void Typecheck(TypecheckingContext tc)
  {
  }
}

/// <summary>
/// A record type. Each field f of record R is held in a global map "R.f" from R to the field's
/// type; the fields alloc and owner are the ones that New and Free update.
/// </summary>
public class Record : Declaration
{
  public readonly string Name;
  public readonly CtorType RecordType;
  private readonly VariableSeq fields;
  private readonly Dictionary<string, Variable> fieldMaps = new Dictionary<string, Variable>();

  /// <summary>
  /// Each field is given as a variable: its name and its type.
  /// </summary>
  public Record(IToken tok, string name, VariableSeq fields)
    : base(tok)
  {
    Contract.Requires(name != null);
    Contract.Requires(fields != null);
    this.Name = name;
    this.RecordType = new CtorType(name);
    this.fields = fields;
    foreach (Variable f in fields)
    {
      this.fieldMaps.Add(f.Name, new GlobalVariable(f.tok, name + "." + f.Name, new MapType(this.RecordType, f.Type)));
    }
  }

  public override void Emit(TokenTextWriter stream, int level)
  {
    stream.Write(this, level, "record " + this.Name + " {");
    string sep = " ";
    foreach (Variable f in this.fields)
    {
      stream.Write(sep + f.Name + ": ");
      f.Type.Emit(stream);
      sep = ", ";
    }
    stream.WriteLine(" }");
  }

  public override void Register(ResolutionContext rc)
  {
    rc.records[this.Name] = this;
  }

  public override void Resolve(ResolutionContext rc)
  {
    foreach (Variable fieldMap in this.fieldMaps.Values)
    {
      fieldMap.Resolve(rc);
    }
  }

  /// <summary>
  /// The field maps hold resolved types and nothing else to check.
  /// </summary>
  public override void Typecheck(TypecheckingContext tc)
  {
  }

  /// <summary>
  /// The map variable of the field, or null for a field the record lacks.
  /// </summary>
  public Variable GetFieldMap(string name)
  {
    return this.fieldMaps.GetValueOrDefault(name);
  }

  public IdentifierExpr GetFieldMapExpr(string name)
  {
    Variable fieldMap = this.GetFieldMap(name);
    return fieldMap == null ? null : new IdentifierExpr(Token.NoToken, fieldMap);
  }

  /// <summary>
  /// The name of a record's type, or null for a type that names no record.
  /// </summary>
  public static string GetNameFromType(Type type)
  {
    return type == null || type.AsCtor == null ? null : type.AsCtor.Name;
  }
}
}
