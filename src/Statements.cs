/*
 * Adds printing, name resolution, type checking, assigned-variable reporting and visitor dispatch
 * to AST nodes for multi-target havoc, record allocation (New), record release (Free), async
 * calls, join, throw, and subtype declarations. Within each class, Resolve must run before
 * Typecheck, and for NewCmd and FreeCmd before AddAssignedVariables too, because these later steps
 * use the record that earlier steps fill in. NewCmd and FreeCmd both find the record's "alloc"
 * field map and treat it as modified: Typecheck adds it to the frame, and AddAssignedVariables
 * adds it to the assigned set. ThrowCmd's factories rewrite break and continue as throws whose
 * catch jumps to a label derived from the enclosing big block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Microsoft.Boogie
{
    public partial class QHavocCmd : HavocCmd
    {
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            stream.Write(this, level, "havoc ");
            // sep starts empty so the first target gets no leading comma; targets x and m[i] print
            // as "havoc x, m[i];".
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

            Contract.Assert(this.Vars != null);
            // Vars is emptied in place and rebuilt from the targets on each Typecheck call, so
            // typechecking the command twice leaves no stale or duplicated entries.
            while (this.Vars.Length > 0)
            {
                this.Vars.Remove();
            }

            foreach (AssignLhs lhs in Lhss)
            {
                // The deep assigned identifier is collected, so a havoc of a map element or field
                // records the whole root variable as modified; an invalid field reports none.
                if (lhs.DeepAssignedIdentifier != null)
                    this.Vars.Add(lhs.DeepAssignedIdentifier);
            }

            // Runs only after Vars has been rebuilt, so it sees the current set of havocked roots.
            CheckAssignments(tc);
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            Absy result = visitor.VisitQHavocCmd(this);
            return result;
        }
    }
    
    public partial class NewCmd : Cmd
    {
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

            // Resolve must already have looked up the record; Typecheck cannot run first.
            Contract.Assert(this.record != null);
            assignLhs.Typecheck(tc);

            // With a frame present, the allocation counts as modifying the record's alloc map. The
            // map is added to the frame unless an entry already refers to the same declaration.
            if (tc.Frame != null)
            {
                Variable allocMap = this.record.GetFieldMap("alloc");
                if (allocMap == null)
                {
                    // A record without an alloc field is reported through the checker, and nothing
                    // is added to the frame.
                    tc.Error(tok, "Field name is invalid: " + this.record.Name + ".alloc");
                }
                else
                {
                    // Linear scan by declaration reference, so two New commands on the same record
                    // add the alloc map to the frame only once.
                    bool found = false;
                    foreach (IdentifierExpr e in tc.Frame)
                    {
                        if (e.Decl == allocMap)
                            found = true;
                    }
                    if (found == false)
                        tc.Frame.Add(new IdentifierExpr(Token.NoToken, allocMap));
                }
            }
        }

        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

            // find record
            this.record = rc.LookUpRecord(recordType.ToString());
            assignLhs.Resolve(rc);
        }

        /// <summary>
        /// Reports only the alloc map as assigned, not assignLhs. With no checking context
        /// available here, a missing alloc field is printed to the console instead of being raised
        /// as a checker error.
        /// </summary>
        public override void AddAssignedVariables(VariableSeq vars)
        {
            Contract.Requires(vars != null);
            Contract.Assert(this.record != null);

            Variable allocMap = this.record.GetFieldMap("alloc");
            if (allocMap == null)
            {
                Console.WriteLine("ERROR: Field name is invalid: " + this.record.Name + ".alloc");
            }
            else
            {
                vars.Add(allocMap);
            }
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            NewCmd result = visitor.VisitNewCmd(this);
            Contract.Assert(result != null);
            return result;
        }
    }
    
    public partial class FreeCmd : Cmd
    {            
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            stream.WriteIndent(level);
            stream.Write("Free ");
            obj.Emit(stream);
            stream.WriteLine(";");
        }

        public override void Typecheck(TypecheckingContext tc)
        {
            Contract.Requires(tc != null);

            // The record cannot be picked during Resolve because it depends on obj's type, which
            // is known only after obj is typechecked.
            obj.Typecheck(tc);
            Type t = obj.Type; Contract.Assert(t != null);
            // Matches the type's text against the record names captured in Resolve and takes the
            // first match. For example, an obj of type Node selects records["Node"]. If nothing
            // matches, the assertion below fails.
            foreach (string objType in records.Keys)
            {
                if (String.Equals(t.ToString(), objType))
                {
                    this.record = records[objType] as Record; Contract.Assert(this.record != null);
                    break;
                }
            }
            Contract.Assert(this.record != null);

            this.record.Typecheck(tc);

            // Same frame rule as NewCmd: releasing a record also counts as modifying its alloc
            // map, which is added at most once per declaration.
            if (tc.Frame != null)
            {
                Variable allocMap = this.record.GetFieldMap("alloc");
                if (allocMap == null)
                {
                    tc.Error(tok, "ERROR: Field name is invalid: " + this.record.Name + ".alloc");
                }
                else
                {
                    bool found = false;
                    foreach (IdentifierExpr e in tc.Frame)
                    {
                        if (e.Decl == allocMap)
                            found = true;
                    }
                    if (found == false)
                        tc.Frame.Add(new IdentifierExpr(Token.NoToken, allocMap));
                }
            }
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            FreeCmd result = visitor.VisitFreeCmd(this);
            Contract.Assert(result != null);
            return result;
        }

        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

            obj.Resolve(rc);

            // Only the record table is captured here. Choosing the record waits for Typecheck, so
            // Resolve must precede Typecheck.
            this.records = rc.records;
        }

        /// <summary>
        /// Like NewCmd, reports only the record's alloc map as assigned, and needs Typecheck to
        /// have set record first.
        /// </summary>
        public override void AddAssignedVariables(VariableSeq vars)
        {
            Contract.Requires(vars != null);
            Contract.Assert(this.record != null);

            Variable allocMap = this.record.GetFieldMap("alloc");
            if (allocMap == null)
            {
                Console.WriteLine("ERROR: Field name is invalid: " + this.record.Name + ".alloc");
            }
            else
            {
                vars.Add(allocMap);
            }
        }
    }

    public partial class AsyncCallCmd : CallCmd
    {  
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            // The "async " prefix carries the indentation, and the base call is emitted at level 0
            // so it is not indented a second time.
            stream.Write(level, "async ");
            // lhs is appended to Outs only for the duration of the base print, so it appears as
            // the call's result. Outs is cleared afterwards.
            if (lhs != null) Outs.Add(lhs);
            base.Emit(stream, 0);
            if (lhs != null) Outs.Clear();
        }
        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

            // lhs is optional and is resolved before the call itself.
            if (lhs != null) lhs.Resolve(rc);
            base.Resolve(rc);
        }
        public override void Typecheck(TypecheckingContext tc)
        {
            Contract.Requires(tc != null);

            if (lhs != null) lhs.Typecheck(tc);
            base.Typecheck(tc);
        }

        public override void AddAssignedVariables(VariableSeq vars)
        {
            Contract.Requires(vars != null);

            // The same temporary append lets the base method count lhs among the assigned
            // variables. Outs is cleared again once it returns.
            if (lhs != null) Outs.Add(lhs);
            base.AddAssignedVariables(vars);
            if (lhs != null) Outs.Clear();
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            AsyncCallCmd result = visitor.VisitAsyncCallCmd(this);
            Contract.Assert(result != null);
            return result;
        }
    }

    public partial class JoinCmd : Cmd
    {
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            stream.WriteIndent(level);
            stream.Write("join ");
            tid.Emit(stream);
            stream.WriteLine(";");
        }

        public override void Typecheck(TypecheckingContext tc)
        {
            Contract.Requires(tc != null);

            tid.Typecheck(tc);
            // Accepts only an int thread id. A null type, as left by a failed operand check, also
            // produces the error.
            if (tid.Type != null && tid.Type.IsInt) return;
            tc.Error(tid, "Thread id expression must be of type \"int\"!");
        }
        
        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

            tid.Resolve(rc);
        }

        /// <summary>
        /// A join assigns nothing, so vars is left unchanged.
        /// </summary>
        public override void AddAssignedVariables(VariableSeq vars)
        {
            Contract.Requires(vars != null);
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            JoinCmd result = visitor.VisitJoinCmd(this);
            Contract.Assert(result != null);
            return result;
        }
    }

    public partial class ThrowCmd : ReturnCmd
    {
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            stream.WriteIndent(level);
            stream.Write("throw ");
            ex.Emit(stream);
            stream.WriteLine(";");
        }

        /// <summary>
        /// Only the thrown expression is typechecked; the catch target needs no type.
        /// </summary>
        public override void Typecheck(TypecheckingContext tc)
        {
            Contract.Requires(tc != null);
            ex.Typecheck(tc);
        }

        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

            ex.Resolve(rc);

            // Throws built by the factories carry only a label. The first Resolve looks up the
            // target block and stores it, and a later Resolve just checks that the stored block
            // still has that label.
            if (this.catchStmt != null && this.catchStmt.GotoBlock == null) {
                Contract.Assert(this.catchStmt.GotoLabel != null);
                this.catchStmt.GotoBlock = rc.LookUpBlock(this.catchStmt.GotoLabel);
                Contract.Assert(this.catchStmt.GotoBlock != null);
            } else {
                // With no catch, nothing is checked. Otherwise the already-bound block must match
                // the recorded label.
                Contract.Assert(this.catchStmt == null || (this.catchStmt.GotoLabel != null && this.catchStmt.GotoBlock.Label == this.catchStmt.GotoLabel));
            }
        }

        // Create a ThrowCmd for a break.  This will be resolved later, but we can go ahead
        // and resolve the CatchStmt within it, since we know the label comes straight off
        // a block so we don't need to resolve it later.  However, similar cannot (yet)
        // be done for continue, since the block being continued to is not part of a big block.
        public static ThrowCmd CreateForBreak(BreakCmd breakCmd) {
            // b is big block that contains the break
            BigBlock b = breakCmd.BreakEnclosure;
            // The enclosing big block must have a successor. The catch target is that block's
            // label plus "_done", so a block labeled "j" jumps to "j_done".
            Contract.Assert(b.successorBigBlock != null);
            List<IdentifierExpr> exs = new List<IdentifierExpr>();
            exs.Add(new IdentifierExpr(Token.NoToken, "ExBreak"));
            // break "j_done" is sematically equivalent to, "catch ExBreak { goto j_done; }"
            CatchStmt catchStmt = new CatchStmt(Token.NoToken, exs, b.LabelName + "_done");
            // The thrown value and the caught name are both ExBreak, so the catch always matches
            // this throw. The command keeps the break's token for error positions.
            ThrowCmd throwCmd = new ThrowCmd(breakCmd.tok, new IdentifierExpr(Token.NoToken, "ExBreak"), catchStmt);
            return throwCmd;
        }

        /// <summary>
        /// Mirrors CreateForBreak, but targets the enclosing block's label plus "_back" (label "j"
        /// gives "j_back"). No successor is required.
        /// </summary>
        public static ThrowCmd CreateForContinue(ContinueCmd continueCmd) {
            // b is big block that contains the continue
            BigBlock b = continueCmd.ContinueEnclosure;
            List<IdentifierExpr> exs = new List<IdentifierExpr>();
            exs.Add(new IdentifierExpr(Token.NoToken, "ExContinue"));
            // continue "j_back" is sematically equivalent to, "catch ExContinue { goto j_back; }"
            CatchStmt catchStmt = new CatchStmt(Token.NoToken, exs, b.LabelName + "_back");
            // Thrown and caught names are both ExContinue, and the continue's token is kept for
            // error reporting.
            ThrowCmd throwCmd = new ThrowCmd(continueCmd.tok, new IdentifierExpr(Token.NoToken, "ExContinue"), catchStmt);
            return throwCmd;
        }

        public override Absy StdDispatch(StandardVisitor visitor)
        {
            Contract.Requires(visitor != null);

            ThrowCmd result = visitor.VisitThrowCmd(this);
            Contract.Assert(result != null);
            return result;
        }
    }

    public partial class SubtypeDecl : Declaration
    {
        /// <summary>
        /// Records the two names as given; both are resolved and typechecked only in the later
        /// passes.
        /// </summary>
        public SubtypeDecl(IToken/*!*/ tok, IdentifierExpr subt, IdentifierExpr supert)
            : base(tok)
        {
            Contract.Requires(tok != null);
            Contract.Requires(subt != null);
            Contract.Requires(supert != null);
            subType = subt;
            superType = supert;
        }
        /// <summary>
        /// Prints as "subtype Sub Super;" with the subtype first.
        /// </summary>
        public override void Emit(TokenTextWriter stream, int level)
        {
            Contract.Requires(stream != null);

            stream.Write(this, level, "subtype ");
            this.subType.Emit(stream);
            stream.Write(" ");
            this.superType.Emit(stream);
            stream.WriteLine(";");
        }

        /// <summary>
        /// Registers no names, so a subtype declaration introduces no new identifier and only
        /// refers to existing ones.
        /// </summary>
        public override void Register(ResolutionContext rc)
        {
            Contract.Requires(rc != null);

        }

        public override void Resolve(ResolutionContext rc)
        {
            Contract.Requires(rc != null);
            // Resolution must start and finish in single-state mode; resolving the two names may
            // not leave the context in another state.
            Contract.Assert(rc.StateMode == ResolutionContext.State.Single);

            subType.Resolve(rc);
            superType.Resolve(rc);

            Contract.Assert(rc.StateMode == ResolutionContext.State.Single);
        }

        public override void Typecheck(TypecheckingContext tc)
        {
            Contract.Requires(tc != null);

            // Both names are typechecked in turn, with no relation between them checked here.
            subType.Typecheck(tc);
            superType.Typecheck(tc);
        }
    }
}
