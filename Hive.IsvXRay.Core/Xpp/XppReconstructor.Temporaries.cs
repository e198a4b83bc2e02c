using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>Fuses a decompiled method body into X++-shaped source.</summary>
public static partial class XppReconstructor
{
    /// <summary>One pass that inlines compiler-generated initialized temporaries into their uses;
    /// returns whether anything changed.</summary>
    private static bool InlineTemporariesOnce(BlockStatement body)
    {
        bool changed = false;
        // The list is a snapshot taken before any rewriting, so removing nodes inside the loop
        // does not disturb the enumeration.
        foreach (var decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (decl.Parent == null || decl.Variables.Count != 1 || decl.Annotation<SwitchSubject>() != null)
                continue;
            var variable = decl.Variables.First();
            if (variable == null || variable.Initializer == null || !IsGenerated(variable))
                continue;
            // Uses are matched by name anywhere under the declaration's parent, including nested
            // blocks; the declaration itself is a VariableInitializer and so is not among them.
            var uses = decl.Parent.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList();
            // A temporary that is never read, or is reassigned, incremented or passed by
            // ref/out/in, is left alone.
            if (uses.Count == 0 || uses.Any(IsWritten))
                continue;
            var initializer = variable.Initializer;
            // First strategy: a pure initializer whose root variables are not written at or after
            // the declaration is cloned into every use. For example, var t = this.a; followed by
            // two reads of t becomes two reads of this.a.
            if (IsPure(initializer) && !Roots(initializer).Any(root => IsAssignedAfter(body, root, decl)))
            {
                // also reject a pure member chain whose member is assigned after the declaration:
                // fusing would read the member after that write instead of before it
                if (!(initializer is MemberReferenceExpression m && IsMemberAssignedAfter(body, initializer, decl)))
                {
                    foreach (var use in uses) use.ReplaceWith(initializer.Clone());
                    decl.Remove(); changed = true; continue;
                }
            }
            // Second strategy, which also accepts initializers with calls: when the only use is
            // inside the very next statement, the initializer is moved there once rather than
            // cloned. For example, var t = Foo(); Bar(t); becomes Bar(Foo());.
            if (uses.Count == 1 && decl.NextSibling is Statement next && next.Descendants.Contains(uses[0]))
            {
                uses[0].ReplaceWith(initializer.Detach());
                decl.Remove(); changed = true; continue;
            }
            // a pure temporary read only within the next statement, which does not write any of
            // the variables it reads: inline a copy of it at every use
            if (IsPure(initializer))
            {
                // Third strategy: a pure initializer whose uses all sit in the next statement is
                // cloned into each use, but only if that statement writes none of the
                // initializer's root variables, since such a write could change what a later copy
                // reads.
                var only = decl.NextSibling as Statement;
                if (only != null && uses.All(u => only.Descendants.Contains(u))
                    && !only.Descendants.OfType<IdentifierExpression>().Any(i => IsWritten(i) && Roots(initializer).Contains(i.Identifier)))
                {
                    foreach (var use in uses) use.ReplaceWith(initializer.Clone());
                    decl.Remove(); changed = true;
                }
            }
        }
        // True when at least one declaration was removed during this pass.
        return changed;
    }

    /// <summary>
    /// Folds a generated temporary that is declared without an initializer and set by a single
    /// plain assignment statement into its one read in the statement right after that assignment.
    /// For example, int t; t = x + 1; Call(t); becomes Call(x + 1);. The declaration does not have
    /// to sit next to the assignment.
    /// </summary>
    private static bool InlineAssignedTemporaries(BlockStatement body)
    {
        bool changed = false;
        foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (declaration.Parent == null || declaration.Variables.Count != 1)
                continue;
            var variable = declaration.Variables.First();
            if (variable == null || variable.Initializer != null || !IsGenerated(variable))
                continue;
            var uses = declaration.Parent.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList();
            var writes = uses.Where(IsWritten).ToList();
            // The shape required is exactly two occurrences of the name: one write that is a plain
            // = forming its own statement, not a compound operator, and one read inside the
            // statement that follows it.
            if (uses.Count != 2 || writes.Count != 1 ||
                writes[0].Parent is not AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment ||
                assignment.Parent is not ExpressionStatement assignmentStatement ||
                assignmentStatement.NextSibling is not Statement nextStatement ||
                !nextStatement.Descendants.Contains(uses.Single(u => u != writes[0])))
            {
                continue;
            }
            // The right-hand side is detached rather than cloned because it moves to a single
            // place.
            uses.Single(u => u != writes[0]).ReplaceWith(assignment.Right.Detach());
            assignmentStatement.Remove();
            declaration.Remove();
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// In every block, including body itself, matches var s = init; T t; t = s; followed by a
    /// consumer that either declares one variable initialized with exactly t or plainly assigns
    /// exactly t. It places init directly into the consumer and removes the first three statements,
    /// so var s = a.b; T t; t = s; x = t; becomes x = a.b;.
    /// </summary>
    private static void RecordConversions(BlockStatement body)
    {
        // Counts occurrences across the whole body, not just the current block, so a same-named
        // identifier elsewhere blocks the rewrite.
        int Uses(string name) => body.Descendants.OfType<IdentifierExpression>().Count(i => i.Identifier == name);

        foreach (BlockStatement block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
        // A snapshot of the block's statements, so indices stay valid while statements are
        // removed.
        var statements = block.Statements.ToList();
        // index + 3 < Count ensures that four statements exist from index onward.
        for (int index = 0; index + 3 < statements.Count; index++)
        {
            if (statements[index] is not VariableDeclarationStatement sourceDeclaration ||
                sourceDeclaration.Variables?.Count != 1)
            {
                continue;
            }
            var sourceVariable = sourceDeclaration.Variables.First();
            if (sourceVariable?.Initializer == null || !IsGenerated(sourceVariable))
                continue;
            if (statements[index + 1] is not VariableDeclarationStatement targetDeclaration ||
                targetDeclaration.Variables?.Count != 1)
                continue;
            var targetVariable = targetDeclaration.Variables.First();
            if (targetVariable == null || targetVariable.Initializer != null || !IsGenerated(targetVariable))
                continue;
            // s must be read only in t = s, which is its single identifier use, and t may appear
            // only in that assignment and in the consumer.
            if (statements[index + 2] is not ExpressionStatement conversionStatement ||
                conversionStatement.Expression is not AssignmentExpression conversion ||
                conversion.Operator != AssignmentOperatorType.Assign ||
                conversion.Left is not IdentifierExpression target ||
                conversion.Right is not IdentifierExpression source ||
                target.Identifier != targetVariable.Name ||
                source.Identifier != sourceVariable.Name ||
                Uses(sourceVariable.Name) != 1 ||
                Uses(targetVariable.Name) != 2)
            {
                continue;
            }
            Statement consumer = statements[index + 3];
            // Only the consumer's whole initializer or right-hand side is examined, so t nested
            // inside a larger expression does not match.
            Expression? finalUse = consumer switch
            {
                VariableDeclarationStatement d when d.Variables?.Count == 1 => d.Variables.First().Initializer,
                ExpressionStatement e when e.Expression is AssignmentExpression a &&
                    a.Operator == AssignmentOperatorType.Assign => a.Right,
                _ => null
            };
            if (finalUse is not IdentifierExpression useIdentifier || useIdentifier.Identifier != targetVariable.Name)
                continue;
            useIdentifier.ReplaceWith(sourceVariable.Initializer.Detach());
            sourceDeclaration.Remove();
            targetDeclaration.Remove();
            statements[index + 2].Remove();
            // Adding 3 here and 1 from the loop resumes the scan after the consumer.
            index += 3;
        }
    }
    }

    /// <summary>
    /// A variable with no IL variable behind it also counts as generated, because a null result
    /// compares unequal to false.
    /// </summary>
    internal static bool IsGenerated(VariableInitializer variable) =>
        variable.GetILVariable()?.HasGeneratedName != false;

    /// <summary>
    /// Counts as a write: the left side of any assignment, including compound ones, any increment
    /// or decrement, or an operand wrapped in a ref, out or in direction expression.
    /// </summary>
    private static bool IsWritten(IdentifierExpression use) =>
        use.Parent is AssignmentExpression { Left: var left } && left == use ||
        (use.Parent is UnaryOperatorExpression u && u.Operator is
            UnaryOperatorType.Increment or UnaryOperatorType.Decrement or
            UnaryOperatorType.PostIncrement or UnaryOperatorType.PostDecrement) ||
        use.Parent is DirectionExpression;
    /// <summary>No calls (other than a label lookup with constant arguments), assignments, or object
    /// creation in the expression. Conservative: whatever node kind isn't listed here counts as impure, so
    /// it never gets copied or fused.</summary>
    internal static bool IsPure(Expression e) => e switch
    {
        IdentifierExpression or PrimitiveExpression or ThisReferenceExpression or
            BaseReferenceExpression or NullReferenceExpression or TypeReferenceExpression => true,
        MemberReferenceExpression m => IsPure(m.Target),
        InvocationExpression c => IsStatic(c, "LabelHelper", "GetLabel") && c.Arguments.All(a => a is PrimitiveExpression),
        CastExpression c => IsPure(c.Expression),
        ParenthesizedExpression p => IsPure(p.Expression),
        _ => false
    };

    /// <summary>Root variables read by an expression.</summary>
    private static IEnumerable<string> Roots(Expression e) =>
        e.DescendantsAndSelf.OfType<IdentifierExpression>().Select(i => i.Identifier);

    /// <summary>
    /// True when an assignment at or after the given node targets this.Name or base.Name, or when
    /// an assignment anywhere in body targets a bare identifier of that name. The cast throws if
    /// member is not a member reference.
    /// </summary>
    private static bool IsMemberAssignedAfter(BlockStatement body, Expression member, AstNode after)
    {
        var name = ((MemberReferenceExpression)member).MemberName;
        return body.Descendants.OfType<AssignmentExpression>().Any(a =>
            (a.StartLocation >= after.StartLocation && a.Left is MemberReferenceExpression ml &&
             (ml.Target is ThisReferenceExpression or BaseReferenceExpression) && ml.MemberName == name)
            || (a.Left is IdentifierExpression li && li.Identifier == name));
    }

    /// <summary>
    /// Compares start locations, so any write in body that begins at or after the node's start
    /// counts, including writes in other blocks.
    /// </summary>
    private static bool IsAssignedAfter(BlockStatement body, string name, AstNode after) =>
        body.Descendants.OfType<IdentifierExpression>().Any(i =>
            i.Identifier == name && IsWritten(i) && i.StartLocation >= after.StartLocation);

    /// <summary>Plain field or index name behind an id expression.</summary>
    internal static string IdName(Expression id)
    {
        // A Fieldname2id or Indexname2id call, with the name matched case-insensitively, whose
        // last argument is a string literal yields that literal directly.
        if (Unwrap(id) is InvocationExpression call && call.Target is MemberReferenceExpression callTarget &&
            (callTarget.MemberName.Equals("Fieldname2id", StringComparison.OrdinalIgnoreCase) ||
             callTarget.MemberName.Equals("Indexname2id", StringComparison.OrdinalIgnoreCase)) &&
            call.Arguments.LastOrDefault() is PrimitiveExpression { Value: string literal })
        {
            return literal;
        }
        var unwrapped = Unwrap(id);
        string name = unwrapped switch
        {
            MemberReferenceExpression m => m.MemberName,
            IdentifierExpression i => i.Identifier,
            _ => unwrapped.ToString()
        };
        // Otherwise at most one prefix, __k_ or _k_, is stripped, and then _ID and _Idx are each
        // removed in that order if present, all case-sensitively. For example, __k_Amount_ID
        // becomes Amount_ID and then Amount.
        if (name.StartsWith("__k_", StringComparison.Ordinal))
            name = name.Substring(4);
        else if (name.StartsWith("_k_", StringComparison.Ordinal))
            name = name.Substring(3);
        if (name.EndsWith("_ID", StringComparison.Ordinal))
            name = name[..^3];
        if (name.EndsWith("_Idx", StringComparison.Ordinal))
            name = name[..^4];
        return name;
    }
}
