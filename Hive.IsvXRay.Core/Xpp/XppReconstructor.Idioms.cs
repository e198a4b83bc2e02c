using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.Util;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Detects common X++ idioms in decompiled IL and replaces the low-level .NET
/// reconstructions with the original source forms. The decompiler flattens or
/// version-dependently reconstructs:
/// <list type="bullet">
///   <item><description>a <c>using (Type v = expr) { ... }</c> to the C# 7.3 pattern <c>var v = expr; try { ... } finally { v.Dispose(); }</c></description></item>
///   <item><description>a loop-body <c>if (!c) { ... }</c> block to <c>if (c) { continue; }</c> followed by the block's statements</description></item>
/// </list>
/// </summary>
public static partial class XppReconstructor
{
    private static bool IsTrueLiteral(Expression e) =>
        e is PrimitiveExpression p && p.Value is true;

    /// <summary>
    /// Removes the guards <c>if (v == null) { ... }</c> around the X++
    /// <c>setNullCursor()</c> call: an else-less <c>if</c> whose body holds one to
    /// three statements, at least one of them a <c>setNullCursor()</c> call and
    /// all of them declarations, assignments or <c>setNullCursor()</c> calls.
    /// </summary>
    private static void NullCursorGuards(BlockStatement body)
    {
        // The list is taken up front because removing nodes while walking Descendants would break
        // enumeration.
        foreach (var guard in body.Descendants.OfType<IfElseStatement>().ToList())
        {
            // A guard with an else branch does more than protect the cursor reset, so it stays.
            if (guard.FalseStatement is not null)
                continue;
            // The guard renders as 'if (variable == null) { ... }'.
            if (guard.Condition is not BinaryOperatorExpression { Operator: BinaryOperatorType.Equality } cond
                || cond.Right is not NullReferenceExpression
                || cond.Left is not IdentifierExpression)
                continue;
            // An empty body or one with more than three statements does not match the generated
            // guard shape.
            if (guard.TrueStatement is not BlockStatement block || block.Statements is null || block.Statements.Count <= 0 || block.Statements.Count > 3)
                continue;
            if (!block.Statements.Any(s => s is ExpressionStatement
                { Expression: InvocationExpression { Target: MemberReferenceExpression { MemberName: "setNullCursor" or "SetNullCursor" } } })
                || !block.Statements.All(s =>
                    s is VariableDeclarationStatement
                    || (s is ExpressionStatement { Expression: AssignmentExpression or InvocationExpression
                        { Target: MemberReferenceExpression { MemberName: "setNullCursor" or "SetNullCursor" } } })))
                continue;
            guard.Remove();
        }
    }

    /// <summary>
    /// Restores <c>using</c> blocks from the flattened
    /// <c>var v = expr; try { ... } finally { v.Dispose(); }</c> shape. A
    /// <c>changecompany(arg)</c> resource always becomes
    /// <c>using (changecompany(arg)) { ... }</c>; when <paramref name="usings"/>
    /// is set, a null-conditional dispose (<c>v?.Dispose()</c>) becomes
    /// <c>using (var v = expr) { ... }</c>, taking the resource from the
    /// initializer or from a leading assignment in the try block.
    /// </summary>
    private static void ChangeCompanyBlocks(BlockStatement body, bool usings)
    {
        foreach (var tryStatement in body.Descendants.OfType<TryCatchStatement>().ToList())
        {
            // Only a try with no catch clauses and a one-statement finally can come from a
            // flattened using.
            if (tryStatement is not { CatchClauses: { Count: 0 }, FinallyBlock: { Statements: { Count: 1 } } })
                continue;
            if (tryStatement.PrevSibling is not VariableDeclarationStatement declaration || declaration.Variables is not { Count: 1 })
                continue;
            if (tryStatement.FinallyBlock.Statements.First() is not ExpressionStatement { Expression: var dispose })
                continue;
            if (!dispose.Descendants.OfType<MemberReferenceExpression>().Any(m => m.MemberName == "Dispose"))
                continue;
            var identifiers = dispose.Descendants.OfType<IdentifierExpression>().ToList();
            // The dispose must name exactly the declared variable and nothing else, so a finally
            // block that touches other identifiers is left untouched.
            if (identifiers.Count != 1 || identifiers[0].Identifier != declaration.Variables.First().Name)
                continue;
            var variable = declaration.Variables.First();
            if (variable.Initializer is InvocationExpression { Arguments.Count: 1 } call
                && (IsStatic(call, "PredefinedFunctions", "changecompany") || IsStatic(call, "Global", "changecompany")))
            {
                // The changecompany form carries no variable, so the declaration is dropped and
                // only the call's single argument moves into the new using.
                declaration.Remove();
                var scope = new UsingStatement
                {
                    ResourceAcquisition = new InvocationExpression(new IdentifierExpression("changecompany"), call.Arguments.First().Detach()),
                    EmbeddedStatement = tryStatement.TryBlock.Detach()
                };
                tryStatement.ReplaceWith(scope);
                // changecompany blocks are restored whether or not usings is set; only the general
                // case depends on it.
                continue;
            }
            if (!usings)
                continue;
            // The null-conditional dispose may appear as an operator node or only in rendered
            // text, so both are checked.
            if (!dispose.Descendants.OfType<UnaryOperatorExpression>().Any(u => u.Operator == UnaryOperatorType.NullConditional)
                && !dispose.ToString().Contains("?.", StringComparison.Ordinal))
                continue;
            var resource = variable.Initializer is { } init && !IsDefault(init) ? init : null;
            if (resource is null
                && tryStatement.TryBlock.Statements.FirstOrDefault() is ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression target, Right: var value } } assign
                && target.Identifier == variable.Name)
            {
                resource = value.Detach();
                assign.Remove();
            }
            if (resource is null)
                continue;
            // A resource taken from the try block is already detached; one still held as the
            // initializer is detached before being set back.
            variable.Initializer = resource.Parent is null ? resource : resource.Detach();
            declaration.Remove();
            // The declaration node itself becomes the acquisition, giving the form using (var v =
            // expr) with the variable name kept.
            tryStatement.ReplaceWith(new UsingStatement { ResourceAcquisition = declaration, EmbeddedStatement = tryStatement.TryBlock.Detach() });
        }
    }

    /// <summary>
    /// Undoes the decompiler's early-<c>continue</c> rendering of a loop-body
    /// block: when a <c>continue</c> whose IL start matches no ledger line is the
    /// only statement of an else-less <c>if</c> directly inside a loop body,
    /// <c>if (c) { continue; } s1; s2;</c> becomes <c>if (!c) { s1; s2; }</c>.
    /// </summary>
    private static void UnwrittenContinues(BlockStatement body, IReadOnlyList<(int Offset, int Line)> lines)
    {
        // With one ledger line or fewer there is nothing to tell a written continue from a
        // generated one, so the pass does nothing.
        if (lines is null || lines.Count <= 1)
            return;
        foreach (var continueStatement in body.Descendants.OfType<ContinueStatement>().ToList())
        {
            var ranges = continueStatement.Annotations.OfType<ILInstruction>().SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).ToList();
            // A continue whose earliest non-empty IL offset matches a ledger line is kept as
            // written; one with no IL ranges is left alone too.
            if (ranges.Count != 0 && !lines.Any(l => l.Offset == ranges.Min(r => r.Start)))
            {
                // Source shape inside a loop body:
                //   if (cond)
                //   {
                //       continue;
                //   }
                //   s1;  s2;
                // re-render as 'if (!cond) { s1; s2; }'.
                if (continueStatement.Parent is BlockStatement thenBlock && thenBlock.Statements is { Count: 1 }
                    && thenBlock.Parent is IfElseStatement guard && guard.FalseStatement is null
                    && guard.Parent is BlockStatement { Parent: WhileStatement or DoWhileStatement or ForStatement or ForeachStatement })
                {
                    // With nothing after the guard, the continue does no work and the guard stays
                    // as it is.
                    if (guard.NextSibling is not null)
                    {
                        var taken = new BlockStatement();
                        // Each Detach makes the next statement the new NextSibling of the guard, so the
                        // loop drains every following statement in order until none remains.
                        for (var s = guard.NextSibling as Statement; s is not null; s = guard.NextSibling as Statement)
                            taken.Statements.Add(s.Detach());
                        guard.ReplaceWith(new IfElseStatement(ControlFlow.Negate(guard.Condition.Detach()), taken));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves each single-variable declaration without an initializer up to
    /// immediately precede an earlier use of its variable in the same block.
    /// </summary>
    private static void DeclareBeforeUse(BlockStatement body)
    {
        foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (declaration.Parent is not BlockStatement block || declaration.Variables.Count != 1)
                continue;
            var variable = declaration.Variables.First();
            if (variable is not { Initializer: null })
                continue;
            // Only the same block's statements that precede the declaration.
            var first = block.Statements.TakeWhile(st => st != declaration)
                .FirstOrDefault(st => st.DescendantsAndSelf.OfType<IdentifierExpression>().Any(i => i.Identifier == variable.Name));
            if (first is null)
                continue;
            declaration.Remove();
            // If the very first use is an assignment, fold it into the
            // declaration as the initializer.
            if (first is ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression { Identifier: var name }, Right: { } value } }
                && name == variable.Name)
            {
                variable.Initializer = value.Detach();
                first.ReplaceWith(declaration);
                continue;
            }
            block.Statements.InsertBefore(first, declaration);
        }
    }
    /// <summary>
    /// Hoists a boolean return with a neutral literal operand
    /// (<c>return a || false;</c>, <c>return a &amp;&amp; true;</c>) to an explicit
    /// if-cascade (<c>if (a) return true; return false;</c>,
    /// <c>if (!a) return false; return true;</c>).
    /// </summary>
    private static void BooleanReturns(BlockStatement body)
    {
        foreach (var ret in body.Descendants.OfType<ReturnStatement>().ToList())
        {
            if (ret.Parent is not BlockStatement parent)
                continue;
            if (ret.Expression is not BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalOr or BinaryOperatorType.ConditionalAnd, Right: PrimitiveExpression { Value: bool literal } } bin)
                continue;
            // Only the neutral operand qualifies: true for && and false for ||, e.g. a || true is
            // skipped because it always returns true.
            if (literal != (bin.Operator == BinaryOperatorType.ConditionalAnd))
                continue;
            var first = bin.Left.Detach();
            var isOr = bin.Operator == BinaryOperatorType.ConditionalOr;
            // For || the early return fires when a holds and yields true; for && it fires when a
            // fails and yields false, so the final return takes the opposite value.
            var condition = isOr ? first : ControlFlow.Negate(first);
            var hoisted = new BlockStatement();
            hoisted.Add(new ReturnStatement(new PrimitiveExpression(isOr)));
            var inserted = new IfElseStatement(condition, hoisted);
            // The if must go before the return so the original return still runs last with the
            // remaining literal.
            parent.Statements.InsertBefore(ret, inserted);
            ret.Expression = new PrimitiveExpression(!isOr);
        }
    }
}
