using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// The pass that fixes the decompiler's compiler-artifact output back into
/// code that reads like the element it came from.
/// </summary>
public static partial class XppReconstructor
{
    internal static void Rewrite(
        MethodDeclaration method,
        string declaringType,
        IReadOnlyDictionary<string, Expression>? defaults,
        EnumIndex enums,
        IReadOnlyList<(int Offset, int Line)>? lines = null)
    {
        // Returned locals are recorded first, against the original line spans, before any later
        // pass reshapes the statements they refer to.
        var body = method.Body;
        if (body is not null)
            ReturnedLocals(body, lines);

        // Runs before the bail-out on a missing body so abstract or external members still get
        // their name, attributes, modifiers and parameters cleaned; body may be null throughout.
        Signature(method, body, declaringType, defaults);
        if (body is null)
            return;

        // Table variables are collected before any rewriting so the declarations restored later
        // still match the original locals.
        var tableVariables = TableVariables(body, enums);
        LocalDataTypes(body);
        RemoveTracing(body);
        RemovePrePostGlue(body);
        CleanJumps(body);
        TryCatchBlocks(body);
        ChangeCompanyBlocks(body, usings: false);
        NextCalls(body, method.Parameters.Count);
        SwitchSubjects(body);
        MapTableAssignments(body);
        MapTableFallbacks(body);
        NullBufferAssignments(body);
        RemoveUnusedLocals(body);
        ReturnVariables(body);
        TableDeclarations(body, tableVariables);
        StrFmtArguments(body);
        ContainerLiterals(body);
        ParamsArguments(body);
        // The formatting and container passes run a second time because inlining temporaries can
        // expose new argument lists and literals that the first run could not see.
        InlineTemporaries(body);
        StrFmtArguments(body);
        ContainerLiterals(body);
        TypeInitializerGuard(body);
        WhileTrueLoops(body);
        // Ahead of the general pass so a logical `and` tested inside a match is
        // not split into an onward jump; the table and field names are still the
        // raw local indexes here.
        SelectBuilder.Run(body, declaringType, enums);
        KernelCalls(body, method.Name ?? string.Empty);
        ExpressionRewriter.Run(body, declaringType, enums);
        InlineParamsArrays(body);
        InlineTemporaries(body);
        // A boolean mid-statement (`bCursorCreated = !bIsFilterExpression;`) still
        // wears its branch form once the value reaches an assignment. Held to the
        // declared types below so a numeric switch subject can never qualify.
        BooleanTemporaries(body);
        // After the expression rewrite, which is what gives a guard a single condition.
        NullCursorGuards(body);
        DefaultInitializers(body, lines, enums);
        QualifyDotNetTypes(body);
        // Jumps are cleaned again because the expression and guard rewrites above can leave new
        // jumps behind before control flow is rebuilt.
        CleanJumps(body);
        ControlFlow.Run(body, lines);
        UnusedSwitchSubjects(body);
        ContainerUnpacks(body);
        RecordConversions(body);
        ReturnAfterSwitch(body);
        RemoveUnusedLocals(body);
        ReturnVariables(body);
        RemoveTrailingReturn(body);
        DeclareBeforeUse(body);
        InlineTemporaries(body);
        UnwrittenContinues(body, lines);
        BooleanReturns(body);
        PositiveTernaries(body);
        KernelDefaults(body);
        ReturnThroughLocals(method, body);
        Increments(body);
        // The early change-company form runs last, after every other pass has settled the body it
        // wraps.
        ChangeCompanyBlocks(body, usings: true);
    }

    /// <summary>
    /// Cleans up the method's name, attributes, modifiers and parameters: default values
    /// become parameter defaults, default-set flags become prmIsDefault calls, and a
    /// leading receiver parameter becomes `this`.
    /// </summary>
    private static void Signature(MethodDeclaration method, BlockStatement? body, string declaringType, IReadOnlyDictionary<string, Expression>? defaults)
    {
        method.Name = method.Name.TrimStart('`');
        // Duplicate attribute types are dropped by their printed name, so the first occurrence
        // wins; each survivor is detached so it can be placed in the single new section.
        var attributes = method.Attributes
            .SelectMany(section => section.Attributes)
            .Where(attribute => attribute.Type is not null)
            .DistinctBy(attribute => attribute.Type.ToString())
            .Select(attribute => attribute.Detach())
            .ToList();

        // Attributes from outside the application's own namespaces keep their full
        // name; the rest are written with their class name and the Attribute suffix
        // dropped, unless the shipped name really ends in it.
        foreach (var attribute in attributes)
        {
            var type = attribute.Type.GetResolveResult()?.Type;
            if (type is not null
                && type.Kind != ICSharpCode.Decompiler.TypeSystem.TypeKind.Unknown
                && type.Namespace is { Length: > 0 } space
                && !space.StartsWith("Dynamics.AX", StringComparison.Ordinal))
            {
                // Any resolved attribute whose namespace does not start with Dynamics.AX is
                // written with its full name.
                attribute.Type = new SimpleType(type.FullName);
                continue;
            }

            // For example, a type named FooAttribute is written Foo; a type named just Attribute,
            // or one in WrittenWithSuffix, keeps its name.
            if (type is not null && type.Name is { Length: > 0 } name)
                attribute.Type = new SimpleType(name.EndsWith("Attribute", StringComparison.Ordinal)
                    && name.Length > "Attribute".Length
                    && !WrittenWithSuffix.Contains(name)
                        ? name[..^"Attribute".Length]
                        : name);
        }

        // All sections are replaced by a single section, or by none when no typed attribute
        // survives.
        method.Attributes.Clear();
        if (attributes.Count > 0)
        {
            var section = new AttributeSection();
            foreach (var attribute in attributes)
                section.Attributes.Add(attribute);
            method.Attributes.Add(section);
        }

        method.Modifiers &= ~(Modifiers.Virtual | Modifiers.Override | Modifiers.New
            | Modifiers.Extern | Modifiers.Unsafe | Modifiers.Async);

        // Recorded defaults first, then the defaults the body assigns itself.
        var defaultValues = new Dictionary<string, Expression>(
            defaults ?? new Dictionary<string, Expression>(),
            StringComparer.Ordinal);
        // Defaults assigned in the body override recorded ones for the same parameter name,
        // because they are written into the dictionary afterwards.
        var ifStatements = (body is null
            ? null
            : body.Descendants.OfType<IfElseStatement>().ToList())
                ?? new List<IfElseStatement>();
        foreach (var statement in ifStatements)
        {
            if (DefaultAssignment(statement) is { } assignment)
            {
                // The @ escape is stripped so the key matches the parameter names, which are
                // trimmed the same way.
                defaultValues[((IdentifierExpression)assignment.Left).Identifier.TrimStart('@')] = assignment.Right.Detach();
                statement.Remove();
            }
        }

        foreach (var parameter in method.Parameters.ToList())
        {
            var name = (parameter.Name ?? string.Empty).TrimStart('@');
            // Flag parameters never take a default; they are removed in the next loop.
            if (defaultValues.TryGetValue(name, out var value) && !name.EndsWith("_IsDefaultSet", StringComparison.Ordinal))
            {
                // A member read off `this` is written as the bare member name.
                parameter.DefaultExpression = value is MemberReferenceExpression { Target: IdentifierExpression { Identifier: "this" } } member
                    ? new IdentifierExpression(member.MemberName)
                    : RewriteExpression(value.Clone(), declaringType);
            }
        }

        // Defaults are applied in the loop above, before this one renames and removes parameters,
        // so the name lookup still finds every original parameter.
        foreach (var parameter in method.Parameters.ToList())
        {
            parameter.Attributes.Clear();
            parameter.Name = (parameter.Name ?? string.Empty).TrimStart('@');
            if (!parameter.Name.EndsWith("_IsDefaultSet", StringComparison.Ordinal))
                continue;

            // The flag parameter goes; each test of it becomes prmIsDefault(parameter).
            var flag = parameter.Name;
            // For example, a flag named custId_IsDefaultSet tests the parameter custId.
            var name = flag[..^"_IsDefaultSet".Length].TrimStart('@');
            foreach (var target in body?.Descendants.OfType<IdentifierExpression>().Where(identifier => identifier.Identifier == flag).ToList()
                ?? new List<IdentifierExpression>())
            {
                target.ReplaceWith(new InvocationExpression(
                    new IdentifierExpression("prmIsDefault"),
                    new IdentifierExpression(name)));
            }

            parameter.Remove();
        }

        // A leading `this` parameter is the receiver: drop it, make the method an
        // instance method and read its uses as `this`.
        var receiver = method.Parameters.FirstOrDefault();
        // Only the first parameter is considered, and only when it carries the this modifier.
        if (receiver is not null && receiver.HasThisModifier)
        {
            var receiverName = receiver.Name ?? string.Empty;
            receiver.Remove();
            // Removing the receiver makes the method an instance method, so static is cleared.
            method.Modifiers &= ~Modifiers.Static;
            foreach (var use in body?.Descendants.OfType<IdentifierExpression>()
                .Where(identifier => identifier.Identifier == receiverName)
                .ToList() ?? new List<IdentifierExpression>())
            {
                use.ReplaceWith(new ThisReferenceExpression());
            }
        }

        if (body is null)
            return;

        // Parameters were already renamed above, so the @-trimmed names on both sides match here.
        foreach (var statement in body.Descendants.OfType<ExpressionStatement>().ToList())
        {
            // A parameter truncated to an EDT's length takes that EDT as its type.
            if (statement.Expression is AssignmentExpression { Left: IdentifierExpression target } assignment
                && assignment.Right is InvocationExpression edtCall
                && IsStatic(edtCall, "EdtHelper", "GetEdtStringTruncated")
                && edtCall.Arguments.Count == 2
                && Unwrap(edtCall.Arguments.First()) is IdentifierExpression truncated
                && truncated.Identifier == target.Identifier
                && edtCall.Arguments.Last() is PrimitiveExpression { Value: string typeName }
                && method.Parameters.FirstOrDefault(parameter => parameter.Name?.TrimStart('@') == target.Identifier.TrimStart('@')) is { } widened)
            {
                // The truncating assignment is removed because the widened parameter type now
                // carries the length.
                widened.Type = new SimpleType(typeName);
                statement.Remove();
            }
        }
    }
}
