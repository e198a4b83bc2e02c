/*
 * Helpers the X++ reconstruction uses to tidy and inspect C# syntax trees: dropping a trailing
 * empty return and dead locals, stripping casts and parentheses, matching call shapes, and pulling
 * table, class, form-element and type names out of expressions. Static lookup tables, filled at
 * type initialization, map attribute, exception, kernel-method and system-field names to their X++
 * spellings or mark them as compiler-generated. Helpers that take a MacroScope by ref read its
 * catalog, defines and lists to turn literals and identifier runs back into class, define or list
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;
using System.Text.RegularExpressions;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>Reconstructs X++ source from decompiled syntax trees.</summary>
public static partial class XppReconstructor
{
    /// <summary>
    /// Only a value-less return that is the very last statement is dropped; an empty body, a return
    /// with a value or an earlier return is left alone.
    /// </summary>
    static void RemoveTrailingReturn(BlockStatement body)
        { if (body.Statements.LastOrDefault() is ReturnStatement { Expression: null } r) r.Remove(); }

    /// <summary>
    /// A local goes when it is the only variable in its declaration, its initializer has no side
    /// effects, and every identifier with its name is the left side of a plain assignment statement
    /// whose right side also has no side effects. Those assignments go with it. Matching is by name
    /// text only, so a same-named identifier anywhere in the body counts as a use.
    /// </summary>
    static void RemoveUnusedLocals(BlockStatement body)
    {
        // Iterate: removing a local can expose other unused locals
        bool more;
        do { more = false;
        // ToList snapshots the declarations so nodes can be removed while looping.
        foreach (var d in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            // Declarations such as int a, b; are skipped.
            if (d.Variables.Count != 1) continue;
            var variable = d.Variables.First();
            if (variable == null) continue;
            var init = variable.Initializer;
            if (init != null && !IsSideEffectFree(init)) continue;   // an initializer with side effects stays
            // every use must be inside an assignment statement (no read after)
            var uses = body.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList();
            // x = 5; qualifies, but y = x = 5; or f(x = 5) does not, because the assignment's
            // parent is not an ExpressionStatement.
            var lefts = uses.Where(u => u.Parent is AssignmentExpression a && a.Parent is ExpressionStatement && a.Left == u).ToList();
            if (lefts.Count != uses.Count) continue;                 // a read remains
            // With x = Compute(); the local stays, because the call may have effects.
            if (!lefts.All(w => IsSideEffectFree(((AssignmentExpression)w.Parent!).Right))) continue;
            // l.Parent is the assignment and its parent is the statement.
            foreach (var l in lefts) l.Parent!.Parent!.Remove(); // remove the whole assignment statement
            // Another pass is needed because a removed assignment such as a = b; may have held the
            // last read of b, making b removable too.
            d.Remove(); more = true;
        }
        } while (more);
    }

    /// <summary>
    /// Besides what IsPure accepts, default(T) and new T() with no arguments and no initializer
    /// count as free of side effects.
    /// </summary>
    static bool IsSideEffectFree(Expression e)
        => IsPure(e) || e is DefaultValueExpression
                      || (e is ObjectCreateExpression oc && oc.Arguments is { Count: 0 } && oc.Initializer == null);

    static VariableDeclarationStatement? FindDeclaration(ICSharpCode.Decompiler.CSharp.Syntax.AstNode before, string name)
    {
        // Only earlier siblings are searched, nearest first, so a declaration in an enclosing or
        // nested block is not found and null is returned.
        for (var n = before.PrevSibling; n != null; n = n.PrevSibling)
            if (n is VariableDeclarationStatement { Variables.Count: 1 } d && d.Variables.First().Name == name) return d;
        return null;
    }

    /// <summary>
    /// Matches Type.member(...) where the target is a type reference; the type is compared through
    /// TypeName, so System.Math.Abs(x) matches ("Math", "Abs"). Both comparisons are
    /// case-sensitive.
    /// </summary>
    internal static bool IsStatic(this InvocationExpression call, string type, string member)
        => call.Target is MemberReferenceExpression { Target: TypeReferenceExpression t } m
           && m.MemberName == member && TypeName(t.Type) == type;

    /// <summary>
    /// A qualified type yields only its last segment; other kinds fall back to their printed text.
    /// </summary>
    internal static string TypeName(AstType type) => type switch
        {
            SimpleType simple => simple.Identifier ?? string.Empty,
            MemberType member => member.MemberName ?? string.Empty,
            _ => type.ToString() ?? string.Empty
        };

    /// <summary>
    /// Nested parentheses are all stripped, so ((x)) becomes x.
    /// </summary>
    static Expression WithoutParentheses(Expression expression)
    {
        while (expression is ParenthesizedExpression parens) expression = parens.Expression;
        return expression;
    }

    /// <summary>
    /// Casts and parentheses are peeled in any interleaving, so (int)((long)y) becomes y.
    /// </summary>
    internal static Expression Unwrap(this Expression expression)
    {
        while (true)
        {
            if (expression is CastExpression cast) expression = cast.Expression;
            else if (expression is ParenthesizedExpression parens) expression = parens.Expression;
            else break;
        }
        return expression;
    }

    sealed record ReturnedLocal(string Name);

    /// <summary>
    /// Only member references beneath the node are checked, by exact case; plain identifiers do not
    /// count.
    /// </summary>
    static bool Mentions(AstNode node, params string[] names)
        => node.Descendants.OfType<MemberReferenceExpression>()
            .Any(m => System.Array.Exists(names, n => m.MemberName == n));

    // attribute names kept with their Attribute suffix
    static readonly System.Collections.Generic.HashSet<string> WrittenWithSuffix =
        new(System.StringComparer.OrdinalIgnoreCase)
        { "SysClientCacheDataMethodAttribute", "ExportAttribute", "DataContractAttribute",
          "FormPropertyAttribute", "SRSReportDataSetAttribute", "QueryRangeFunctionAttribute",
          "ExportInterfaceAttribute", "FormCommandAttribute", "FormDesignPropertyAttribute",
          "SysOperationLabelAttribute", "DocumentStatusFactoryAttribute", "SRSReportParameterAttribute",
          "AifCollectionTypeAttribute", "SourceDocumentEnumExtensionAttribute", "FormControlAttribute",
          "AppConsistencyCheckRuleAttribute", "TaxModelDocumentLineAttribute", "FormDesignControlAttribute",
          "SysTestGranularityAttribute", "SRSReportQueryAttribute", "SourceDocumentClassExtensionAttribute",
          "TaxableDocumentTypeDefinitionAttribute", "SysMessageTypeFactoryAttribute",
          "SysWorkloadTableAttribute", "InventMovementFactoryAttribute",
          "DiagnosticsRuleSubscriptionAttribute", "PrintMgmtDocumentTypeFactoryAttribute",
          "AifQueryTypeAttribute", "SysOperationJournaledParametersAttribute" };

    // compiler-generated attributes
    static readonly System.Collections.Generic.HashSet<string> CompilerAttributes =
        new(System.StringComparer.Ordinal)
        { "DebuggerBrowsable", "CompilerGenerated", "DebuggerHidden", "StructLayout", "GeneratedCode",
          "SpecialName", "CompilerType", "EditorBrowsable", "OptionalParameterGeneratedMethod",
          "Serializable", "DebuggerTypeProxy", "DebuggerStepThrough", "DebuggerNonUserCode", "MethodImpl",
          "AsyncStateMachine", "In", "Out", "DefaultParameterValue", "Optional", "Dynamic", "Nullable",
          "NullableContext", "IsReadOnly", "TupleElementNames", "ParamArray" };

    /// <summary>
    /// Lookup is case-insensitive, so FieldId2Name finds the same entry as fieldId2Name.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, int> KernelOptionalLast =
        new(System.StringComparer.OrdinalIgnoreCase)
        { ["fieldId2Name"] = 3, ["datetime2Str"] = 2 };

    // reserved system field ids -> system field names
    static readonly System.Collections.Generic.Dictionary<int, string> SystemFields = new()
        { [65534] = "RecId", [65535] = "TableId", [61444] = "CreatedDateTime",
          [61446] = "CreatedBy", [61442] = "ModifiedBy" };

    // exception types -> Exception enum member names
    static readonly System.Collections.Generic.Dictionary<string, string> ExceptionKinds =
        new(System.StringComparer.Ordinal)
        { ["ErrorException"] = "Error", ["DeadlockException"] = "Deadlock", ["UpdateConflictException"] = "UpdateConflict",
          ["UpdateConflictNotRecoveredException"] = "UpdateConflictNotRecovered", ["DuplicateKeyException"] = "DuplicateKeyException",
          ["DuplicateKeyNotRecoveredException"] = "DuplicateKeyExceptionNotRecovered",
          ["TransientSqlConnectionError"] = "TransientSqlConnectionError", ["CLRErrorException"] = "CLRError",
          ["InfoException"] = "Info", ["WarningException"] = "Warning", ["BreakException"] = "Break",
          ["DDEerrorException"] = "DDEerror", ["SequenceException"] = "Sequence", ["NumericException"] = "Numeric",
          ["InternalException"] = "Internal", ["PassClrObjectAcrossTiersException"] = "PassClrObjectAcrossTiers",
          ["TimeoutException"] = "Timeout" };

    // compiler-emitted methods, not developer source
    static readonly System.Collections.Generic.HashSet<string> CompilerGlue =
        new(System.StringComparer.Ordinal) { "GetMapTable", "GetConcreteTable", "VerifyKernelClass", "SetNullCursor" };

    /// <summary>
    /// Keys are matched by exact case and map to camel-case X++ names; Getcompany maps to company,
    /// not getCompany.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> KernelMethods =
        new(System.StringComparer.Ordinal)
        {
            ["Initvalue"] = "initValue", ["Validatewrite"] = "validateWrite", ["Validatefield"] = "validateField",
            ["Validatedelete"] = "validateDelete", ["Modifiedfield"] = "modifiedField", ["Doinsert"] = "doInsert",
            ["Doupdate"] = "doUpdate", ["Dodelete"] = "doDelete", ["Isformdatasource"] = "isFormDataSource",
            ["Ttslevel"] = "ttsLevel", ["Selectforupdate"] = "selectForUpdate", ["Getcompany"] = "company",
            ["Isrecordcached"] = "isRecordCached", ["Orig"] = "orig"
        };

    /// <summary>
    /// Null unless the first variable carries an IL variable of kind Local with an index;
    /// parameters and unannotated variables give null.
    /// </summary>
    internal static int? LocalIndex(VariableDeclarationStatement d)
    {
        var init = d.Variables.FirstOrDefault();
        var vAnn = init?.GetILVariable();
        return vAnn is { Kind: VariableKind.Local, Index: { } i } ? i : null;
    }

    internal static string? FirstTableName(Expression e)   // first table in addDataSource/dataSourceTable/newParameters(tableNum(X), ...)
    {
        // Only a tableNum call with exactly one plain identifier argument matches, so
        // q.addDataSource(tableNum(MyTable)) yields "MyTable".
        if (e is InvocationExpression { Target: MemberReferenceExpression { MemberName: "addDataSource" or "dataSourceTable" or "newParameters" }, Arguments: var args }
            && args.FirstOrDefault() is InvocationExpression { Target: IdentifierExpression { Identifier: "tableNum" } } tn
            && tn.Arguments.Count == 1 && tn.Arguments.First() is IdentifierExpression t) return t.Identifier;
        return null;
    }
    internal static bool IsNameCall(Expression e)   // a parameterless name() call
        => e is InvocationExpression { Target: MemberReferenceExpression { MemberName: "name" }, Arguments.Count: 0 };
    /// <summary>
    /// The first word argument is captured case-insensitively; duplicates are dropped keeping the
    /// first spelling, and null text gives an empty list. "formControlStr(F, Ctl)" yields "F".
    /// </summary>
    internal static List<string> FormElementNames(string text)   // names passed to formStr/formControlStr/formDataSourceStr/formDataFieldStr
        => Regex.Matches(text ?? string.Empty, @"\bform(?:Control|DataSource|DataField)?Str\(\s*(\w+)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Each name becomes a bare identifier argument, so Call("tableNum", "X") builds tableNum(X).
    /// </summary>
    internal static Expression Call(string function, params string[] names)
        => new InvocationExpression(new IdentifierExpression(function), names.Select(n => new IdentifierExpression(n)));
    static string? ClassName(Expression e, ref MacroScope context)   // class name from a catalogued literal or from classStr(X)
    {
        // A string literal counts only when the catalog records it with the Class kind.
        if (e is PrimitiveExpression { Value: string s }) return context.catalog.Kinds(s).HasFlag(ElementKinds.Class) ? s : null;
        // The classStr argument is returned without checking it against the catalog.
        if (e is InvocationExpression { Target: IdentifierExpression { Identifier: "classStr" }, Arguments: { Count: 1 } args }
                 && args.First() is IdentifierExpression cs) return cs.Identifier;
        return null;
    }
    internal static string? ResolvedTypeName(Expression e)    // resolved type name, ignoring unknown and general object types
    {
        // Unresolved or unknown types give null; the name is the simple type name without
        // namespace.
        var name = e?.GetResolveResult()?.Type is { Kind: not TypeKind.Unknown } rt ? rt.Name : null;
        // Placeholder and general object types, including the Common table base, carry no useful
        // name.
        if (string.IsNullOrEmpty(name) || name is "?" or "Object" or "object" or "Common") return null;
        return name;
    }
    /// <summary>
    /// Only int or long literals are compared, by their ToString text, against the value of the
    /// first define whose name contains "Version" in any case; with no match the default entry's
    /// null name is returned.
    /// </summary>
    static string? VersionDefine(Expression e, ref MacroScope context)  // name of a Version define whose value equals the integer literal
        => e is PrimitiveExpression { Value: int or long } lit
            ? context.defines.FirstOrDefault(d => d.Item1.Contains("Version", StringComparison.OrdinalIgnoreCase) && d.Item2 == lit.Value.ToString()).Item1
            : null;

    static (string Name, int Count)? MatchingList(IEnumerable<Expression> items, ref MacroScope context)   // longest list whose entries lead the identifiers
    {
        // Non-identifier items become null, so they never equal a list entry.
        var names = items.Select(i => i is IdentifierExpression id ? id.Identifier : null).ToList();
        // A list matches when it is no longer than the items and each entry equals the item at the
        // same position, ignoring case. The longest wins, and ties keep context order. With lists
        // A=[x, y] and B=[x] and items x, y, z, the result is (A, 2); with no match it is null.
        return context.lists.Where(l => l.Item2.Count <= names.Count && l.Item2.Zip(names).All(p => string.Equals(p.First, p.Second, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(l => l.Item2.Count).Select(l => ((string Name, int Count)?)(l.Item1, l.Item2.Count)).FirstOrDefault();
    }
}
