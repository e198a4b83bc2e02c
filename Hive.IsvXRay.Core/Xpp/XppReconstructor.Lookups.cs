using System.Text.RegularExpressions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>Lookups the passes share: declared types of locals, members and fields, query data source tables, form
/// and receiver names, container unpacks and the class declaration's macros.</summary>
public static partial class XppReconstructor {
    /// <summary>The values of <see cref="MetadataMethod.Visibility"/>; a record without one reads as 0, public.</summary>
    internal static class XppVisibility {
        internal const int Public = 0, Protected = 1, Private = 2, Internal = 3, ProtectedInternal = 4;
    }

    /// <summary>What the macro helpers read: the catalog, the <c>#define</c> values and the macro lists by name.</summary>
    internal struct MacroScope {
        public MetadataCatalog catalog;
        public List<(string, string)> defines;
        public List<(string, List<string>)> lists;
    }

    /// <summary>The element a method-name argument belongs to: a catalogued class/table/map named by a literal or by
    /// classStr/tableStr/classNum/tableNum, or the type the argument resolves to.</summary>
    static string? Receiver(Expression e, MetadataCatalog catalog) {
        string? name = Unwrap(e) switch {
            PrimitiveExpression { Value: string literal } => literal,
            InvocationExpression { Target: IdentifierExpression { Identifier: "classStr" or "tableStr" or "classNum" or "tableNum" }, Arguments.Count: 1 } named
                when named.Arguments.First() is IdentifierExpression element => element.Identifier,
            var other => ResolvedTypeName(other),
        };
        return name is not null && (catalog.Kinds(name) & (ElementKinds.Class | ElementKinds.Table | ElementKinds.Map)) != 0 ? name : null;
    }

    /// <summary>A data source name read off a data source context: <c>_dataSourceCtx.name()</c>.</summary>
    static bool IsDataSourceExpression(Expression e)
        => IsNameCall(e) && ((InvocationExpression)e).Target is MemberReferenceExpression { Target: { } owner }
           && (ResolvedTypeName(owner) ?? owner.ToString()).Contains("DataSource", StringComparison.OrdinalIgnoreCase);

    /// <summary>The declared type of a local, parameter or member, for <c>x.Field</c> the type the table of x gives the
    /// field, and for a call the return type the catalog declares; null when unknown.</summary>
    static string? KnownType(Expression e, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog) {
        string? type = Unwrap(e) switch {
            IdentifierExpression id => types.GetValueOrDefault(id.Identifier) ?? members.GetValueOrDefault(id.Identifier),
            MemberReferenceExpression { Target: ThisReferenceExpression } m => members.GetValueOrDefault(m.MemberName),
            MemberReferenceExpression { Target: { } owner } m => KnownType(owner, types, members, catalog) is { } table ? catalog.FieldType(table, m.MemberName) : null,
            InvocationExpression { Target: MemberReferenceExpression { Target: { } owner } called }   // the declared return type
                => (owner is TypeReferenceExpression t ? TypeName(t.Type) : KnownType(owner, types, members, catalog)) is { } holder
                    ? catalog.Method(holder, called.MemberName)?.ReturnType : null,
            _ => null,
        };
        return type is { Length: > 0 } and not "var" and not "void" ? type : null;
    }

    /// <summary>The X++ type an assigned value carries, where the catalog knows it (an EDT, enum, table, ...); plain
    /// primitives give null, as they say nothing beyond the C# type.</summary>
    static string? TypeOf(Expression e, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog)
        => KnownType(e, types, members, catalog) is { } type && catalog.Kinds(type) != ElementKinds.None ? type : null;

    /// <summary>Whether the local is its declaring element's own name: writes to a member of that name then count for it.</summary>
    static bool MemberOnDeclaration(string declaringType, string name)
        => string.Equals(declaringType, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The table field a use of the variable is compared with or assigned to or from: <c>x.Field == v</c>,
    /// <c>x.Field = v</c>, <c>v = x.Field</c>.</summary>
    static MemberReferenceExpression? PairedField(IdentifierExpression id) => id.Parent switch {
        BinaryOperatorExpression { Operator: BinaryOperatorType.Equality or BinaryOperatorType.InEquality } b => (b.Left == id ? b.Right : b.Left) as MemberReferenceExpression,
        AssignmentExpression { Operator: AssignmentOperatorType.Assign } a => (a.Left == id ? a.Right : a.Left) as MemberReferenceExpression,
        _ => null,
    } is { Parent: not InvocationExpression } field ? field : null;

    static bool IsTableUse(IdentifierExpression id, VariableInitializer variable, MetadataCatalog catalog)
        => id.Identifier == variable.Name && PairedField(id) is { Target: not TypeReferenceExpression };

    /// <summary>The type the table declares for the field a use of the variable is paired with.</summary>
    static string? PhysicalTable(IdentifierExpression id, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog)
        => PairedField(id) is { } field ? KnownType(field, types, members, catalog) : null;

    /// <summary>Whether the type is an EDT declared on the variable's base type (str, int, real, ...).</summary>
    static bool IsDeclaredTable(string type, string baseType, MetadataCatalog catalog)
        => string.Equals(catalog.EdtBase(type), baseType, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the record, <c>this</c> or a local, is a buffer of the table.</summary>
    static bool HoldsTable(Expression e, string table, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog)
        => e is ThisReferenceExpression or IdentifierExpression
           && string.Equals(KnownType(e, types, members, catalog) ?? ResolvedTypeName(e), table, StringComparison.OrdinalIgnoreCase);

    /// <summary>The values stored in a local anywhere in the method: its initializer and plain assignments.</summary>
    static IEnumerable<Expression> Stored(IdentifierExpression id) {
        AstNode root = id.Ancestors.OfType<BlockStatement>().LastOrDefault() ?? (AstNode)id;
        return root.Descendants.OfType<VariableInitializer>().Where(v => v.Name == id.Identifier && v.Initializer is not null).Select(v => v.Initializer!)
            .Concat(root.Descendants.OfType<AssignmentExpression>()
                .Where(a => a.Operator == AssignmentOperatorType.Assign && a.Left is IdentifierExpression l && l.Identifier == id.Identifier).Select(a => a.Right));
    }

    /// <summary>The table a query data source or lookup stands for: <c>tableNum(X)</c>, a call that adds or finds the
    /// data source of X, a local stored from such a call, or a buffer of a catalogued table.</summary>
    static string? TableName(Expression e, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog) => Unwrap(e) switch {
        InvocationExpression { Target: IdentifierExpression { Identifier: "tableNum" or "tableStr" }, Arguments.Count: 1 } named
            when named.Arguments.First() is IdentifierExpression table => table.Identifier,
        InvocationExpression call => FirstTableName(call),
        IdentifierExpression id => Stored(id).Select(s => FirstTableName(Unwrap(s))).FirstOrDefault(t => t is not null)
            ?? (KnownType(id, types, members, catalog) is { } type && catalog.Kinds(type).HasFlag(ElementKinds.Table) ? type : null),
        _ => null,
    };

    /// <summary>The data source a data source was added to: for <c>ds = parent.addDataSource(...)</c>, parent.</summary>
    static Expression? LinkedTable(Expression e, Dictionary<string, string> types, Dictionary<string, string> members, MetadataCatalog catalog) => Unwrap(e) switch {
        InvocationExpression { Target: MemberReferenceExpression { MemberName: "addDataSource", Target: { } parent } } => parent,
        IdentifierExpression id => Stored(id).Select(Unwrap).OfType<InvocationExpression>()
            .Select(s => s.Target is MemberReferenceExpression { MemberName: "addDataSource", Target: { } parent } ? parent : null).FirstOrDefault(p => p is not null),
        _ => null,
    };

    /// <summary>A run of <c>x1 = conPeek(c, 1); x2 = conPeek(c, 2); ...</c> (or declarations so initialized) over one pure
    /// container that none of the targets writes becomes the unpack <c>[x1, x2, ...] = c;</c>.</summary>
    static void ContainerUnpacks(BlockStatement body) {
        static (Statement Statement, Expression Target, Expression Source)? Peek(Statement statement, int position) {
            var (target, value) = statement switch {
                ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression or MemberReferenceExpression } a } => (a.Left, a.Right),
                VariableDeclarationStatement { Variables.Count: 1 } d when d.Variables.First().Initializer is { } init => ((Expression)new IdentifierExpression(d.Variables.First().Name), init),
                _ => ((Expression?)null, (Expression?)null),
            };
            return target is not null && Unwrap(value!) is InvocationExpression { Target: IdentifierExpression { Identifier: "conPeek" }, Arguments.Count: 2 } peek
                   && Unwrap(peek.Arguments.Last()) is PrimitiveExpression { Value: int at } && at == position
                ? (statement, target, peek.Arguments.First()) : null;
        }
        foreach (var block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList()) {
            var statements = block.Statements.ToList();
            for (int start = 0; start < statements.Count; start++) {
                var run = new List<(Statement Statement, Expression Target, Expression Source)>();
                foreach (var statement in statements.Skip(start)) {
                    if (Peek(statement, run.Count + 1) is not { } next || run.Count > 0 && next.Source.ToString() != run[0].Source.ToString()) break;
                    run.Add(next);
                }
                // A single read stays a conPeek; a container read anew by each step must not change under it.
                if (run.Count < 2 || !IsPure(run[0].Source) || run.Any(r => Roots(r.Target).Any(Roots(run[0].Source).Contains))) continue;
                var unpack = new ExpressionStatement(new AssignmentExpression(
                    new InvocationExpression(new IdentifierExpression(ContainerMarker), run.Select(r => r.Target.Parent is null ? r.Target : r.Target.Detach())),
                    run[0].Source.Detach()));
                block.Statements.InsertAfter(run[^1].Statement, unpack);
                // Declarations stay, uninitialized, ahead of the unpack; assignments go.
                foreach (var (statement, _, _) in run) {
                    if (statement is VariableDeclarationStatement declaration) declaration.Variables.First().Initializer = null;
                    else statement.Remove();
                }
                start += run.Count - 1;
            }
        }
    }

    /// <summary>Writes the class declaration's macros back where the compiler expanded them: a container's leading
    /// version number as its <c>#...Version</c> define, identifiers a macro list spells out (<c>#localmacro.CurrentList</c>)
    /// as the list, and version cases of a switch over a version as the define. Macro libraries the declaration
    /// includes (<c>#Library</c> lines) are read from the catalog.</summary>
    static void Macros(BlockStatement body, string classDeclaration, MetadataCatalog? catalog) {
        var scope = new MacroScope { catalog = catalog ?? MetadataCatalog.Empty, defines = [], lists = [] };
        string text = Regex.Replace(classDeclaration, @"//[^\n]*|/\*.*?\*/", string.Empty, RegexOptions.Singleline);
        foreach (Match include in Regex.Matches(text, @"^\s*#(\w+)\s*$", RegexOptions.Multiline))
            text += "\n" + scope.catalog.MacroLibrary(include.Groups[1].Value);
        foreach (Match define in Regex.Matches(text, @"#define\.(\w+)\s*\(([^)]*)\)", RegexOptions.IgnoreCase))
            scope.defines.Add((define.Groups[1].Value, define.Groups[2].Value.Trim().Trim('\'', '"')));
        // A list is a macro body, or a define value, made only of comma-separated identifiers.
        foreach (var (name, value) in Regex.Matches(text, @"#(?:local)?macro\.(\w+)(.*?)#endmacro", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                     .Select(m => (m.Groups[1].Value, m.Groups[2].Value)).Concat(scope.defines.Where(d => d.Item2.Contains(','))))
            if (value.Split(',').Select(n => n.Trim()).ToList() is var names && names.All(n => Regex.IsMatch(n, @"^[A-Za-z_]\w*$")))
                scope.lists.Add((name, names));
        if (scope.defines.Count == 0 && scope.lists.Count == 0) return;

        foreach (var container in body.Descendants.OfType<InvocationExpression>()
                     .Where(c => c.Target is IdentifierExpression { Identifier: ContainerMarker }).ToList()) {
            if (container.Arguments.FirstOrDefault() is { } head && VersionDefine(head, ref scope) is { } version)
                head.ReplaceWith(new IdentifierExpression("#" + version));
            for (int at = 0; at < container.Arguments.Count; at++) {
                if (MatchingList(container.Arguments.Skip(at), ref scope) is not { } list) continue;
                var covered = container.Arguments.Skip(at).Take(list.Count).ToList();
                covered[0].ReplaceWith(new IdentifierExpression("#" + list.Name));
                foreach (var item in covered.Skip(1)) item.Remove();
            }
        }
        foreach (var label in body.Descendants.OfType<SwitchStatement>()
                     .Where(s => s.Expression.ToString().Contains("version", StringComparison.OrdinalIgnoreCase))
                     .SelectMany(s => s.SwitchSections).SelectMany(s => s.CaseLabels).ToList())
            if (label.Expression is { } value && VersionDefine(value, ref scope) is { } define)
                label.Expression = new IdentifierExpression("#" + define);
    }
}
