using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>Structured-control-flow reconstruction: undo the loop lowering the D365 compiler
/// performs so the output reads like the X++ that produced it.</summary>
public static partial class XppReconstructor {

    /// <summary>Removes discard assignments of pure values ("_ = value"), then turns a
    /// "while (true)" loop that opens with an "if" on a "NextRec" call back into a "while" on
    /// that call. The statements after the test move behind the rebuilt loop; each break in the
    /// test's body either drops a repeated copy of those statements or, when it follows the
    /// assignment of the value returned after the loop, becomes a return of that value.</summary>
    private static void WhileTrueLoops(BlockStatement body) {
        // A discard assignment of a pure value has no effect.
        foreach (var statement in body.Descendants.OfType<ExpressionStatement>().ToList()) {
            if (statement.Expression is AssignmentExpression {
                Left: IdentifierExpression { Identifier: "_" },
                Right: var value
            } && IsPure(value)) {
                statement.Remove();
            }
        }
        foreach (var loop in body.Descendants.OfType<WhileStatement>().ToList()) {
            if (loop.Condition is not PrimitiveExpression { Value: true }) continue;
            if (loop.EmbeddedStatement is not BlockStatement loopBody) continue;
            if (loop.Parent is not BlockStatement parent) continue;
            if (loopBody.Statements.FirstOrDefault() is not IfElseStatement test ||
                test.FalseStatement != null) continue;
            if (test.TrueStatement is not BlockStatement testBody) continue;
            // The NextRec call may sit anywhere inside the condition, for example under a negation
            // or a comparison.
            if (!test.Condition.DescendantsAndSelf.OfType<MemberReferenceExpression>()
                    .Any(m => m.MemberName == "NextRec")) continue;
            if (testBody.Statements.LastOrDefault() is not ContinueStatement ||
                loopBody.Statements.LastOrDefault() is not BreakStatement) continue;
            // The tail is everything between the opening if and the final break. It is the code
            // that runs once the cursor walk ends.
            var tail = loopBody.Statements.Skip(1).SkipLast(1).ToList();
            var exitReturn = ExitReturn(loop);
            var exitName = exitReturn?.Expression is IdentifierExpression identifier ? identifier.Identifier : null;
            // Only breaks that leave this loop count as exits. A break bound to a nested loop or
            // switch inside the test's body belongs to that construct, so it is skipped.
            var exits = testBody.Descendants.OfType<BreakStatement>().Where(b =>
                !b.Ancestors.TakeWhile(a => a != testBody).Any(a => a is WhileStatement or DoWhileStatement
                    or ForStatement or ForeachStatement or SwitchStatement)).ToList();
            // A break preceded by a copy of the loop's tail drops that copy; any other break
            // must follow an assignment to the value returned after the loop.
            var fixes = new List<Action>();
            foreach (var exit in exits) {
                // With an empty tail, Preceding returns an empty list, which always matches. Every
                // exit then simply loses its break.
                var before = Preceding(exit, tail.Count);
                if (before != null &&
                    before.Select(b => b.ToString()).SequenceEqual(tail.Select(a => a.ToString()))) {
                    fixes.Add(() => before.ForEach(b => b.Remove()));
                    continue;
                }
                // The exit returns the store the cursor walk feeds: a break paired with the
                // store's assignment becomes a return of it.
                if (exitName == null || exit.PrevSibling is not ExpressionStatement stored ||
                    stored.Expression is not AssignmentExpression
                        { Operator: AssignmentOperatorType.Assign } assignment ||
                    assignment.Left is not IdentifierExpression { Identifier: var name } || name != exitName) {
                    // One unmatched break abandons the whole rewrite of this loop. The fixes are
                    // only collected until now, so the tree is still untouched when we give up.
                    fixes = null;
                    break;
                }
                fixes.Add(() => {
                    stored.ReplaceWith(new ReturnStatement(assignment.Right.Detach()));
                    exit.Remove();
                });
            }
            if (fixes != null) {
                fixes.ForEach(step => step());
                // This removes the continue that closed the test's body. In a plain while loop it
                // is redundant.
                testBody.Statements.Last().Remove();
                var replacement = new WhileStatement(test.Condition.Detach(), testBody.Detach());
                loop.ReplaceWith(replacement);
                Statement after = replacement;
                // The tail is re-inserted one statement after another behind the new loop, so its
                // original order is kept.
                foreach (var statement in tail) {
                    statement.Remove();
                    parent.Statements.InsertAfter(after, statement);
                    after = statement;
                }
            }
        }
    }

    /// <summary>
    /// Finds the return that runs right after the statement. When the statement is last in its
    /// block, the search climbs out through enclosing blocks and if statements. Any other enclosing
    /// construct, or a following non-return statement, yields null.
    /// </summary>
    private static ReturnStatement? ExitReturn(Statement statement) {
        AstNode node = statement;
        while (true) {
            if (node.NextSibling is ReturnStatement found) return found;
            if (node.NextSibling != null || node.Parent is not BlockStatement) break;
            var outer = node.Parent.Parent;
            if (outer is not (IfElseStatement or BlockStatement)) break;
            node = outer is IfElseStatement inner ? inner : node.Parent;
        }
        return null;
    }

    /// <summary>
    /// Returns exactly the count statements directly before the given one, in source order. Returns
    /// null if fewer exist.
    /// </summary>
    private static List<Statement>? Preceding(Statement statement, int count) {
        var preceding = new List<Statement>();
        AstNode current = statement.PrevSibling;
        while (current is Statement previous && preceding.Count < count) {
            preceding.Insert(0, previous);
            current = current.PrevSibling;
        }
        return preceding.Count == count ? preceding : null;
    }

    /// <summary>Compilers lower a condition used as a value into a boolean temporary assigned
    /// in both branches of an if/else; the temporary exists only in the lowering, so its single
    /// read is replaced by the equivalent boolean expression and the if/else and declaration
    /// go away.</summary>
    private static void BooleanTemporaries(BlockStatement body) {
        foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList()) {
            // Only a generated, uninitialized int or bool temporary qualifies.
            if (declaration.Parent is not BlockStatement parent ||
                declaration.Variables.Count != 1 ||
                declaration.Variables.First() is not { Initializer: null } variable ||
                !IsGenerated(variable) ||
                declaration.Type is not PrimitiveType { Keyword: "int" or "bool" }) continue;
            var name = variable.Name;
            // The first statement after the declaration that mentions the temporary must be the
            // if/else that assigns it.
            var ifElse = parent.Statements
                .SkipWhile(s => s != declaration).Skip(1)
                .FirstOrDefault(s => s.DescendantsAndSelf.OfType<IdentifierExpression>()
                    .Any(i => i.Identifier == name)) as IfElseStatement;
            if (ifElse is not { FalseStatement: { } fallback }) continue;
            var whenTrue = Assigned(ifElse.TrueStatement, name);
            var whenFalse = Assigned(fallback, name);
            if (whenTrue is null || whenFalse is null) continue;
            if (ifElse.NextSibling is not Statement consumer) continue;
            // A lowering, not the source the compiler started from: the temporary flows
            // straight into the one statement after the test.
            var uses = parent.Descendants.OfType<IdentifierExpression>()
                .Where(i => i.Identifier == name).ToList();
            var reads = uses.Where(u => !IsWritten(u)).ToList();
            // Exactly three mentions are expected: the assignments in the two branches and the
            // single read in the following statement. Anything else means the temporary is a real
            // variable.
            if (uses.Count != 3 || reads.Count != 1 ||
                !consumer.Descendants.Contains(reads[0])) continue;
            var onTrue = AsBoolean(whenTrue);
            var onFalse = AsBoolean(whenFalse);
            if (onTrue is null || onFalse is null) continue;
            var test = ifElse.Condition.Detach();
            // A literal on one side turns into a short-circuit operator. For example, "if (c) t =
            // false; else t = f;" becomes "!c && f", and "t = true" becomes "c || f".
            Expression value = (onTrue, onFalse) switch {
                ({ } t, { } f) when IsFalseLiteral(t) => new BinaryOperatorExpression(ControlFlow.Negate(test), BinaryOperatorType.ConditionalAnd, f),
                ({ } t, { } f) when IsTrueLiteral(t) => new BinaryOperatorExpression(test, BinaryOperatorType.ConditionalOr, f),
                ({ } t, { } f) when IsFalseLiteral(f) => new BinaryOperatorExpression(test, BinaryOperatorType.ConditionalAnd, t),
                ({ } t, { } f) when IsTrueLiteral(f) => new BinaryOperatorExpression(ControlFlow.Negate(test), BinaryOperatorType.ConditionalOr, t),
                ({ } t, { } f) => new ConditionalExpression(test, t, f),
            };
            var use = reads[0];
            // "temp == 0" / "temp != 0" collapses to the expression or its negation,
            // whichever polarity the source had.
            if (use.Parent is BinaryOperatorExpression compare &&
                compare.Right is PrimitiveExpression { Value: 0 } && compare.Left == use) {
                // "temp == 0" is true when the value is false, so it takes the negation. "temp !=
                // 0" keeps the value as it is.
                compare.ReplaceWith(
                    compare.Operator == BinaryOperatorType.Equality ? ControlFlow.Negate(value) : value);
            } else {
                use.ReplaceWith(value);
            }
            ifElse.Remove();
            declaration.Remove();
        }
    }

    private static Expression? Assigned(Statement branch, string name) {
        // A branch qualifies only if it is a single statement or a block holding exactly one
        // statement. A block with more statements yields null.
        var statement = (branch as BlockStatement)?.Statements is { Count: 1 } ? branch is BlockStatement block ? block.Statements.First() : null : branch;
        if (statement is ExpressionStatement { Expression: AssignmentExpression { Left: IdentifierExpression { Identifier: var target }, Operator: AssignmentOperatorType.Assign } assignment } && target == name) return assignment.Right;
        return null;
    }

    /// <summary>
    /// The int temporaries hold 0 or 1, so these map to false and true. "c ? 1 : 0" reduces to c
    /// itself. Any other value stops the fold.
    /// </summary>
    private static Expression? AsBoolean(Expression value) => value switch {
        PrimitiveExpression { Value: 0 } or PrimitiveExpression { Value: false } => new PrimitiveExpression(false),
        PrimitiveExpression { Value: 1 } or PrimitiveExpression { Value: true } => new PrimitiveExpression(true),
        ConditionalExpression { TrueExpression: PrimitiveExpression { Value: 1 }, FalseExpression: PrimitiveExpression { Value: 0 } } c => c.Condition.Clone(),
        ParenthesizedExpression p => AsBoolean(p.Expression),
        _ => null,
    };

    /// <summary>
    /// Only the bool literal false matches. An int 0 has already been turned into a bool by
    /// AsBoolean.
    /// </summary>
    private static bool IsFalseLiteral(Expression e) => e is PrimitiveExpression { Value: bool value } && !value;
}
