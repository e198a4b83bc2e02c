/*
 * Rewrites a C# syntax tree in place into X++-style form. TryCatchBlocks finds a try whose finally
 * refers to ReplaceRetryCount, locates the try/catch it wraps, and gathers the names of the
 * bookkeeping locals tied to it. It then strips EnterTryBlock calls, cleans each catch through
 * CatchClause and puts a rebuilt try in place of the wrapper. CatchClause deletes runtime glue
 * calls, turns the retry-count sequence into a retry statement and rewrites the caught type into
 * Exception:: forms, using IsCatchGlue to decide whether a ttsabort call can go. KernelCalls turns
 * matching this/base calls into super(...) and renames capitalized member calls.
 */
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    private static void TryCatchBlocks(BlockStatement body)
    {
        // The ToList snapshot lets outer be replaced and declarations removed while the loop keeps
        // going.
        foreach (var outer in body.Descendants.OfType<TryCatchStatement>().ToList())
        {
            // parent must be a block because declarations are later read from it and removed from
            // it.
            if (outer.Parent is not BlockStatement parent
                || outer.FinallyBlock == null
                || !Mentions(outer.FinallyBlock, "ReplaceRetryCount"))
            {
                continue;
            }

            TryCatchStatement? nested;
            // Two shapes are accepted: a try body whose first statement is a while loop holding
            // the real try, or a try body made only of try statements and assignments from
            // TryBlockLevelCount. Any other shape leaves the statement unchanged.
            if (outer.TryBlock.Statements.FirstOrDefault() is WhileStatement { EmbeddedStatement: BlockStatement loopBody })
            {
                nested = loopBody.Statements.OfType<TryCatchStatement>().FirstOrDefault();
            }
            else if (outer.TryBlock.Statements.All(st => st is TryCatchStatement
                || st is ExpressionStatement
                {
                    Expression: AssignmentExpression { Right: InvocationExpression counter }
                } && IsStatic(counter, "PredefinedFunctions", "TryBlockLevelCount")))
            {
                nested = outer.TryBlock.Statements.OfType<TryCatchStatement>().FirstOrDefault();
            }
            else
            {
                nested = null;
            }

            if (nested is null)
            {
                continue;
            }

            // Owned locals are every identifier in the outer finally plus each earlier local
            // initialized from TryStart. CatchClause drops the rethrow guards that test them, and
            // the loop below deletes their declarations.
            var ownedLocals = outer.FinallyBlock.Descendants.OfType<IdentifierExpression>()
                .Select(i => i.Identifier).ToHashSet(StringComparer.Ordinal);
            // TakeWhile stops at outer, so only declarations that come before the wrapper are
            // scanned.
            foreach (var declaration in parent.Statements.TakeWhile(st => !ReferenceEquals(st, outer))
                         .OfType<VariableDeclarationStatement>()
                         .Where(d => d.Variables.First().Initializer is InvocationExpression init
                                     && IsStatic(init, "PredefinedFunctions", "TryStart")))
            {
                ownedLocals.Add(declaration.Variables.First().Name);
            }

            // The list is copied because Remove changes the statement collection.
            foreach (var statement in nested.TryBlock.Statements.ToList())
            {
                if (statement is ExpressionStatement { Expression: InvocationExpression enter }
                    && IsStatic(enter, "PredefinedFunctions", "EnterTryBlock"))
                {
                    statement.Remove();
                }
            }

            // Clauses are cleaned while they are still attached to nested and are moved
            // afterwards.
            foreach (var clause in nested.CatchClauses)
            {
                CatchClause(clause, ownedLocals);
            }

            // Detach moves the try block, the clauses and any finally into the new node. The while
            // loop, the counter assignments and the outer finally go away with outer.
            var inner = new TryCatchStatement { TryBlock = nested.TryBlock.Detach() };
            foreach (var clause in nested.CatchClauses.ToList())
            {
                inner.CatchClauses.Add(clause.Detach());
            }
            if (nested.FinallyBlock is { } finallyBlock)
            {
                inner.FinallyBlock = finallyBlock.Detach();
            }
            outer.ReplaceWith(inner);

            // This pass covers all of parent, including statements after the new try. A
            // declaration of two variables, such as a = TryStart(), b, survives because only
            // single-variable declarations are removed.
            foreach (var declaration in parent.Statements.OfType<VariableDeclarationStatement>().ToList())
            {
                if (ownedLocals.Contains(declaration.Variables.First().Name) && declaration.Variables.Count == 1)
                {
                    declaration.Remove();
                }
            }
        }
    }

    /// <summary>
    /// glueNames is the owned-local set from TryCatchBlocks. Both flags are computed before the
    /// body is edited, and they decide the type rewrite at the end.
    /// </summary>
    private static void CatchClause(CatchClause clause, HashSet<string> glueNames)
    {
        // A when-filter that calls filterCLRException marks a CLR error catch. The filter is
        // dropped here, and the type becomes Exception::CLRError at the end.
        var catchesClrError = clause.Condition is InvocationExpression { } guard
                              && IsStatic(guard, "CLRInterop", "filterCLRException");
        if (catchesClrError)
        {
            clause.Condition = null;
        }

        // A top-level setCLRException call makes the clause a bare catch at the end, unless the
        // CLR filter case came first.
        var wrapsCompilerInterop = false;
        foreach (var statement in clause.Body.Statements.ToList())
        {
            if (statement is ExpressionStatement { Expression: InvocationExpression { } glue }
                && IsStatic(glue, "CLRInterop", "setCLRException"))
            {
                statement.Remove();
                wrapsCompilerInterop = true;
            }
        }

        var variable = clause.VariableName;
        // The set holds the exception variable and every local copied from it, so usesException
        // also sees uses made through copies.
        var aliases = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(variable))
        {
            aliases.Add(variable);
        }

        foreach (var statement in clause.Body.Statements.ToList())
        {
            // The walk runs in order, so a chain such as var a = ex; var b = a; removes both
            // copies and records both names.
            if (statement is VariableDeclarationStatement { Variables.Count: 1 } alias
                && alias.Variables.First().Initializer is IdentifierExpression source
                && aliases.Contains(source.Identifier))
            {
                aliases.Add(alias.Variables.First().Name);
                statement.Remove();
            }
            else if (statement is ExpressionStatement { Expression: InvocationExpression glue }
                     && (IsStatic(glue, "PredefinedFunctions", "SetTryBlockLevelCount")
                         || IsStatic(glue, "PredefinedFunctions", "catchUCDK")
                         || IsStatic(glue, "PredefinedFunctions", "ttsabort")
                             && clause.Body.Statements.TakeWhile(s => !ReferenceEquals(s, statement))
                                 .All(IsCatchGlue)))
            {
                // Because && binds tighter than ||, the IsCatchGlue check limits only ttsabort.
                // That call is removed only when every statement left before it is glue.
                statement.Remove();
            }
            else if (statement is IfElseStatement { FalseStatement: null } rethrow
                     && rethrow.Condition.DescendantsAndSelf.OfType<IdentifierExpression>()
                         .Any(i => glueNames.Contains(i.Identifier))
                     && (rethrow.TrueStatement is ThrowStatement
                         || rethrow.TrueStatement is BlockStatement { Statements.Count: 1 } block
                             && block.Statements.First() is ThrowStatement))
            {
                // An if with no else that only throws, and whose condition names an owned local,
                // is the runtime's rethrow guard.
                statement.Remove();
            }
        }

        // Every nested block is searched for ThrowIfMaximumRetryCountExceeded followed, up to the
        // next continue, only by truncate_infolog or IncrementRetryCount calls. That run is
        // deleted, and the continue becomes retry.
        foreach (var block in clause.Body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
            // The snapshot keeps the indices stable while statements are removed from the live
            // block.
            var stmts = block.Statements.ToList();
            for (var i = 0; i < stmts.Count; i++)
            {
                if (stmts[i] is not ExpressionStatement
                    {
                        Expression: InvocationExpression { } retryCheck
                    } || !IsStatic(retryCheck, "PredefinedFunctions", "ThrowIfMaximumRetryCountExceeded"))
                {
                    continue;
                }

                if (!stmts.Skip(i + 1).TakeWhile(s => s is not ContinueStatement).All(
                        s => s is ExpressionStatement
                        {
                            Expression: InvocationExpression { } call
                        } && (IsStatic(call, "PredefinedFunctions", "truncate_infolog")
                              || IsStatic(call, "PredefinedFunctions", "IncrementRetryCount"))))
                {
                    continue;
                }

                // If no continue follows the check, the check is left in place.
                var retry = stmts.Skip(i + 1).FirstOrDefault(s => s is ContinueStatement);
                if (retry is null)
                {
                    continue;
                }

                foreach (var statement in stmts.Skip(i).TakeWhile(s => !ReferenceEquals(s, retry)))
                {
                    statement.Remove();
                }
                retry.ReplaceWith(new ExpressionStatement(new IdentifierExpression("retry")));
                // Only the first match in each block is rewritten.
                break;
            }
        }

        LeaveRetryLoop(clause.Body);

        // The type name is read before any branch below changes clause.Type.
        var typeName = clause.Type is null ? null : TypeName(clause.Type);
        // Precedence runs as follows: the CLR filter first, then setCLRException, then an
        // ExceptionKinds match, then a plain Exception.
        if (catchesClrError)
        {
            clause.Type = new SimpleType("Exception::CLRError");
            clause.VariableName = null;
            return;
        }

        if (wrapsCompilerInterop)
        {
            clause.Type = null;
            clause.VariableName = null;
            return;
        }

        // A catch of Exception becomes a bare catch only when neither its variable nor any alias
        // is used. Otherwise it keeps its type and name.
        var usesException = !string.IsNullOrEmpty(variable) && clause.Body.Descendants.OfType<IdentifierExpression>()
            .Any(i => aliases.Contains(i.Identifier));
        // A matched name becomes Exception:: followed by the mapped value, and the variable is
        // dropped.
        if (typeName != null && ExceptionKinds.TryGetValue(typeName, out var kind))
        {
            clause.Type = new SimpleType("Exception::" + kind);
            clause.VariableName = null;
        }
        else if (typeName == "Exception" && !usesException)
        {
            clause.Type = null;
            clause.VariableName = null;
        }
    }

    private static void KernelCalls(BlockStatement body, string? methodName)
    {
        foreach (var member in body.Descendants.OfType<MemberReferenceExpression>().ToList())
        {
            var calledName = member.MemberName ?? string.Empty;
            // Only a member access that is itself the callee of a call, and that has a non-empty
            // name, is considered.
            if (member.Parent is not InvocationExpression { Target: var target } invocation
                || !ReferenceEquals(target, member)
                || calledName.Length == 0)
            {
                continue;
            }

            var qualifier = WithoutParentheses(member.Target);
            // A super call is a cast or base qualifier that unwraps to this/base, calling the
            // current method by name, compared case-insensitively. Inside new, a
            // this/base.new(...) call also qualifies.
            var superCall = qualifier is CastExpression or BaseReferenceExpression
                                      && Unwrap(qualifier) is ThisReferenceExpression or BaseReferenceExpression
                                      && calledName.Equals(methodName, StringComparison.OrdinalIgnoreCase);
            if (superCall || methodName == "new" && calledName == "new"
                                    && Unwrap(member.Target) is ThisReferenceExpression or BaseReferenceExpression)
            {
                // The arguments are detached and moved into super(...).
                invocation.ReplaceWith(new InvocationExpression(
                    new IdentifierExpression("super"),
                    invocation.Arguments.Select(a => a.Detach()).ToList()));
            }
            else if (char.IsUpper(calledName[0]) && !CompilerGlue.Contains(calledName))
            {
                // Only capitalized names outside CompilerGlue are touched. A KernelMethods entry
                // supplies an explicit new name.
                if (KernelMethods.TryGetValue(calledName, out var mapped))
                {
                    member.MemberName = mapped;
                }
                else
                {
                    // Without a mapping, the name is lowercased only when the call is cast to
                    // Common, xApplication, xInfo or xSession, or when its target's resolved type
                    // passes IsTable.
                    if (qualifier is not CastExpression { Type: var targetType }
                        || TypeName(targetType) is not ("Common" or "xApplication" or "xInfo" or "xSession"))
                    {
                        if (member.Target?.GetResolveResult()?.Type is not { } type || !IsTable(type))
                        {
                            continue;
                        }
                    }
                    // Only the first letter changes, so Insert becomes insert.
                    member.MemberName = char.ToLowerInvariant(calledName[0]) + calledName[1..];
                }
            }
        }
    }

    private static bool IsCatchGlue(Statement statement)
    {
        // Any local declaration counts as glue, as does a SetTryBlockLevelCount, catchUCDK or
        // setCLRException call.
        return statement is VariableDeclarationStatement
               || statement is ExpressionStatement
               {
                   Expression: InvocationExpression glue
               } && (IsStatic(glue, "PredefinedFunctions", "SetTryBlockLevelCount")
                     || IsStatic(glue, "PredefinedFunctions", "catchUCDK")
                     || IsStatic(glue, "CLRInterop", "setCLRException"));
    }
}
