using System.Collections.Concurrent;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>AST passes that turn a decompiled method into X++ source text.</summary>
public static partial class XppReconstructor {
    internal const string SelectMarker = "__xpp_select";
    internal const string ContainerMarker = "__xpp_container";

    /// <summary>
    /// Each optional argument turns on only the passes that need it, and enums falls back to
    /// EnumIndex.Empty wherever it is used; the result is the printed method with outer whitespace
    /// trimmed.
    /// </summary>
    public static string Method(MethodDeclaration method, string declaringType,
        IReadOnlyDictionary<string, Expression>? defaults = null,
        Modifiers? access = null, EnumIndex? enums = null, IReadOnlyList<LocalFunction>? locals = null,
        IReadOnlyDictionary<int, string>? localNames = null, MetadataMethod? declared = null,
        // Class-level declaration text, read by the macro, form-string and local-type passes.
        string? classDeclaration = null,
        MetadataCatalog? catalog = null,
        IReadOnlyList<(int Offset, int Line)>? lines = null) {
        // PdbNames runs here on the raw body and again at the end, so names also reach
        // declarations that the passes in between produced or reshaped.
        if (localNames is not null && method.Body is { } pdbBody)
            PdbNames(method, pdbBody, localNames);
        if (locals is { Count: > 0 })
            LocalFunctions(method, declaringType, locals, enums ?? EnumIndex.Empty);
        Rewrite(method, declaringType, defaults, enums ?? EnumIndex.Empty, lines);
        method.Body ??= new BlockStatement();
        if (access is { } modifiers)
            method.Modifiers = method.Modifiers & ~(Modifiers.Public | Modifiers.Protected | Modifiers.Internal | Modifiers.Private) | modifiers;
        if (declared is not null)
            Declared(method, declared);
        if (classDeclaration is not null && method.Body is { } body)
            Macros(body, classDeclaration, catalog);
        if (method.Body is { } synthesized)
            RetryMacros(synthesized, classDeclaration);
        if (method.Body is { } forms) {
            // The declared attributes are joined one per line, and leading backticks are trimmed
            // from the method name before it is passed on.
            FormStrings(forms, string.Join('\n', declared?.Attributes ?? []), classDeclaration, catalog, declaringType, method.Name.TrimStart('`'));
            EntityDataSourceStrings(forms, string.Join('\n', declared?.Attributes ?? []), classDeclaration, catalog, declaringType);
        }
        if (catalog is not null && method.Body is { } member) {
            LocalTypes(method, member, catalog, enums ?? EnumIndex.Empty, declaringType, classDeclaration);
            CallStrings(member, catalog, enums ?? EnumIndex.Empty, declaringType, method.Name.TrimStart('`'));
            TableCaseLabels(member, catalog);
            ElementNameStrings(member, catalog);
        }
        if (method.Body is { } expr) {
            VarControls(expr);
            DeclarationOrder(expr);
            if (localNames is not null)
                PdbNames(method, expr, localNames);
        }
        // Adds parentheses around subexpressions for readability; BareTernaries must run after it
        // to take back the ones around conditionals that X++ output doesn't need.
        new InsertParenthesesVisitor { InsertParenthesesForReadability = true }.VisitMethodDeclaration(method);
        BareTernaries(method);
        using var sw = new StringWriter();
        method.AcceptVisitor(new XppOutputVisitor(sw));
        return sw.ToString().Trim();
    }

    /// <summary>A single-variable declaration typed as the `Form…Control` its `as` cast names becomes `var` when the cast's innermost receiver is another local of the body (other than `element`).</summary>
    static void VarControls(BlockStatement body) {
        // Names of every variable declared anywhere in the body, except those whose initializer is
        // an `as` cast of a bare identifier.
        HashSet<string> fields = body.Descendants.OfType<VariableDeclarationStatement>().SelectMany(d => d.Variables)
            .Where(v => v.Initializer is not AsExpression { Expression: IdentifierExpression }).Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
        foreach (VariableDeclarationStatement decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList()) {
            // Matches, for example, `FormStringControl c = ctrl.control(1) as FormStringControl;`,
            // where the declared type and the cast type are the same Form…Control name.
            if (decl.Variables.Count == 1 && decl.Variables.First().Initializer is AsExpression { Type: { } from } as_ && TypeName(from) is { } proxy
                && proxy.StartsWith("Form", StringComparison.Ordinal) && proxy.EndsWith("Control", StringComparison.Ordinal)
                && string.Equals(TypeName(decl.Type), proxy, StringComparison.Ordinal)) {
                Expression source = as_.Expression;
                // Walks down through call targets, member receivers and parentheses, so `a.b().c`
                // ends at `a`.
                while (source is InvocationExpression { Target: { } } or MemberReferenceExpression { Target: { } } or ParenthesizedExpression { Expression: { } })
                    source = source is InvocationExpression i ? i.Target : source is MemberReferenceExpression m ? m.Target : ((ParenthesizedExpression)source).Expression;
                // The receiver must be one of the collected names, and `element` is excluded
                // whatever its case.
                if (source is IdentifierExpression { Identifier: { } temp } && fields.Contains(temp) && !temp.Equals("element", StringComparison.OrdinalIgnoreCase))
                    decl.Type = new SimpleType("var");
            }
        }
    }

    /// <summary>Orders the run of declarations opening the body by each one's <see cref="LocalIndex"/>, provided every one has a key, the declarations whose initializers call keep their relative order, and no initializer would then name a run local declared after it.</summary>
    static void DeclarationOrder(BlockStatement body) {
        // Only the leading run counts; the first statement that is not a declaration ends it.
        var declarations = body.Statements.TakeWhile(s => s is VariableDeclarationStatement).Cast<VariableDeclarationStatement>().ToList();
        // If fewer than two declarations lead the body or any one lacks an index, the body stays
        // as it is.
        if (declarations.Count < 2 || declarations.Any(d => LocalIndex(d) is null)) return;
        var ordered = declarations.OrderBy(d => LocalIndex(d)).ToList();
        bool Calls(VariableDeclarationStatement d) => d.Variables.Any(v => v.Initializer?.DescendantsAndSelf.OfType<InvocationExpression>().Any() == true);
        // Nothing moves when the order is already sorted, or when sorting would change the order
        // in which call-bearing initializers run.
        if (ordered.SequenceEqual(declarations) || !ordered.Where(Calls).SequenceEqual(declarations.Where(Calls))) return;
        var locals = declarations.SelectMany(d => d.Variables).Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
        var declared = new HashSet<string>(StringComparer.Ordinal);
        // No initializer may name a run local that the new order declares after it.
        foreach (VariableDeclarationStatement d in ordered) {
            // For example, if `int a = b;` sorts ahead of `int b = 0;`, the loop returns and the
            // original order is kept.
            if (d.Variables.Where(v => v.Initializer is not null)
                    .SelectMany(v => v.Initializer!.DescendantsAndSelf.OfType<IdentifierExpression>())
                    .Select(i => i.Identifier).Any(r => locals.Contains(r) && !declared.Contains(r))) return;
            declared.UnionWith(d.Variables.Select(v => v.Name));
        }
        // All of the run is removed first, and each declaration is then inserted before the same
        // first remaining statement, which leaves them in sorted order; a body made only of
        // declarations gets them appended.
        foreach (VariableDeclarationStatement d in declarations) d.Remove();
        Statement? first = body.Statements.FirstOrDefault();
        foreach (VariableDeclarationStatement d in ordered) {
            if (first is null) body.Statements.Add(d); else body.Statements.InsertBefore(first, d);
        }
    }

    /// <summary>Drops parentheses a conditional doesn't need: around its operands (unless an operand is itself a conditional or an assignment), and around the conditional itself where it is a whole statement, a return value, an initializer, an assignment's right side or a call or constructor argument.</summary>
    static void BareTernaries(AstNode method) {
        // The list is copied first because nodes are replaced while looping.
        foreach (ConditionalExpression conditional in method.Descendants.OfType<ConditionalExpression>().ToList()) {
            foreach (Expression part in new[] { conditional.Condition, conditional.TrueExpression, conditional.FalseExpression })
                if (part is ParenthesizedExpression { Expression: { } inner } operand && inner is not ConditionalExpression and not AssignmentExpression)
                    operand.ReplaceWith(inner.Detach());
            // The conditional loses its own parentheses only in the listed positions; elsewhere,
            // such as inside a binary operator, they stay.
            if (conditional.Parent is ParenthesizedExpression paren
                && (paren.Parent is ReturnStatement or VariableInitializer or ExpressionStatement
                    || paren.Parent is AssignmentExpression assignment && assignment.Right == paren
                    || paren.Parent is InvocationExpression invocation && invocation.Arguments.Contains(paren)
                    || paren.Parent is ObjectCreateExpression creation && creation.Arguments.Contains(paren)))
                paren.ReplaceWith(conditional.Detach());
        }
    }

    /// <summary>Applies the declared X++ signature: access and static/abstract modifiers, final/display/edit return prefix, parameter types and defaults, and attributes.</summary>
    static void Declared(MethodDeclaration method, MetadataMethod declared) {
        // Any visibility not listed, including a plain public one, maps to Public.
        Modifiers visibility = declared.Visibility switch {
            XppVisibility.Private => Modifiers.Private,
            XppVisibility.Protected => Modifiers.Protected,
            XppVisibility.Internal => Modifiers.Internal,
            XppVisibility.ProtectedInternal => Modifiers.Protected | Modifiers.Internal,
            _ => Modifiers.Public,
        };
        // Replaces every modifier flag, including any access applied earlier from the access
        // argument.
        method.Modifiers = visibility | (declared.IsStatic ? Modifiers.Static : Modifiers.None) | (declared.IsAbstract ? Modifiers.Abstract : Modifiers.None);
        // Display wins over edit, so final with edit gives "final edit " and final with display
        // gives "final display ".
        string prefix = (declared.IsFinal ? "final " : string.Empty) + (declared.IsDisplay ? "display " : declared.IsEdit ? "edit " : string.Empty);
        // One entry per distinct returned identifier, plus null for returns of any other
        // expression, so returning `x` in one place and `0` in another gives two entries and skips
        // the retyping.
        List<string?> returned = method.Body?.Descendants.OfType<ReturnStatement>()
            .Select(r => r.Expression is IdentifierExpression { Identifier: var name } ? name : null).Distinct().ToList() ?? [];
        // A single returned local typed like the method's return type takes the declared extended data type.
        if (declared.ReturnsExtendedDataType && returned.Count == 1 && returned[0] is { } variable) {
            List<VariableDeclarationStatement> matches = method.Body!.Descendants.OfType<VariableDeclarationStatement>()
                .Where(d => d.Variables.Count == 1 && d.Variables.First().Name == variable).ToList();
            // The local is compared with the C# return type before that type is replaced below,
            // and it is retyped only when exactly one single-variable declaration has that name.
            if (matches.Count == 1 && matches[0].Type.ToString() == method.ReturnType.ToString())
                matches[0].Type = Declared(declared.ReturnType);
        }
        method.ReturnType = Declared(prefix + declared.ReturnType);
        List<ParameterDeclaration> parameters = method.Parameters.ToList();
        if (parameters.Count == declared.Parameters.Count) {
            for (int i = 0; i < parameters.Count; i++) {
                parameters[i].Type = Declared(declared.Parameters[i].Type);
                // The default text becomes an identifier so it prints unchanged, and a parameter
                // with no declared default loses any default it had.
                parameters[i].DefaultExpression = declared.Parameters[i].DefaultValue is { } value ? new IdentifierExpression(value) : null;
            }
        }
        // Existing attributes are always removed; a section is added back only when the
        // declaration lists any.
        method.Attributes.Clear();
        if (declared.Attributes.Count > 0) {
            var section = new AttributeSection();
            foreach (string attribute in declared.Attributes)
                section.Attributes.Add(new ICSharpCode.Decompiler.CSharp.Syntax.Attribute { Type = new SimpleType(attribute) });
            method.Attributes.Add(section);
        }
    }

    /// <summary>A type written as declared, marked so the output prints it verbatim.</summary>
    static SimpleType Declared(string type) {
        // The whole text, possibly including prefixes such as "final display ", is held as one
        // type name.
        var declaredType = new SimpleType(type);
        declaredType.AddAnnotation(DeclaredType.Instance);
        return declaredType;
    }
}
