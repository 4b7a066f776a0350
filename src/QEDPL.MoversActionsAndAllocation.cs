/*
 * Models mover kinds as Right/Left flag pairs and combines them for sequence, choice, parallel and
 * loop. Also defines QEDPL statement and command nodes: a foreach loop, a labelled call, a gated
 * action, a havoc over assignment targets and a record allocation. Each node resolves, typechecks
 * and emits its own parts. Visitor dispatch asserts the QEDPL target language. NewCmd must be
 * resolved before it is typechecked, asked for its assigned variables or desugared, since those
 * steps assert the record set by Resolve. QHavocCmd and NewCmd desugar into plain havoc, assume
 * and map-assign commands.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using Set = Microsoft.Boogie.GSet<object>;
using System.Collections.Generic;
using System.Numerics;

namespace Microsoft.Boogie
{
	public partial class MoverType
	{
		/// <summary>
		/// Only Right and Left decide the mover kind: both true means a both-mover and both false a
		/// non-mover. ToString, Equals and the compose methods look at these two flags.
		/// </summary>
		public bool Right;
		public bool Left;
		/// <summary>
		/// The fixed flags play no part in Equals or ToString. ComposeSeq refuses to compose an
		/// operand whose two fixed flags are both set, and Clone copies them.
		/// </summary>
		public bool RightFixed;
		public bool LeftFixed;

		public bool BothFixed
		{
		  [Pure]
		  get
		  {
		    Contract.Ensures(Contract.Result<bool>() == (RightFixed && LeftFixed));
		    return RightFixed && LeftFixed;
		  }
		  set
		  {
		    // Setting BothFixed writes the same value to both flags, so setting it false clears a
		    // fixed flag that was set alone.
		    RightFixed = LeftFixed = value;
		  }
		}

		public bool None
		{
		  [Pure]
		  get
		  {
		    return !(Right || Left);
		  }
		  set
		  {
		    // Only true is a meaningful value: it clears both flags. Passing false trips
		    // Debug.Assert and leaves the flags unchanged.
		    if (value)
		    {
		      Right = Left = false;
		    }
		    else
		    {
		      Debug.Assert(false);
		    }
		  }
		}
		public bool Both
		{
		  [Pure]
		  get
		  {
		    return Right && Left;
		  }
		  set
		  {
		    // As with None, only true is accepted. It sets both flags, so the setter does the same
		    // as MakeBothMover.
		    if (value)
		    {
		      Right = Left = true;
		    }
		    else
		    {
		      Debug.Assert(false);
		    }
		  }
		}

		public void MakeBothMover()
		{
		  Right = true;
		  Left = true;
		}

		/// <summary>
		/// The constructor is private, so instances come only from the four static properties,
		/// Parse and Clone. Each starts with both fixed flags false.
		/// </summary>
		private MoverType(bool right, bool left)
		{
		  RightFixed = LeftFixed = false;
		  Right = right; Left = left;
		}

		/// <summary>
		/// Every read builds a new instance, so a caller can mutate the result without changing any
		/// other mover.
		/// </summary>
		public static MoverType RightMover
		{
		  get
		  {
		    return new MoverType(true, false);
		  }
		}

		public static MoverType LeftMover
		{
		  get
		  {
		    return new MoverType(false, true);
		  }
		}

		public static MoverType BothMover
		{
		  get
		  {
		    return new MoverType(true, true);
		  }
		}

		public static MoverType NonMover
		{
		  get
		  {
		    return new MoverType(false, false);
		  }
		}

		/// <summary>
		/// The four strings are the ones Parse accepts, so Parse(m.ToString()) gives a mover that
		/// Equals m, but with its fixed flags cleared.
		/// </summary>
		[Pure]
		public override string ToString()
		{
		    string moverType;
		    if (!Right && !Left) moverType = "Non-mover";
		    else if (Right && Left) moverType = "Both-mover";
		    else if (Right && !Left) moverType = "Right-mover";
		    else moverType = "Left-mover";
		    return moverType;
		}

		public static MoverType Parse(string s)
		{
		  switch (s)
		  {
		    case "Both-mover":
		      return MoverType.BothMover;
		    case "Non-mover":
		      return MoverType.NonMover;
		    case "Right-mover":
		      return MoverType.RightMover;
		    case "Left-mover":
		      return MoverType.LeftMover;

		    // In a debug build an unknown string fails the assert. Otherwise it yields null, which
		    // every Compose method passes on as null.
		    default:
		      Debug.Assert(false, "Incorrect string for mover identification!");
		      return null;
		  }
		}

		[Pure]
	    [Microsoft.Contracts.Reads(Microsoft.Contracts.ReadsAttribute.Reads.Nothing)]
		public override bool Equals(object o)
		{
		  if (o == null)
		    return false;
		  else
		  {
		    MoverType oMover = o as MoverType;
		    if (oMover == null)
		      return false;
		    else
		      return (oMover.Left == Left) && (oMover.Right == Right);
		  }
		}

		/// <summary>
		/// Null means no composition was found. Traced cases: right then left gives NonMover, left
		/// then left gives LeftMover, and both then left gives NonMover. Cases no branch matches,
		/// such as a left-mover followed by a right-mover or a non-mover followed by a right-mover,
		/// return null.
		/// </summary>
		public static MoverType ComposeSeq(MoverType fmover, MoverType smover)
		{
		  if (fmover == null || smover == null) return null;
		  if (fmover.BothFixed || smover.BothFixed)
		    return null; // Fixed movers cannot be composed.

		  MoverType seqComposition = null;

		  if (fmover.None)
		  {
		    if (smover.Left)
		      seqComposition = NonMover;
		  }
		  else if (fmover.Both && smover.Both)
		    seqComposition = BothMover;
		  else if (fmover.Right)
		  {
		    if (smover.Left || smover.None)
			    seqComposition = NonMover;

		    // When smover is a both-mover, both ifs apply and this later one wins, so right
		    // followed by both gives RightMover.
		    if (smover.Right)
		      seqComposition = RightMover;
		  }
		  else if (fmover.Left && smover.Left)
		    seqComposition = LeftMover;

		  return seqComposition;
		}

		/// <summary>
		/// Equal operands return fmover itself rather than a copy, so a later change to the result
		/// also changes fmover. Any difference, such as right against left, gives a new NonMover.
		/// </summary>
		public static MoverType ComposeCho(MoverType fmover, MoverType smover)
		{
		  if (fmover == null || smover == null) return null;

		  MoverType chMover = null;

		  if (fmover.Equals(smover))
		    chMover = fmover;
		  else
		    chMover = NonMover;

		  return chMover;
		}

		public static MoverType ComposePar(MoverType fmover, MoverType smover)
		{
		  if (fmover == null || smover == null) return null;

		  MoverType parMover = null;

		  // Equal operands return fmover itself. Differing operands give NonMover only when one of
		  // them is a both-mover, so right against left returns null.
		  if (fmover.Equals(smover))
		    parMover = fmover;
		  else
		  {
		    if (fmover.Both || smover.Both)
		    {
		      parMover = MoverType.NonMover;
		    }
		  }
		  return parMover;
		}

		public static MoverType ComposeLoop(MoverType fmover)
		{
		  // A null operand stays null, and any other operand is copied with its fixed flags.
		  return fmover?.Clone();
		}

		public MoverType Clone()
		{
		  MoverType clone = new MoverType(Right, Left);
		  clone.LeftFixed = LeftFixed;
		  clone.RightFixed = RightFixed;

		  return clone;
		}
	}

    public partial class ForeachStmt : WhileCmd
    {
        IdentifierExpr iterVar;
        IdentifierExpr collVar;
        QKeyValue attributes;

        /// <summary>
        /// The base WhileCmd gets a null guard. The iteration is described only by itervar and
        /// collvar, which the output below prints in place of a guard.
        /// </summary>
        public ForeachStmt(IToken tok, IdentifierExpr itervar, IdentifierExpr collvar, List<PredicateCmd> invs, StmtList b, QKeyValue kv)
            : base(tok, null, invs, b)
        {
            Contract.Requires(tok != null);
            Contract.Requires(invs != null);
            Contract.Requires(b != null);
            this.iterVar = itervar;
			      this.collVar = collvar;
            this.attributes = kv;
        }

        public override void Emit(TokenTextWriter stream, int level)
        {
          Contract.Requires(stream != null);
          stream.Write(level, "foreach ");
          this.EmitAttributes(stream);
          stream.Write(" (");
          // With no iteration variable the header prints "*" and collVar is not read. Otherwise
          // collVar must be non-null, which the assert checks.
          if (iterVar == null)
          {
            stream.Write("*");
          }
          else
          {
            Contract.Assert(collVar != null);
            iterVar.Emit(stream);
            stream.Write(" in ");
            collVar.Emit(stream);

          }
          stream.WriteLine(") {");

          Body.Emit(stream, level + 1);
          stream.WriteLine(level, "}");
        }

        /// <summary>
        /// Each attribute in the linked list is written followed by a space, between "foreach " and
        /// the opening parenthesis.
        /// </summary>
        protected void EmitAttributes(TokenTextWriter stream)
        {
            if (this.attributes != null) {
                QKeyValue current = this.attributes;
                while (current != null) {
                    current.Emit(stream);
                    stream.Write(" ");
                    current = current.Next;
                }
            }
        }
      }

      public partial class CallStmt : APLStmt
      {
          CallCmd cmd;

          /// <summary>
          /// The call command is kept only in cmd; the base class gets null as its last argument.
          /// </summary>
          public CallStmt(IToken tok, string l, StmtList b, CallCmd c)
          : base(tok, l, b, null)
          {
            Contract.Requires(tok != null);
            Contract.Requires(l != null);
            Contract.Requires(b != null);
            Contract.Requires(c != null);
            this.cmd = c;
          }


        public override void Emit(TokenTextWriter stream, int level)
        {
          Contract.Requires(stream != null);
          // Only the body is emitted; cmd itself is not written here.
          body.Emit(stream, level);
        }

        public string CalleeName
        {
          [Pure]
          get
          {
            return cmd.Proc.Name;
          }
        }

        public static string GenerateLabel()
        {
          // The shared counter is incremented before it is read, so successive calls return
          // different labels, one number apart.
          return "Call_" + ++APLStmt.APLStmtCounter;
        }

        public override string AssignLabel()
        {
          // Overwrites any label already set and returns the new one.
          label = CallStmt.GenerateLabel();
          return label;
        }
      }

      public partial class GatedAction : Cmd
      {
          Expr gate;
          Expr action;
          IdentifierExprSeq mod;
          /// <summary>
          /// Both sets are only ever made empty in the code shown; nothing here adds to them.
          /// </summary>
          Set readSet;
          Set writeSet;

          public GatedAction(IToken tok, Expr gate, Expr action, IdentifierExprSeq mod)
            : base(tok)
          {
            Contract.Requires(gate != null);
            Contract.Requires(action != null);
            Contract.Requires(mod != null);
            this.gate = gate;
            this.action = action;
            this.mod = mod;
            ComputeReadWriteSets();
          }

          private void ComputeReadWriteSets()
          {
            readSet = new Set();
            writeSet = new Set();
          }

          public override void Emit(TokenTextWriter stream, int level)
          {
            Contract.Requires(stream != null);
            // Output has the form "action gate, action, mods;".
            stream.Write(this, level, "action ");
            gate.Emit(stream);
            stream.Write(", ");
            action.Emit(stream);
            stream.Write(", ");
            mod.Emit(stream, false);
            stream.WriteLine(";");
          }

          public override void Typecheck(TypecheckingContext tc)
          {
  			    Contract.Requires(tc != null);
  			    gate.Typecheck(tc);
  			    action.Typecheck(tc);
  			    foreach (IdentifierExpr e in mod)
  			    {
  			      e.Typecheck(tc);
  			    }

  			    return;
      	  }

      	  public override void Resolve(ResolutionContext rc)
          {
      	      Contract.Requires(rc != null);
      	      gate.Resolve(rc);
      	      action.Resolve(rc);
      	      foreach (IdentifierExpr e in mod)
      	      {
      	        e.Resolve(rc);
      	      }
      	  }

          /// <summary>
          /// Adds each mod's Decl, which is set during resolution, so Resolve must run before this.
          /// </summary>
          public override void AddAssignedVariables(VariableSeq vars)
          {
            Contract.Requires(vars != null);
            foreach (IdentifierExpr e in mod)
            {
              vars.Add(e.Decl);
            }
          }

          public override Absy StdDispatch(StandardVisitor visitor)
          {
            Contract.Requires(visitor != null);
            Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);

            GatedAction gActionNode = visitor.VisitGatedAction(this);
            Contract.Assert(gActionNode != null);
            return gActionNode;
          }
      }


      public partial class QHavocCmd : HavocCmd
    	{
          /// <summary>
          /// Holds the real havoc targets. The inherited Vars list is rebuilt from them during
          /// Typecheck.
          /// </summary>
          public List<AssignLhs> Lhss;

          /// <summary>
          /// Vars starts empty; Typecheck fills it from the targets.
          /// </summary>
          public QHavocCmd(IToken tok, List<AssignLhs> lhss)
            : base(tok, new IdentifierExprSeq())
          {
            Contract.Requires(lhss != null);
            this.Lhss = lhss;
          }

    			public override void Emit(TokenTextWriter stream, int level)
    	    {
    				Contract.Requires(stream != null);
    		      stream.Write(this, level, "havoc ");
    		      string sep = "";
    		      foreach (AssignLhs lhs in Lhss)
    		      {
    		        stream.Write(sep);
    		        lhs.Emit(stream);
    		        sep = ", ";
    		      }
    		      stream.WriteLine(";");
    		    }

    				public override void Resolve(ResolutionContext rc)
    			  {
    					Contract.Requires(rc != null);

    		      foreach (AssignLhs lhs in Lhss)
    		      {
    		        lhs.Resolve(rc);
    		      }
    		    }

    				public override void Typecheck(TypecheckingContext tc)
    			  {
    					Contract.Requires(tc != null);
    		      foreach (AssignLhs lhs in Lhss)
    		      {
    		        lhs.Typecheck(tc);
    		      }

    		      // collect the havoc identifiers
    		      // ignore the original "Vars"
    		      Contract.Assert(Vars != null);

    		      // Vars is emptied first, so typechecking twice does not add the same identifiers
    		      // twice.
    		      while (this.Vars.Length > 0)
    		      {
    		        Vars.Remove();
    		      }
    		      foreach (AssignLhs lhs in Lhss)
    		      {
    		        // Targets whose DeepAssignedIdentifier is null are left out of Vars.
    		        if (lhs.DeepAssignedIdentifier != null)
    		          Vars.Add(lhs.DeepAssignedIdentifier);
    		      }

    		      // The assignment check runs after Vars has been rebuilt, so it sees exactly the
    		      // collected identifiers.
    		      this.CheckAssignments(tc);
    		    }

    			/// <summary>
    			/// Gives one HavocCmd per target, in order, so "havoc x, y" becomes two havocs. A
    			/// target that is not a SimpleAssignLhs fails the assert and adds nothing.
    			/// </summary>
    			public static CmdSeq Desugar(QHavocCmd qhavocCmd)
    		  {
    		      Contract.Requires(qhavocCmd != null);
    		      CmdSeq havocs = new CmdSeq();
    		      Contract.Assert(qhavocCmd.Lhss.Count > 0); // at least one

    		      foreach (AssignLhs lhs in qhavocCmd.Lhss)
    		      {
    		        var simLhs = lhs as SimpleAssignLhs;
    		        if (simLhs != null)
    		      	{
    		          havocs.Add(new HavocCmd(qhavocCmd.tok, new IdentifierExprSeq(simLhs.DeepAssignedIdentifier)));
    		      	}
    		        else
    		      	{
    		      		Contract.Assert(false);
    		      	}
    		      }
    		      return havocs;
    		    }

    			public override Absy StdDispatch(StandardVisitor visitor)
    		  {
    		      Contract.Requires(visitor != null);
    		      Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
    		      return visitor.VisitQHavocCmd(this);
    		    }
        }


      public partial class NewCmd : Cmd
      {
        AssignLhs assignLhs;
        Type recordType;
        /// <summary>
        /// Null until Resolve looks it up; every later step asserts it is set.
        /// </summary>
        Record record;

        public NewCmd(IToken tok, AssignLhs lhs, Type recordType)
          : base(tok)
        {
          Contract.Requires(lhs != null);
          Contract.Requires(recordType != null);
          this.assignLhs = lhs;
          this.recordType = recordType;
        }

        public override void Emit(TokenTextWriter stream, int level)
        {
          Contract.Requires(stream != null);
          stream.WriteIndent(level);
          assignLhs.Emit(stream);
          stream.Write(" := New ");
          recordType.Emit(stream);
          stream.WriteLine(";");
        }

        public override void Typecheck(TypecheckingContext tc)
        {
          Contract.Requires(tc != null);
          // Depends on Resolve having run first. The frame check below reports a missing alloc map
          // through tc.Error, but silently skips a missing owner map.
          Contract.Assert(record != null);

          record.Typecheck(tc);
          this.assignLhs.Typecheck(tc);

          // When a modifies frame is present, the record's alloc and owner maps, which Desugar
          // writes, are added to it once each, so allocation does not break the frame check. An
          // existing entry with the same declaration is not duplicated.
          if (tc.Frame != null) {
            Variable allocMap = record.GetFieldMap("alloc");
            if (allocMap == null) {
              tc.Error(tok, "Field name is invalid: " + record.Name + ".alloc");
            } else {
              bool allocInFrame = false;
              foreach (IdentifierExpr id in tc.Frame) {
                if (id.Decl == allocMap) {
                  allocInFrame = true;
                  break;
                }
              }
              if (!allocInFrame) {
                tc.Frame.Add(new IdentifierExpr(Token.NoToken, allocMap));
              }
              Variable ownerMap = record.GetFieldMap("owner");
              if (ownerMap != null && !tc.Frame.Exists(id => id.Decl == ownerMap)) {
                tc.Frame.Add(new IdentifierExpr(Token.NoToken, ownerMap));
              }
            }
          }
        }

      public override void Resolve(ResolutionContext rc)
      {
        Contract.Requires(rc != null);
        // The resolved type must be a constructor type, and the record is found by a name derived
        // from it. The assignment target is resolved only after that lookup.
        recordType = recordType.ResolveType(rc);
        Contract.Assert(recordType.AsCtor != null);
        this.record = rc.LookUpRecord(Record.GetNameFromType(recordType));
        this.assignLhs.Resolve(rc);
      }

      public override void AddAssignedVariables(VariableSeq vars)
      {
        Contract.Requires(vars != null);
        Contract.Assert(record != null);

        // Adds alloc, then owner, then the target variable. A missing alloc map prints an error
        // and adds nothing. A missing owner map adds only alloc.
        Variable allocMap = record.GetFieldMap("alloc");
        if (allocMap == null) {
          System.Console.WriteLine("ERROR: Field name is invalid: " + record.Name + ".alloc");
        } else {
          vars.Add(allocMap);
          Variable ownerMap = record.GetFieldMap("owner");
          if (ownerMap == null) {
            System.Console.WriteLine("ERROR: Field name is invalid: " + record.Name + ".owner");
          } else {
            vars.Add(ownerMap);
            vars.Add(assignLhs.DeepAssignedVariable);
          }
        }
      }

      // In this function, we havoc the "assignLhs", update its "alloc" to "Alloc"
      // and its owner to "tid"
      public static CmdSeq Desugar(NewCmd newCmd)
      {
        CmdSeq retCmdSeq = new CmdSeq();

        // Here, "TID" was interpreted as a *Ctor* of *type* something
        Expr tidExpr = new IdentifierExpr(Token.NoToken, "tid", new UnresolvedTypeIdentifier(Token.NoToken, "TID"));

        Expr allocExpr = new IdentifierExpr(Token.NoToken, "Alloc", new UnresolvedTypeIdentifier(Token.NoToken, "AllocType"));
        Expr deallocExpr = new IdentifierExpr(Token.NoToken, "Dealloc", new UnresolvedTypeIdentifier(Token.NoToken, "AllocType"));

        Record record = newCmd.record;
        Expr assignLhsExpr = newCmd.assignLhs.AsExpr;
        Debug.Assert(record != null);
        // 1. Havoc the assigned identifier
        retCmdSeq.Add(new HavocCmd(Token.NoToken, new IdentifierExprSeq(newCmd.assignLhs.DeepAssignedIdentifier)));

        // 2. Each "new" MUST be followed by an update of "alloc" field partially!
        IdentifierExpr allocMapExpr = record.GetFieldMapExpr("alloc");
        Debug.Assert(allocMapExpr != null && allocMapExpr.Decl != null);
        // Restricts the havocked target to an object whose alloc entry is Dealloc, and then marks
        // that entry Alloc. The result is a reference that was not allocated before.
        retCmdSeq.Add(new AssumeCmd(Token.NoToken, Expr.Eq(Expr.Select(allocMapExpr,
                                                                  assignLhsExpr),
                                                          deallocExpr)));
        retCmdSeq.Add(Cmd.MapAssign(Token.NoToken, allocMapExpr, assignLhsExpr, allocExpr));

        // 3. For owner, we do not need to do this; but we do
        IdentifierExpr ownerMapExpr = record.GetFieldMapExpr("owner");
        Debug.Assert(ownerMapExpr != null && ownerMapExpr.Decl != null);
        // The owner entry is likewise assumed to be 0 before being set to tid, so the new object
        // ends up owned by the current thread.
        retCmdSeq.Add(new AssumeCmd(Token.NoToken, Expr.Eq(Expr.Select(ownerMapExpr,
                                                                 assignLhsExpr),
                                                         Expr.Literal(0))));
        retCmdSeq.Add(Cmd.MapAssign(Token.NoToken, ownerMapExpr, assignLhsExpr, tidExpr));

        return retCmdSeq;
      }

      public override Absy StdDispatch(StandardVisitor visitor)
      {
          Contract.Requires(visitor != null);
          Contract.Assert(visitor.TargetLang == Visitor.Lang.QEDPL);
          NewCmd newCmdNode = visitor.VisitNewCmd(this);
          Contract.Assert(newCmdNode != null);
          return newCmdNode;
      }
    }
    }
