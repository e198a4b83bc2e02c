using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    /// <summary>
    /// The passes run in the order written, and each one re-queries the tree, so each pass sees the
    /// result of the one before it.
    /// </summary>
    private static void TypeInitializerGuard(BlockStatement body)
    {
        // Unwrap a pure once-guard: if (!__k_xInitialized) { ...; __k_xInitialized = true; } -> ...
        if (body.Statements.Count == 1 &&
            body.Statements.First() is IfElseStatement once && once.FalseStatement is null &&
            once.Condition is UnaryOperatorExpression { Expression: IdentifierExpression { Identifier: { } flagName } } &&
            flagName.StartsWith("__k_", StringComparison.Ordinal) && flagName.EndsWith("Initialized", StringComparison.Ordinal) &&
            once.TrueStatement is BlockStatement guardBody)
        {
            // ToList takes a snapshot because statements are detached while looping; each
            // statement is appended to the body, after the guarding if, and the if is removed
            // afterwards.
            foreach (var statement in guardBody.Statements.ToList())
            {
                statement.Remove();
                // Only a direct assignment to the same flag name is dropped; every other statement
                // in the guard moves out unchanged.
                if (statement is ExpressionStatement { Expression: AssignmentExpression { Left: IdentifierExpression { Identifier: { } assignedName } } } && assignedName == flagName) continue;
                body.Statements.Add(statement);
            }
            once.Remove();
        }
        // SetPrefixGuard: `g = SetPrefixGuard.CreateSetPrefixGuard(...)` with g.PushPrefix(...) calls
        // and a following try/finally that disposes g
        body.Descendants
            .OfType<VariableDeclarationStatement>().ToList()
            .Where(d => d.Variables.Count == 1 &&
                        d.Variables.First().Initializer is InvocationExpression { } sg && IsStatic(sg, "SetPrefixGuard", "CreateSetPrefixGuard"))
            .ToList()
            .ForEach(d =>
            {
                // A guard declaration that is not directly inside a block is left untouched,
                // together with its PushPrefix calls.
                if (d.Parent is not BlockStatement block) return;
                var guard = d.Variables.First().Name;
                // g.PushPrefix(x) -> setPrefix(x)
                body.Descendants.OfType<InvocationExpression>().ToList()
                    .Where(c => c.Target is MemberReferenceExpression { MemberName: "PushPrefix" } m && m.Target is IdentifierExpression { Identifier: { } receiver } && receiver == guard)
                    .ToList()
                    .ForEach(c => c.ReplaceWith(new InvocationExpression(new IdentifierExpression("setPrefix"), c.Arguments.Select(a => a.Detach()).ToList())));
                // try/finally { g.Dispose() } -> unwrap in place, or drop only the finally when catch clauses remain
                var siblingAfterDecl = d.NextSibling;
                while (siblingAfterDecl is VariableDeclarationStatement) siblingAfterDecl = siblingAfterDecl.NextSibling;
                // The try must follow the declaration, possibly after further declarations. Its
                // finally must hold exactly one statement, and that statement must mention the
                // guard variable.
                if (siblingAfterDecl is TryCatchStatement tryStatement && tryStatement.FinallyBlock is { Statements: { Count: 1 } } &&
                    tryStatement.FinallyBlock.Descendants.OfType<IdentifierExpression>().Any(i => i.Identifier == guard))
                {
                    // With catch clauses the try/catch stays and only the finally goes. Otherwise
                    // the try body is moved in front of the try, keeping its order.
                    if (tryStatement.CatchClauses.Count > 0) tryStatement.FinallyBlock = null;
                    else { foreach (var statement in tryStatement.TryBlock.Statements.ToList()) { statement.Remove(); block.Statements.InsertBefore(tryStatement, statement); } tryStatement.Remove(); }
                }
                // The declaration is removed whether or not a matching try/finally was found.
                d.Remove();
            });
        // Synthetic instrumentation flags: `if ($flag$Method_123)` are never Xpp
        body.Descendants.OfType<IfElseStatement>().ToList()
            .Where(i => i.Condition is IdentifierExpression { Identifier: { } x } && x.StartsWith("$flag$", StringComparison.Ordinal))
            .ToList()
            .ForEach(i => i.Remove());
        // Runtime-compiler boilerplate: __InitStaticFields()/__InitMember() calls and
        // ReflectionCallHelper.TrackFormInitializationMethodStarted/Ended are not Xpp source
        body.Descendants.OfType<ExpressionStatement>().ToList()
            .Where(e => e.Expression is InvocationExpression { Target: IdentifierExpression { Identifier: "__InitStaticFields" or "__InitMember" } } ||
                        e.Expression is InvocationExpression i && (IsStatic(i, "ReflectionCallHelper", "TrackFormInitializationMethodStarted") ||
                                                                   IsStatic(i, "ReflectionCallHelper", "TrackFormInitializationMethodEnded")))
            .ToList()
            .ForEach(e => e.Remove());
        // using (ReflectionCallHelper.DisposableInitExtDesignETWEvent(...)) { ... }
        body.Descendants.OfType<UsingStatement>().ToList()
            .Where(u => u.ResourceAcquisition is InvocationExpression i && IsStatic(i, "ReflectionCallHelper", "DisposableInitExtDesignETWEvent"))
            .ToList()
            .ForEach(u =>
            {
                // Only the using goes; the statements it wraps move out in front of it, in order.
                if (u.Parent is not BlockStatement stmts || u.EmbeddedStatement is not BlockStatement inner) { u.ReplaceWith(u.EmbeddedStatement.Detach()); return; }
                // Each wrapped statement is inserted before the using itself, so the original
                // order is kept.
                foreach (var s in inner.Statements.ToList()) { s.Remove(); stmts.Statements.InsertBefore(u, s); } u.Remove();
            });
        // try { ... } finally { } -> ...
        body.Descendants.OfType<TryCatchStatement>().ToList()
            .Where(t => t.Parent is BlockStatement && t.CatchClauses.Count == 0 && t.FinallyBlock is { Statements.Count: 0 })
            .ToList()
            .ForEach(t =>
            {
                // If the parent is not a block, nothing happens.
                if (t.Parent is not BlockStatement stmts) return; foreach (var s in t.TryBlock.Statements.ToList()) { s.Remove(); stmts.Statements.InsertBefore(t, s); } t.Remove();
            });
    }

    /// <summary>
    /// Matches only a parameterless `new T()` whose type name equals the given type's name; an
    /// object with arguments or an initializer list of arguments never matches.
    /// </summary>
    private static bool IsNewOf(Expression e, AstType type) =>
        e is ObjectCreateExpression { Arguments.Count: 0 } o && TypeName(o.Type) == TypeName(type);
    /// <summary>
    /// Treats both `default(...)`/`default` and the `null` literal as a default value.
    /// </summary>
    private static bool IsDefault(Expression e) => e is DefaultValueExpression or NullReferenceExpression;

    // An array filled element by element and passed as the last argument of a call
    // is spread back into that call's argument list
    private static void StrFmtArguments(BlockStatement body)
    {
        // Visits every declaration in the body, including ones inside nested blocks.
        body.Descendants.OfType<VariableDeclarationStatement>().ToList()
            .ForEach(d =>
            {
                // Only a single-variable declaration with a one-dimension `new T[n]` qualifies,
                // where n is an int literal after Unwrap; anything else is skipped.
                if (d.Variables.Count != 1 ||
                    d.Variables.First().Initializer is not ArrayCreateExpression { Arguments.Count: 1 } ac ||
                    Unwrap(ac.Arguments.First()) is not PrimitiveExpression { Value: int len }) return;
                var name = d.Variables.First().Name;
                var values = new Expression[len];
                var setters = new List<Statement>();
                AstNode? next = d.NextSibling;
                // Collects consecutive `name[i] = value;` statements that directly follow the
                // declaration. For example, `var a = new object[2]; a[0] = x; a[1] = y;` gives
                // values [x, y] and two setters. If an index repeats, the later value wins.
                while (next is ExpressionStatement { Expression: AssignmentExpression a } setter &&
                       a.Left is IndexerExpression { Target: IdentifierExpression { Identifier: { } target }, Arguments.Count: 1 } ix &&
                       target == name && Unwrap(ix.Arguments.First()) is PrimitiveExpression { Value: int i } && i < len)
                { values[i] = a.Right; setters.Add(setter); next = next.NextSibling; }
                // Indexer targets are excluded, so this finds the places where the array itself is
                // passed or used within the declaring block.
                var uses = d.Parent!.Descendants.OfType<IdentifierExpression>()
                    .Where(i => i.Identifier == name && i.Parent is not IndexerExpression).ToList();
                // Every slot must have been assigned, and the array must have exactly one such
                // use, or nothing changes.
                if (values.Any(v => v is null) || uses.Count != 1) return;
                if (uses[0].Parent is not InvocationExpression { } inv || inv.Arguments.LastOrDefault() != uses[0]) return;
                var arrayReference = uses[0];
                // The values are inserted in index order before the array argument, which is then
                // removed, so `f(fmt, a)` becomes `f(fmt, x, y)`.
                foreach (var v in values) inv.Arguments.InsertBefore(arrayReference, v.Detach());
                arrayReference.Remove();
                foreach (var s in setters) s.Remove();
                d.Remove();
            });
    }
}
