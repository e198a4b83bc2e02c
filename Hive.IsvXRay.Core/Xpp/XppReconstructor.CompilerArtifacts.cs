using System;
using System.Linq;

using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Lifts compiler artifacts in decompiled X++ back to X++ source shape:
/// breaks left over from retry loops in catch handlers, CoCHelper next
/// calls, prePostPropagation glue, mapTable assignments and null-cursor
/// buffers.
/// </summary>
public static partial class XppReconstructor
{
    /// <summary>
    /// Removes a break that merely leaves the retry loop the try/catch was
    /// compiled out of: an iteration that reached it terminates that
    /// iteration, so everything below is skipped either way. A break inside
    /// a nested loop or switch belongs to that statement and stays.
    /// </summary>
    private static void LeaveRetryLoop(BlockStatement handler)
    {
        bool removed;
        do
        {
            // Whole scans repeat until one pass removes no break.
            removed = false;
            foreach (BreakStatement br in handler.Descendants.OfType<BreakStatement>().ToList())
            {
                // Only the ancestors below the handler are checked, so a loop enclosing the whole
                // try/catch does not protect a break.
                if (br.Ancestors.TakeWhile(a => a != handler).Any(a =>
                        a is WhileStatement or DoWhileStatement or ForStatement or ForeachStatement or SwitchStatement))
                {
                    continue;
                }

                // Breaks that pass this test may still follow one another; LeadsToEnd accepts
                // trailing breaks because those are removed as well.
                if (LeadsToEnd(br, handler))
                {
                    br.Remove();
                    removed = true;
                }
            }
        }
        while (removed);
    }

    /// <summary>
    /// True if nothing but breaks follows the statement up to the handler's
    /// end, climbing only through blocks and if-branches in between.
    /// </summary>
    private static bool LeadsToEnd(Statement statement, BlockStatement handler)
    {
        AstNode node = statement;
        while (true)
        {
            // Any following sibling other than a break could still run after this point, so the
            // statement does not lead to the end.
            for (AstNode sibling = node.NextSibling; sibling != null; sibling = sibling.NextSibling)
            {
                if (sibling is not BreakStatement)
                {
                    return false;
                }
            }

            // Reaching a direct child of the handler with only breaks behind it means control
            // falls off the handler's end.
            if (node.Parent == handler)
            {
                return true;
            }

            // A block that is an if branch climbs to the if itself, so the if's own followers are
            // checked next. For example, in handler { if (c) { x(); break; } } the break climbs to
            // the if, which has no followers and sits in the handler, so the result is true.
            node = node.Parent is BlockStatement block && block.Parent is IfElseStatement ifElse
                ? ifElse
                : node.Parent;

            // Any other enclosing statement, such as a try or a lambda body, stops the climb, and
            // the break is kept.
            if (node is not (IfElseStatement or BlockStatement))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// An if statement whose condition tests an X++ delegate field belongs
    /// to the prePostPropagation artifact, which no source could ever
    /// contain at this level.
    /// </summary>
    private static void RemovePrePostGlue(BlockStatement body)
    {
        // A condition matches when any sub-expression, including the condition itself, names a
        // delegate field, and the whole if, branches included, is removed.
        foreach (var glue in body.Descendants.OfType<IfElseStatement>().ToList())
        {
            if (glue.Parent != null &&
                glue.Condition.DescendantsAndSelf.OfType<Expression>().Any(IsDelegateField))
            {
                glue.Remove();
            }
        }
    }

    private static bool IsDelegateField(Expression e)
    {
        // Only plain identifiers and member accesses carry a name; every other expression yields
        // null and is rejected.
        string? name = e switch
        {
            IdentifierExpression id => id.Identifier,
            MemberReferenceExpression mr => mr.MemberName,
            _ => null,
        };

        // A name such as $Foo_PostDelegate matches: it needs a leading '$' and one of the two
        // suffixes, compared ordinally.
        return name is not null &&
            name.StartsWith('$') &&
            (name.EndsWith("_PreDelegate", StringComparison.Ordinal) ||
             name.EndsWith("_PostDelegate", StringComparison.Ordinal));
    }

    /// <summary>
    /// Removes what no X++ source can contain: a goto directly followed by
    /// its own label, labels no goto targets (together with the unreachable
    /// statements after one that follows a jump), and empty statements.
    /// </summary>
    internal static void CleanJumps(BlockStatement body)
    {
        bool changed;
        do
        {
            changed = false;
            // After any single change the scan starts over from the first block, because the
            // snapshot taken in the statements list is stale once a node is removed.
            foreach (BlockStatement block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
            {
                var statements = block.Statements.ToList();
                for (int i = 0; i < statements.Count && !changed; i++)
                {
                    // A jump straight to the next statement does nothing, so only the goto goes
                    // here; the label left behind is removed on a later scan if nothing else
                    // targets it.
                    if (statements[i] is GotoStatement jump &&
                        i + 1 < statements.Count &&
                        statements[i + 1] is LabelStatement label &&
                        label.Label == jump.Label)
                    {
                        jump.Remove();
                        changed = true;
                    }
                    else if (statements[i] is LabelStatement untargeted &&
                        !body.Descendants.OfType<GotoStatement>().Any(g => g.Label == untargeted.Label))
                    {
                        // After a return, goto or throw, the statements up to the next label can
                        // only be reached through a label. For example, return; L: a(); b(); M:
                        // c(); with L untargeted drops L, a() and b() and keeps M.
                        bool terminated = i > 0 &&
                            statements[i - 1] is (ReturnStatement or GotoStatement or ThrowStatement);
                        untargeted.Remove();
                        for (int j = i + 1; terminated && j < statements.Count && statements[j] is not LabelStatement; j++)
                        {
                            statements[j].Remove();
                        }

                        changed = true;
                    }
                    else if (statements[i] is EmptyStatement)
                    {
                        statements[i].Remove();
                        changed = true;
                    }
                }

                // Leaves the block loop so that the do-while restarts the full scan.
                if (changed)
                {
                    break;
                }
            }
        }
        while (changed);
    }

    /// <summary>
    /// Replaces a static call on a type whose name ends in CoCHelper, to a member starting with a
    /// backquote, with a plain call to that member name without the backquote. The call is marked
    /// with the NextCall annotation.
    /// </summary>
    private static void NextCalls(BlockStatement body, int parameterCount)
    {
        foreach (var call in body.Descendants.OfType<InvocationExpression>().ToList())
        {
            if (call.Target is not MemberReferenceExpression tramp ||
                tramp.Target is not TypeReferenceExpression helper ||
                !TypeName(helper.Type).EndsWith("CoCHelper", StringComparison.Ordinal) ||
                !tramp.MemberName.StartsWith('`'))
            {
                continue;
            }

            // The first argument is dropped. The others are detached so they can be moved into the
            // new call.
            var arguments = call.Arguments.Skip(1).Select(a => a.Detach()).ToList();
            if (arguments.Count > parameterCount &&

                // Surplus arguments that are all Boolean literals are
                // defaults and are dropped.
                arguments.Skip(parameterCount).All(a => a is PrimitiveExpression { Value: bool } ||
                    a is NamedArgumentExpression { Expression: PrimitiveExpression { Value: bool } }))
            {
                // With parameterCount 2, the arguments (a, b, true, false) become (a, b). If any
                // surplus argument is not a Boolean literal, every argument is kept.
                arguments.RemoveRange(parameterCount, arguments.Count - parameterCount);
            }

            var dispatched = new InvocationExpression(
                new IdentifierExpression(tramp.MemberName.TrimStart('`')), arguments);
            dispatched.AddAnnotation(NextCall.Instance);
            call.ReplaceWith(dispatched);
        }
    }

    /// <summary>
    /// Collapses an if/else whose condition uses typeof and whose true branch calls GetMapTable
    /// into a direct assignment of the map value to the table variable.
    /// </summary>
    private static void MapTableAssignments(BlockStatement body)
    {
        foreach (var guard in body.Descendants.OfType<IfElseStatement>().ToList())
        {
            if (guard.Parent is not BlockStatement || guard.FalseStatement == null ||
                !guard.Condition.Descendants.OfType<TypeOfExpression>().Any())
            {
                continue;
            }

            if (guard.TrueStatement.Descendants.OfType<MemberReferenceExpression>()
                .All(m => m.MemberName != "GetMapTable"))
            {
                continue;
            }

            // The first assignment in the true branch names the table variable, and the receiver
            // of GetMapTable names the map.
            var assignTable = guard.TrueStatement.Descendants.OfType<AssignmentExpression>().FirstOrDefault();
            var tableCall = guard.TrueStatement.Descendants.OfType<MemberReferenceExpression>()
                .First(m => m.MemberName == "GetMapTable");
            Expression mapArg = tableCall.Target;
            // The cast is kept only when the GetMapTable invocation is the direct operand of an
            // 'as' expression.
            AstType? castType = (tableCall.Parent?.Parent as AsExpression)?.Type;

            if (assignTable?.Left is not IdentifierExpression table ||
                Unwrap(mapArg) is not IdentifierExpression map)
            {
                continue;
            }

            Expression right = new IdentifierExpression(map.Identifier);
            VariableDeclarationStatement? mapDecl = FindDeclaration(guard, map.Identifier);
            // A map declared with a non-default initializer is inlined and its declaration
            // removed, so the value moves to where the table is read.
            if (mapDecl != null &&
                mapDecl.Variables.First().Initializer is { } mapInit &&
                !IsDefault(mapInit))
            {
                right = mapInit.Detach();
                mapDecl.Remove();
            }

            if (castType != null)
            {
                right = new AsExpression(right, castType.Clone());
            }

            VariableDeclarationStatement? tableDecl = FindDeclaration(guard, table.Identifier);
            // When the next statement reads the table, the value is put straight into that read
            // and the guard and the table's declaration disappear. Otherwise the guard becomes
            // table = value and only the table declaration's initializer is removed.
            if (guard.NextSibling is VariableDeclarationStatement { Variables.Count: 1 } declare &&
                declare.Variables.First().Initializer is { } init &&
                Unwrap(init) is IdentifierExpression read &&
                read.Identifier == table.Identifier)
            {
                init.ReplaceWith(right);
                tableDecl?.Remove();
                guard.Remove();
            }
            else if (guard.NextSibling is ExpressionStatement { Expression: AssignmentExpression assign } &&
                Unwrap(assign.Right) is IdentifierExpression use &&
                use.Identifier == table.Identifier)
            {
                assign.Right.ReplaceWith(right);
                tableDecl?.Remove();
                guard.Remove();
            }
            else
            {
                guard.ReplaceWith(new ExpressionStatement(
                    new AssignmentExpression(new IdentifierExpression(table.Identifier), right)));
                if (tableDecl is { } d)
                {
                    Expression? dead = d.Variables.First().Initializer;
                    dead?.Remove();
                }
            }
        }
    }

    private static void NullBufferAssignments(BlockStatement body)
    {
        foreach (var acquire in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            // Matches var c = new T(); c.SetNullCursor(); x = c; and rewrites it to x = null;. c
            // must appear exactly twice as an identifier in the body, as the receiver and as the
            // assigned value, and the declared name does not count. A third use would keep the
            // buffer.
            if (acquire.Variables.Count != 1 ||
                acquire.Variables.First().Initializer is not ObjectCreateExpression { Arguments.Count: 0 } ||
                acquire.NextSibling is not ExpressionStatement { Expression: InvocationExpression
                {
                    Target: MemberReferenceExpression { MemberName: "SetNullCursor" } set
                } } setCall ||
                set.Target is not { } receiver ||
                Unwrap(receiver) is not IdentifierExpression cursor ||
                setCall.NextSibling is not ExpressionStatement { Expression: AssignmentExpression
                {
                    Operator: AssignmentOperatorType.Assign,
                    Right: IdentifierExpression source
                } attach } ||
                cursor.Identifier != acquire.Variables.First().Name ||
                source.Identifier != cursor.Identifier ||
                body.Descendants.OfType<IdentifierExpression>().Count(i => i.Identifier == cursor.Identifier) != 2)
            {
                continue;
            }

            // The assignment is rewritten first. Then the SetNullCursor call and the declaration,
            // its only remaining references, are removed.
            attach.Right = new NullReferenceExpression();
            setCall.Remove();
            acquire.Remove();
        }
    }
}
