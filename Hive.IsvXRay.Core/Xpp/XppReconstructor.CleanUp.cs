using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.Util;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Syntactic clean-up passes over the reconstructed syntax tree of an X++ method.
/// </summary>
public static partial class XppReconstructor
{
    /// <summary>
    /// Marks the last value-returning <c>return</c> with the single local that is declared once
    /// and never read. This only happens when the returned expression maps to decompiled code whose line is
    /// known and is not the first one, and when at least two distinct source lines follow it.
    /// </summary>
    static void ReturnedLocals(BlockStatement body, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        if (lines is not { Count: > 2 }) return;
        ReturnStatement? ret = body.Descendants.OfType<ReturnStatement>().LastOrDefault(r => r.Expression is not null);
        if (ret is null) return;
        // Every non-empty IL range behind the returned expression, so its span in the compiled
        // code can be matched to the line table.
        List<Interval> ranges = ret.Expression.DescendantsAndSelf.SelectMany(e => e.Annotations.OfType<ILInstruction>()).SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).ToList();
        if (ranges.Count == 0) return;   // hand-built tree: nothing was decompiled, nothing to refine
        int startOffset = ranges.Min(r => r.Start), endOffset = ranges.Max(r => r.End);
        // The last line entry starting at or before the expression's first offset; a missing entry
        // yields Line 0 and is rejected below.
        int startLine = lines.LastOrDefault(l => l.Offset <= startOffset).Line;
        if (startLine <= 0
            || startLine == lines[0].Line
            || lines.Where(l => l.Offset >= endOffset && l.Line > 0).Select(l => l.Line).Distinct().Count() < 2) return;
        // Candidates have a single variable, are not generated, and are never referenced by any
        // identifier; exactly one must remain, otherwise no annotation is added.
        List<string>? unreadLocals = body.Descendants.OfType<VariableDeclarationStatement>()
            .Where(d => d.Variables.Count == 1 && d.Variables.First() is { } v
                && !IsGenerated(v)
                && body.Descendants.OfType<IdentifierExpression>().All(i => i.Identifier != v.Name))
            .Select(d => d.Variables.First().Name).ToList();   // never read
        if (unreadLocals is null || unreadLocals.Count != 1) return;
        ret.AddAnnotation(new ReturnedLocal(unreadLocals[0]));
    }

    /// <summary>On a return marked by <see cref="ReturnedLocals"/>, <c>return expr;</c> -> <c>local = expr; return local;</c>, with
    /// <c>local</c> declared with the method's return type after the body's leading declarations. Returns that
    /// already return a plain identifier are left alone.</summary>
    static void ReturnThroughLocals(MethodDeclaration method, BlockStatement body)
    {
        // A snapshot list is needed because the loop inserts statements into the tree it walks.
        foreach (ReturnStatement ret in body.Descendants.OfType<ReturnStatement>().ToList())
        {
            ReturnedLocal? returned = ret.Annotation<ReturnedLocal>();
            if (returned is null || ret.Expression is null or IdentifierExpression) continue;
            if (ret.Parent is not BlockStatement block) continue;   // must stand as its own statement to be insertable before/after
            // The name must be free in the body's scope.
            if (body.Descendants.OfType<IdentifierExpression>().Any(i => i.Identifier == returned.Name)
                || body.Descendants.OfType<VariableInitializer>().Any(v => v.Name == returned.Name)) continue;
            // The expression is detached before it moves into the assignment, since a node can
            // have only one parent.
            block.Statements.InsertBefore(ret, new ExpressionStatement(new AssignmentExpression(
                new IdentifierExpression(returned.Name), ret.Expression.Detach())));
            ret.Expression = new IdentifierExpression(returned.Name);
            // The declaration goes after the leading run of declarations, or at the very top when
            // the body starts with another statement.
            Statement? after = body.Statements.TakeWhile(st => st is VariableDeclarationStatement).LastOrDefault();
            VariableDeclarationStatement declare = new(method.ReturnType.Clone(), returned.Name);
            if (after is null) body.Statements.InsertBefore(body.Statements.First(), declare);
            else body.Statements.InsertAfter(after, declare);
        }
    }

    /// <summary>Drops the trailing literal <c>0</c> of a call to a kernel function whose last optional argument
    /// defaults to it, when the call passes exactly as many arguments as listed in <see cref="KernelOptionalLast"/>.</summary>
    static void KernelDefaults(BlockStatement body)
    {
        foreach (var call in body.Descendants.OfType<InvocationExpression>().ToList())
          if (call.Target is IdentifierExpression id && KernelOptionalLast.TryGetValue(id.Identifier, out int parameterCount) && call.Arguments.Count == parameterCount
                  && call.Arguments.Last() is PrimitiveExpression { Value: 0 })
            call.Arguments.Last().Remove();
    }

    /// <summary><c>!A ? x : y</c> and <c>a != b ? x : y</c> -> the same conditional with the condition negated and
    /// the arms swapped.</summary>
    static void PositiveTernaries(BlockStatement body)
    {
        foreach (ConditionalExpression c in body.Descendants.OfType<ConditionalExpression>().ToList())
        {
            if (c.Condition is not (UnaryOperatorExpression { Operator: UnaryOperatorType.Not }
                or BinaryOperatorExpression { Operator: BinaryOperatorType.InEquality }))
                continue;
            // The true arm is detached first and held, because detaching the false arm into its
            // slot would otherwise overwrite it.
            Expression? trueExpr = c.TrueExpression.Detach();
            c.Condition = ControlFlow.Negate(c.Condition.Detach());
            c.TrueExpression = c.FalseExpression.Detach();
            c.FalseExpression = trueExpr;
        }
    }

    /// <summary>Compound `X += 1` -> `X++` and `X -= 1` -> `X--`. Statement position only: the `+`/`-`
    /// expression forms read the value and keep it.</summary>
    static void Increments(BlockStatement body)
    {
        foreach (ExpressionStatement st in body.Descendants.OfType<ExpressionStatement>().ToList())
          if (st.Expression is AssignmentExpression { Operator: AssignmentOperatorType.Add or AssignmentOperatorType.Subtract, Right: PrimitiveExpression { Value: 1 or 1m or 1d or 1L } } a)
            st.Expression = new UnaryOperatorExpression(a.Operator == AssignmentOperatorType.Add ? UnaryOperatorType.PostIncrement : UnaryOperatorType.PostDecrement,
                a.Left.Detach());
    }

    /// <summary><c>X x = default</c> -> <c>X x;</c>, where the initializer is the default of the declared
    /// type, or an enum member <c>T::m</c> whose member is the enum's value 0 -- unless the initializer was written on its own
    /// compilation line.</summary>
    static void DefaultInitializers(BlockStatement body, IReadOnlyList<(int Offset, int Line)>? lines, EnumIndex enums)
    {
        // Only top-level declarations of the body are visited; nested blocks keep their
        // initializers.
        foreach (VariableDeclarationStatement declaration in body.Statements.OfType<VariableDeclarationStatement>().ToList())
          foreach (VariableInitializer variable in declaration.Variables)
            if (variable.Initializer is { } initializer
                && (IsDefaultOf(initializer, declaration.Type)
                    || initializer is MemberReferenceExpression { Target: TypeReferenceExpression { Type: { } owner } } member
                        && enums.Member(TypeName(owner), 0L) == member.MemberName)
                && !WrittenOnItsLine(variable, lines))
                variable.Initializer = null;
    }

    /// <summary>Does the initializer occupy the START of its own variable's first compilation line?</summary>
    static bool WrittenOnItsLine(VariableInitializer variable, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        // The earliest store carrying IL ranges, ordered by its first non-empty offset, stands for
        // the initializer.
        StLoc? store = variable.Annotation<ILVariableResolveResult>()?.Variable is { } ilVariable
            ? ilVariable.StoreInstructions.OfType<StLoc>().Where(s => s.ILRanges.Any(r => !r.IsEmpty)).MinBy(s => s.ILRanges.Where(r => !r.IsEmpty).Min(r => r.Start)) : null;
        if (lines is not { Count: > 1 } || store is null)
            return false;   // no lines, or hand-built variable
        // Only a default value -- zero, the empty string, null, a decimal or double literal, or an
        // argument-less call -- is considered; anything else keeps its line untouched.
        if (store.Value is not (LdcI4 { Value: 0 } or LdcI8 { Value: 0L } or LdStr { Value: "" } or LdNull or LdcDecimal or LdcF8 or Call { Arguments.Count: 0 }))
            return false;
        List<Interval> storeRanges = store.ILRanges.Where(r => !r.IsEmpty).ToList();
        List<Interval> valueRanges = store.Value.Descendants.SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).ToList();
        // The first IL offset is the earlier of the stored value's own offsets and the store's, so
        // a value evaluated before the store still counts as the start.
        int begin = valueRanges.Count > 0 ? Math.Min(valueRanges.Min(r => r.Start), storeRanges.Min(r => r.Start)) : storeRanges.Min(r => r.Start);
        int end = storeRanges.Max(r => r.End);
        (int Offset, int Line) first = lines.FirstOrDefault(l => l.Offset == begin), next = lines.FirstOrDefault(l => l.Offset > begin);
        // True only when a line starts exactly at that offset, it is not the method's first line,
        // and either no later line exists or the next line begins where the store ends.
        return first.Line > 0 && first.Line != lines[0].Line && (next == (0, 0) || next.Offset == end);
    }
}
