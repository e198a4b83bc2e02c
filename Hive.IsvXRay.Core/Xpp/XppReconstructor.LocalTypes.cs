/*
 * Rewrites a method body's syntax tree in place so that its locals, literals and table references
 * read as X++. It first builds two name-to-type maps. One holds the parameters and locals, and the
 * other holds member variables, parsed by regex from the class declaration and from up to eight
 * ancestors found through extends and the catalog. Two passes then refine local declaration types
 * from assignments and table uses. Later passes replace integer literals with enum members, system
 * field numbers with fieldNum calls, tableNum calls with record.TableId, and 0/1 with false/true.
 * The maps are built once, so declaration types changed by the refinement passes are not written
 * back into them.
 */
using System.Text.RegularExpressions;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    // -- local variables and literals ----------------------------------------------

    /// <summary>
    /// Makes the skeleton's logic read like X++:
    /// local variable types from assignments and from uses as a table;
    /// enum literals instead of raw numbers (<c>dbr == 1</c> -> <c>dbr == NoYes::Yes</c>);
    /// <c>fieldNum(Table, Field)</c> instead of system field numbers;
    /// <c>record.TableId</c> instead of <c>tableNum(X)</c>; <c>true</c>/<c>false</c> for Boolean fields.
    /// </summary>
    private static void LocalTypes(MethodDeclaration method, BlockStatement body, MetadataCatalog catalog, EnumIndex enums, string declaringType, string classDeclaration)
    {
        // Maps each named parameter to its type text, compared by exact name; a parameter without
        // a type maps to an empty string, and ToDictionary throws if two parameters share a name.
        var types = method.Parameters.Where(p => !string.IsNullOrEmpty(p.Name))
            .ToDictionary(p => p.Name, p => p.Type?.ToString() ?? string.Empty, StringComparer.Ordinal);
        // Member variable name to declared type, gathered from the class declaration and the
        // declarations it extends.
        var members = new Dictionary<string, string>(StringComparer.Ordinal);
        string? declarationText = classDeclaration;
        // Follows the extends chain for at most eight declarations, stopping early when the
        // catalog has no declaration for the named parent.
        for (int hop = 0; hop < 8 && declarationText is not null; hop++)
        {
            // Removes line and block comments first so commented-out fields are not matched;
            // Singleline lets a block comment span lines.
            string code = Regex.Replace(declarationText, @"//[^\n]*|/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            // Matches field lines such as "private int a, b;", where group 1 is the type ("int")
            // and group 2 is the comma-separated names ("a, b").
            foreach (Match m in Regex.Matches(code,
                @"^\s*(?:(?:public|private|protected|internal|static|const|final)\s+)*(\w+)\s+(\w+(?:\s*,\s*\w+)*)\s*;", RegexOptions.Multiline))
            {
                // TryAdd keeps the first type seen, so a field declared in the class wins over one
                // of the same name in an ancestor.
                foreach (string name in m.Groups[2].Value.Split(',').Select(n => n.Trim()))
                    members.TryAdd(name, m.Groups[1].Value);
            }
            // Only the first extends clause in the cleaned text is followed.
            Match ext = Regex.Match(code, @"\bextends\s+(\w+)");
            declarationText = ext.Success ? catalog.Declaration(ext.Groups[1].Value) : null;
        }
        // Locals are added after parameters with TryAdd, so a parameter keeps its type when a
        // local reuses its name; these are the declared types before any refinement below.
        foreach (VariableDeclarationStatement decl in body.Descendants.OfType<VariableDeclarationStatement>())
            foreach (VariableInitializer v in decl.Variables)
                types.TryAdd(v.Name, decl.Type.ToString());

        // value variables (int/str/date/real): type from the assignments in the body
        foreach (var decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            // Only single-variable declarations typed as a non-Boolean primitive or one of the
            // listed X++ base type names are refined here.
            if (decl.Variables.Count != 1 || decl.Type is not (PrimitiveType { KnownTypeCode: not KnownTypeCode.Boolean }
                or SimpleType { Identifier: "str" or "int" or "date" or "real" or "guid" or "utcdatetime" or "int64" }))
                continue;
            VariableInitializer variable = decl.Variables.First();
            // The sources are the right side of every plain "=" assignment to the bare variable
            // name, plus the initializer if there is one.
            List<Expression> sources = body.Descendants.OfType<AssignmentExpression>()
                .Where(a => a.Operator == AssignmentOperatorType.Assign && a.Left is IdentifierExpression id && id.Identifier == variable.Name)
                .Select(a => a.Right).Concat(variable.Initializer is { } i ? [i] : []).ToList();
            // A variable that is never assigned keeps its declared type.
            if (sources.Count == 0)
                continue;
            var srcTypes = sources.Select(s => TypeOf(s, types, members, catalog)).ToList();
            // Retypes only when every source type is known and all agree ignoring case; "Integer"
            // is accepted only for a variable declared int, so a str or real variable fed integers
            // stays as it is.
            if (srcTypes.All(t => t is not null) && srcTypes.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                && (srcTypes[0] != "Integer" || decl.Type.ToString() == "int"))
                decl.Type = Declared(srcTypes[0]!);
        }

        // table variables: type from the variable's uses as a table, consistent with the assignments
        foreach (VariableDeclarationStatement decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (decl.Variables.Count != 1
                || decl.Type is not (PrimitiveType or SimpleType { Identifier: "str" or "int" or "date" or "real" or "guid" or "utcdatetime" or "int64" }))
                continue;
            // Maps the C# keyword to the X++ base name, for example double to real; other
            // primitives such as bool give null and are skipped.
            string? baseType = decl.Type is PrimitiveType p ? p.Keyword switch { "string" => "str", "int" => "int", "long" => "int64", "double" or "decimal" => "real", _ => null } : (decl.Type as SimpleType)?.Identifier;
            if (baseType is null)
                continue;
            VariableInitializer variable = decl.Variables.First();
            // Besides assignments to the bare name, this also counts assignments through a member
            // reference of the same name when MemberOnDeclaration confirms it for declaringType.
            IEnumerable<Expression> sources = body.Descendants.OfType<AssignmentExpression>()
                .Where(a => a.Operator == AssignmentOperatorType.Assign
                    && (a.Left is IdentifierExpression id && id.Identifier == variable.Name
                        || a.Left is MemberReferenceExpression { MemberName: var member } && member == variable.Name && MemberOnDeclaration(declaringType, variable.Name)))
                .Select(a => a.Right).Concat(variable.Initializer is { } i ? [i] : []);
            // Sources whose type cannot be found are dropped here, whereas the value pass above
            // gives up when any source is unknown.
            List<string> sourceTables = sources.Select(s => TypeOf(s, types, members, catalog)).OfType<string>().ToList();
            // Collects the table named by each use of the variable that IsTableUse accepts,
            // keeping only tables that IsDeclaredTable allows for the variable's base type.
            List<string> localTables = body.Descendants.OfType<IdentifierExpression>()
                .Where(id => IsTableUse(id, variable, catalog))
                .Select(id => PhysicalTable(id, types, members, catalog)).OfType<string>()
                .Where(t => IsDeclaredTable(t, baseType, catalog)).ToList();
            // Needs at least one table use, and all uses and known sources must name one table
            // ignoring case, otherwise the declaration is left unchanged.
            if (localTables.Count > 0 && localTables.Concat(sourceTables).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                decl.Type = Declared(localTables[0]);
        }

        // enum literals on record fields: record.Field == 1 -> record.Field == Enum::Value
        foreach (PrimitiveExpression expr in body.Descendants.OfType<PrimitiveExpression>().Where(p => p.Value is int).ToList())
        {
            AstNode? parent = expr.Parent;
            // Only a literal on the right of == or != counts here, so record.Field == 1 is handled
            // but 1 == record.Field is not.
            Expression? owner = parent is BinaryOperatorExpression { Operator: BinaryOperatorType.Equality or BinaryOperatorType.InEquality } comparison && comparison.Right == expr ? comparison.Left
                : parent is AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment && assignment.Right == expr ? assignment.Left : null;
            // Excludes member references that are the target of a call, so method invocations are
            // not treated as fields.
            if (owner is MemberReferenceExpression { Target: { } target } member && member.Parent is not InvocationExpression)
            {
                // Takes the record's table from the maps, falling back to the resolver's type name
                // when that type is known and named.
                string? table = KnownType(target, types, members, catalog)
                    ?? (target.GetResolveResult()?.Type is { Kind: not TypeKind.Unknown, Name.Length: > 0 } knownType ? knownType.Name : null);
                string? fieldType = table is null ? null : catalog.FieldType(table, member.MemberName);
                // The field's type is used directly when it is an enum, otherwise it is looked up
                // as an extended type whose base enum the catalog returns.
                string? enumType = fieldType is null ? null : enums.IsEnum(fieldType) ? fieldType : catalog.EdtEnum(fieldType);
                // When the enum has no member with this value, the number is left as it was.
                if (enumType is not null && enums.Member(enumType, (int)expr.Value) is { } enumMember)
                    expr.ReplaceWith(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(enumType)), enumMember));
            }
        }

        // enum literals on variables: variable == 1 -> variable == Enum::Value
        foreach (PrimitiveExpression expr in body.Descendants.OfType<PrimitiveExpression>().Where(p => p.Value is int).ToList())
        {
            AstNode? parent = expr.Parent;
            // Unlike the field case, variables are matched on either side of the comparison, so 1
            // == variable also becomes Enum::Value.
            Expression? owner = parent is BinaryOperatorExpression { Operator: BinaryOperatorType.Equality or BinaryOperatorType.InEquality } comparison ? (comparison.Right == expr ? comparison.Left : comparison.Right)
                : parent is AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment && assignment.Right == expr ? assignment.Left : null;
            // Only bare identifiers whose type is known qualify, so member and call expressions
            // are handled by the field pass or not at all.
            if (owner is IdentifierExpression && KnownType(owner, types, members, catalog) is { } ownerType)
            {
                string? enumType = enums.IsEnum(ownerType) ? ownerType : catalog.EdtEnum(ownerType);
                if (enumType is not null && enums.Member(enumType, (int)expr.Value) is { } enumMember)
                    expr.ReplaceWith(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(enumType)), enumMember));
            }
        }

        // enum literals in a select query's field settings
        foreach (InvocationExpression call in body.Descendants.OfType<InvocationExpression>()
            .Where(c => c.Annotation<SelectClause>()?.Settings is { Count: > 0 }).ToList())
        {
            SelectClause select = call.Annotation<SelectClause>()!;
            List<Expression> arguments = call.Arguments.ToList();
            SelectSegment? segment = select.Segments.FirstOrDefault();
            // The table comes from the buffer of the query's first segment; the query is skipped
            // if that buffer's type is unknown.
            if (segment is null || KnownType(new IdentifierExpression(segment.Buffer), types, members, catalog) is not { } table)
                continue;
            // Each setting pairs a field name with the index of the call argument that carries its
            // value.
            foreach ((string field, int index) in select.Settings)
            {
                // Only an integer literal at that argument index is replaced; a missing index or
                // any other expression is skipped.
                if (arguments.ElementAtOrDefault(index) is not PrimitiveExpression { Value: int value } literal)
                    continue;
                string? fieldType = catalog.FieldType(table, field);
                string? enumType = fieldType is null ? null : enums.IsEnum(fieldType) ? fieldType : catalog.EdtEnum(fieldType);
                if (enumType is not null && enums.Member(enumType, value) is { } enumMember)
                    literal.ReplaceWith(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(enumType)), enumMember));
            }
        }

        // system field numbers in queries -> fieldNum(Table, Field)
        foreach (InvocationExpression call in body.Descendants.OfType<InvocationExpression>().ToList())
        {
            if (call.Target is not MemberReferenceExpression member)
                continue;
            // Chooses which argument holds the field number and which expression gives its table:
            // argument 0 of addRange and its relatives belongs to the query target; addLink's
            // argument 0 belongs to the linked table and argument 1 to the target; the static
            // findOrCreateRange form takes the field at argument 1 and the table from argument 0.
            List<(int Index, Expression? Table)> targets = member.MemberName switch
            {
                "addRange" or "addField" or "findRange" or "addSortField" or "addOrderByField" or "addGroupByField" or "addLookupfield" or "addLookupField"
                    => [(0, member.Target)],
                "addLink" => [(0, LinkedTable(member.Target, types, members, catalog)), (1, member.Target)],
                "findOrCreateRange" or "findOrCreateRange_W" when member.Target is TypeReferenceExpression && call.Arguments.Count >= 2
                    => [(1, call.Arguments.First())],
                _ => [],
            };
            foreach ((int index, Expression? tableExpression) in targets)
            {
                // Skips when the table expression is missing or the argument is not an integer
                // literal.
                if (tableExpression is null || call.Arguments.ElementAtOrDefault(index) is not PrimitiveExpression { Value: int fieldId } literal)
                    continue;
                // Only numbers present in SystemFields are rewritten, and only when the table name
                // resolves, giving for example fieldNum(Table, RecId).
                if (SystemFields.GetValueOrDefault(fieldId) is { } fieldName && TableName(tableExpression, types, members, catalog) is { } tableName)
                    literal.ReplaceWith(new InvocationExpression(new IdentifierExpression("fieldNum"), new IdentifierExpression(tableName), new IdentifierExpression(fieldName)));
            }
        }

        // tableNum(X) next to the RecId/DataAreaId fields of one record -> record.TableId
        foreach (InvocationExpression call in body.Descendants.OfType<InvocationExpression>()
            .Where(c => c.Target is IdentifierExpression { Identifier: "tableNum" } && c.Arguments.Count == 1 && c.Arguments.First() is IdentifierExpression).ToList())
        {
            // The filter above already guaranteed a single identifier argument.
            string table = ((IdentifierExpression)call.Arguments.First()).Identifier;
            // The scope is the outermost expression below the enclosing statement, so only RecId
            // and DataAreaId references in the same statement are considered; without such an
            // ancestor the call itself is used.
            AstNode scope = call.Ancestors.TakeWhile(a => a is not Statement).LastOrDefault() ?? call;
            List<string> owners = scope.Descendants.OfType<MemberReferenceExpression>()
                .Where(m => m.MemberName.Equals("RecId", StringComparison.OrdinalIgnoreCase) || m.MemberName.Equals("DataAreaId", StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Target)
                .Where(t => HoldsTable(t, table, types, members, catalog))
                .Select(t => t is ThisReferenceExpression ? "this" : ((IdentifierExpression)t).Identifier)
                .Distinct().ToList();
            // Exactly one record must hold the table; with none or several candidates tableNum
            // stays, since the owner would be ambiguous.
            if (owners.Count == 1)
            {
                Expression owner = owners[0] == "this" ? new ThisReferenceExpression() : new IdentifierExpression(owners[0]);
                call.ReplaceWith(new MemberReferenceExpression(owner, "TableId"));
            }
        }

        // 0/1 assigned to a Boolean field -> false/true
        foreach (AssignmentExpression assignment in body.Descendants.OfType<AssignmentExpression>().ToList())
        {
            // Only a plain "=" of the literal 0 or 1 to a member reference is considered.
            if (assignment is not { Operator: AssignmentOperatorType.Assign, Left: MemberReferenceExpression { Target: { } target } member, Right: PrimitiveExpression { Value: int value and (0 or 1) } literal })
                continue;
            string? table = KnownType(target, types, members, catalog)
                ?? (target.GetResolveResult()?.Type is { Kind: not TypeKind.Unknown, Name.Length: > 0 } knownType ? knownType.Name : null);
            // A field type ending in "Boolean", ignoring case, turns 1 into true and 0 into false.
            if (table is not null && catalog.FieldType(table, member.MemberName) is { } fieldType && fieldType.EndsWith("Boolean", StringComparison.OrdinalIgnoreCase))
                literal.ReplaceWith(new PrimitiveExpression(value == 1));
        }
    }
}
