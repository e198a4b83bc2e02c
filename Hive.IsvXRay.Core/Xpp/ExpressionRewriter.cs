using System.Globalization;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;
using static Hive.IsvXRay.Core.Xpp.XppReconstructor;

namespace Hive.IsvXRay.Core.Xpp;

internal static class ExpressionRewriter
{
    /// <summary>
    /// Keys are "HelperType.Method" as spelled by the call target; a lookup only hits when the call
    /// also has exactly two arguments.
    /// </summary>
    private static readonly Dictionary<string, BinaryOperatorType> BinaryHelpers = new()
    {
        ["EqualHelper.Equal"] = BinaryOperatorType.Equality,
        ["NotEqualHelper.NotEqual"] = BinaryOperatorType.InEquality,
        ["GreaterThanHelper.GreaterThan"] = BinaryOperatorType.GreaterThan,
        ["GreaterThanOrEqualHelper.GreaterThanOrEqual"] = BinaryOperatorType.GreaterThanOrEqual,
        ["LessThanHelper.LessThan"] = BinaryOperatorType.LessThan,
        ["LessThanOrEqualHelper.LessThanOrEqual"] = BinaryOperatorType.LessThanOrEqual,
        ["PlusHelper.Plus"] = BinaryOperatorType.Add,
        ["MinusHelper.Minus"] = BinaryOperatorType.Subtract,
        ["MultiplyHelper.Multiply"] = BinaryOperatorType.Multiply,
        ["DivideHelper.Divide"] = BinaryOperatorType.Divide,
        ["ShiftHelper.ShiftLeft"] = BinaryOperatorType.ShiftLeft,
        ["ShiftHelper.ShiftRight"] = BinaryOperatorType.ShiftRight,
    };

    /// <summary>
    /// Only a call with no arguments on XppObjectBase is replaced by one of these names.
    /// </summary>
    private static readonly Dictionary<string, string> KernelVariables = new(StringComparer.Ordinal)
    {
        ["GetApplVar"] = "appl",
        ["GetInfologVar"] = "infolog",
        ["GetClassFactoryVar"] = "classFactory",
    };

    // Kernel function names as compiled, and the X++ names they are written under.
    private static readonly Dictionary<string, string> Functions = new(StringComparer.Ordinal)
    {
        ["strfmt"] = "strFmt",
        ["delrspc"] = "strRTrim",
        ["dellspc"] = "strLTrim",
        ["remove"] = "strRem",
        ["objectToString"] = "any2Str",
        ["ObjectToString"] = "any2Str",
        ["endMonth"] = "endMth",
        ["EndMonth"] = "endMth",
        ["date2StrConvert"] = "date2Str",
        ["Date2StrConvert"] = "date2Str",
        ["compareStrings"] = "strCmp",
        ["CompareStrings"] = "strCmp",
        ["previousMonth"] = "prevMth",
        ["PreviousMonth"] = "prevMth",
        ["anytodate"] = "any2Date",
        ["Anytodate"] = "any2Date",
        ["Strlen"] = "strLen",
        ["Substr"] = "subStr",
        ["Strlwr"] = "strLwr",
        ["Strupr"] = "strUpr",
        ["StrScan"] = "strScan",
        ["Strrem"] = "strRem",
        ["Strkeep"] = "strKeep",
        ["insstr"] = "strIns",
        ["GetNullDate"] = "dateNull",
        ["delstr"] = "strDel",
        ["Strrep"] = "strRep",
        ["Strpoke"] = "strPoke",
        ["Strltrim"] = "strLTrim",
        ["Strrtrim"] = "strRTrim",
        ["curext"] = "curExt",
        ["curusrid"] = "curUserId",
        ["classidget"] = "classIdGet",
        ["qpeek"] = "conPeek",
        ["qlen"] = "conLen",
        ["qdel"] = "conDel",
        ["qins"] = "conIns",
        ["qfind"] = "conFind",
        ["qpoke"] = "conPoke",
        ["num2str"] = "num2Str",
        ["int2str"] = "int2Str",
        ["int642str"] = "int642Str",
        ["str2int"] = "str2Int",
        ["str2int64"] = "str2Int64",
        ["date2str"] = "date2Str",
        ["enum2str"] = "enum2Str",
        ["any2str"] = "any2Str",
        ["systemdateget"] = "systemDateGet",
        ["today"] = "today",
        ["Sleep"] = "sleep",
        ["Tableid"] = "tableId",
        ["Typename"] = "typeName",
    };

    // Enum-typed parameters of kernel functions and of query and form
    // methods, position by position; a null slot leaves the argument alone.
    // The first item names the type that must declare the method: null for
    // a free function, empty for any receiver.
    private static readonly Dictionary<string, (string Owner, string[] Parameters)> KernelEnumParameters = new(StringComparer.Ordinal)
    {
        ["date2Str"] = (null, new[] { null, null, null, null, null, null, null, "DateFlags" }),
        ["num2Str"] = (null, new[] { null, null, null, "DecimalSeparator", "ThousandSeparator" }),

        // Query methods take the enum their name says.
        ["joinMode"] = ("QueryBuildDataSource", new[] { "JoinMode" }),
        ["fetchMode"] = ("QueryBuildDataSource", new[] { "QueryFetchMode" }),
        ["orderMode"] = ("QueryBuildDataSource", new[] { "OrderMode" }),
        ["status"] = ("QueryBuildRange", new[] { "RangeStatus" }),

        // Form properties, on whatever receiver they are set.
        ["lookupButton"] = ("", new[] { "FormLookupButton" }),
        ["validTimeStateAutoQuery"] = ("", new[] { "ValidTimeStateAutoQuery" }),
        ["validTimeStateUpdate"] = ("", new[] { "ValidTimeStateUpdate" }),
        ["validTimeStateUpdateMode"] = ("", new[] { "ValidTimeStateUpdate" }),
        ["colorScheme"] = ("", new[] { "FormColorScheme" }),
    };

    public static void Run(BlockStatement body, string currentType, EnumIndex enums)
    {
        // Named arguments are reordered before any rewrite drops their names, since a bare
        // argument keeps only its position.
        ReorderNamedArguments(body);
        // Setters are spelled out while the symbols still resolve; after the rewrite the
        // assignment no longer has a property symbol.
        DotNetProperties(body);
        ArrayDefaults(body);
        // These run before the bottom-up pass so the indexers and assignments they build are the
        // ones the pass sees.
        FieldsById(body);

        // Bottom-up: each expression is examined only after the native
        // operations in its own subtree have been rewritten.
        foreach (var node in body.Descendants.Reverse().ToList())
        {
            // A node already detached by an earlier replacement in this pass has no parent and is
            // left alone.
            if (node is not Expression expression || expression.Parent == null)
                continue;
            // Enum naming goes first, so a cast literal is named before the cast is stripped;
            // extension handling precedes the general rewrite, and the first non-null result wins.
            var rewritten = EnumValue(expression, enums, currentType) ?? Extension(expression, currentType, enums) ?? Rewrite(expression, currentType);
            if (rewritten != null)
                expression.ReplaceWith(rewritten);
        }

        // A compound assignment leaves `x = x <op> __tempN;` behind, where
        // __tempN only shuttled a value between two native operation calls —
        // the rewriter turns both calls into C# operators, and the shuttle
        // assigns the variable to itself. It went in X++; in C# it says "this
        // assignment has no effect" everywhere the native code had one.
        var shuttles = new HashSet<string>(
            (body.Parent is MethodDeclaration method ? method.Parameters.Select(p => p.Name) : Array.Empty<string>())
                .Concat(body.Descendants.OfType<VariableDeclarationStatement>().SelectMany(d => d.Variables).Select(v => v.Name)),
            StringComparer.Ordinal);
        // Only names declared in this body or as its parameters count, so an assignment of a field
        // to itself is kept.
        foreach (var statement in body.Descendants.OfType<ExpressionStatement>().ToList())
        {
            if (statement.Expression is AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment &&
                assignment.Left is IdentifierExpression target && shuttles.Contains(target.Identifier) &&
                assignment.Right is IdentifierExpression value && value.Identifier == target.Identifier)
            {
                // Only a plain `x = x;` statement goes; an assignment that is part of a larger
                // expression is not an ExpressionStatement and stays.
                statement.Remove();
            }
        }
        // Compound assignments are formed only after the helpers have become `+` and `-`,
        // otherwise there is no binary operator to fold.
        CompoundAssignments(body);

        // Integer literals that kernel functions and query or form methods
        // take as enums are spelled out last.
        EnumArguments(body, enums);
    }

    // An index into an `EdtArray` carries a second argument the source
    // never wrote; only the index stays.
    private static void ArrayDefaults(BlockStatement body)
    {
        // Only two-argument indexers are considered, so an index that already has one argument is
        // never shortened further.
        foreach (var index in body.Descendants.OfType<IndexerExpression>().Where(i => i.Arguments.Count == 2).ToList())
        {
            if (index.GetSymbol() is not IProperty property)
                continue;
            if (property.DeclaringType?.FullName != "Microsoft.Dynamics.Ax.Xpp.EdtArray")
                continue;
            // The second argument is removed in place; the first, the index, stays where it is.
            index.Arguments.Last().Remove();
        }
    }

    // `buffer.LoadField(id)` and `buffer.FieldSetNum(id, value)` read and
    // write a field by its id: `buffer.(id)` and `buffer.(id) = value`.
    private static void FieldsById(BlockStatement body)
    {
        // The annotation marks the indexer as a field-by-id access, not an array index.
        static IndexerExpression Field(Expression buffer, Expression id)
        {
            var access = new IndexerExpression(buffer, id);
            access.AddAnnotation(FieldById.Instance);
            return access;
        }

        foreach (var invocation in body.Descendants.OfType<InvocationExpression>().ToList())
        {
            // Only calls on a receiver count, and a call already detached from the tree is
            // skipped.
            if (invocation.Target is not MemberReferenceExpression { Target: { } buffer } field ||
                invocation.Parent == null)
                continue;
            var arguments = invocation.Arguments.ToList();
            if (field.MemberName.Equals("LoadField", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1)
            {
                invocation.ReplaceWith(Field(buffer.Detach(), arguments[0].Detach()));
            }
            else if (field.MemberName.Equals("FieldSetNum", StringComparison.OrdinalIgnoreCase) && arguments.Count == 2 &&
                     invocation.Parent is ExpressionStatement)
            {
                invocation.ReplaceWith(new AssignmentExpression(Field(buffer.Detach(), arguments[0].Detach()), arguments[1].Detach()));
            }
        }
    }

    // A property of a .NET type outside the Dynamics namespaces is written
    // through its setter, as X++ calls it: `obj.Prop = value` becomes
    // `obj.set_Prop(value)`.
    private static void DotNetProperties(BlockStatement body)
    {
        foreach (var reference in body.Descendants.OfType<MemberReferenceExpression>().ToList())
        {
            // Indexers are left out; only named properties have a setter spelled after their name.
            if (reference.GetSymbol() is not IProperty { IsIndexer: false } property)
                continue;
            var ns = property.DeclaringType!.Namespace;
            // Properties of the Dynamics namespaces keep property syntax.
            if (ns.StartsWith("Dynamics.AX", StringComparison.Ordinal) || ns.StartsWith("Microsoft.Dynamics", StringComparison.Ordinal))
                continue;
            // Only a plain assignment used as a statement is rewritten; a compound assignment or
            // one used as a value keeps its form.
            if (reference.Parent is AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment &&
                assignment.Left == reference && assignment.Parent is ExpressionStatement)
            {
                assignment.ReplaceWith(new InvocationExpression(new MemberReferenceExpression(reference.Target.Detach(), "set_" + reference.MemberName),
                    assignment.Right.Detach()));
            }
        }
    }

    // An integer literal passed where a kernel function or a query or form
    // method takes an enum becomes the enum member it stands for, when the
    // receiver is of the type the table expects and the enum has such a
    // member.
    private static void EnumArguments(BlockStatement body, EnumIndex enums)
    {
        foreach (var invocation in body.Descendants.OfType<InvocationExpression>().ToList())
        {
            string function;
            Expression owner;
            switch (invocation.Target)
            {
                case IdentifierExpression identifier:
                    (function, owner) = (identifier.Identifier, null);
                    break;
                // A static call on a type is not a receiver call and never matches a table entry.
                case MemberReferenceExpression { Target: not TypeReferenceExpression } reference:
                    (function, owner) = (reference.MemberName, reference.Target);
                    break;
                default:
                    continue;
            }
            // A free function needs an unqualified call and a method needs a receiver; a mismatch
            // in either direction is skipped.
            if (function == null || !KernelEnumParameters.TryGetValue(function, out var entry) || (entry.Owner == null) != (owner == null))
                continue;
            if (entry.Owner is { Length: > 0 } requiredOwner)
            {
                var type = owner.GetResolveResult()?.Type;
                // An owner whose type does not resolve is accepted; only a known type that neither
                // is nor derives from the named type rules the call out.
                if (type is { Kind: not TypeKind.Unknown } && type.Name != requiredOwner && !type.GetAllBaseTypes().Any(t => t.Name == requiredOwner))
                    continue;
            }
            var arguments = invocation.Arguments.ToList();
            // Arguments past the table's entries, or table entries past the arguments, are
            // ignored.
            for (var position = 0; position < arguments.Count && position < entry.Parameters.Length; position++)
            {
                var enumName = entry.Parameters[position];
                if (enumName == null || arguments[position] is not PrimitiveExpression { Value: int or long })
                    continue;
                // For `num2Str` only the value 99 is spelled out.
                if (function == "num2Str" && !Equals(((PrimitiveExpression)arguments[position]).Value, 99))
                    continue;
                // A value the enum has no member for stays a literal.
                var name = enums.Member(enumName, Convert.ToInt64(((PrimitiveExpression)arguments[position]).Value, CultureInfo.InvariantCulture));
                if (name == null)
                    continue;
                arguments[position].ReplaceWith(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(enumName)), name));
            }
        }
    }

    // Named arguments are put back in parameter order: each takes the
    // position of the parameter it names, and a name the method does not
    // have goes last.
    private static void ReorderNamedArguments(BlockStatement body)
    {
        foreach (var invocation in body.Descendants.OfType<InvocationExpression>().ToList())
        {
            if (!invocation.Arguments.Any(a => a is NamedArgumentExpression))
                continue;
            if (invocation.GetSymbol() is not IMethod method)
                continue;
            // Positional arguments keep their index; a named one takes its parameter's index, and
            // an unknown name (-1) sorts last. The stable sort keeps ties in source order.
            foreach (var argument in invocation.Arguments
                .Select((argument, position) => (Expression: argument, Position: argument is NamedArgumentExpression named
                    ? method.Parameters.ToList().FindIndex(p => p.Name == named.Name)
                    : position))
                .OrderBy(a => a.Position is < 0 ? int.MaxValue : a.Position)
                .Select(a => a.Expression.Detach())
                .ToList())
            {
                // Every argument was detached above, so adding them back rebuilds the list in the
                // new order.
                invocation.Arguments.Add(argument);
            }
        }
    }

    // Calls the compiler routed through hosts, helpers and extension
    // classes, back to the call the source made.
    private static Expression Extension(Expression e, string currentType, EnumIndex enums)
    {
        // `__GetExtensionFromHost__(x).member` is the member of x itself; on
        // `this`, the bare member.
        if (e is MemberReferenceExpression { Target: InvocationExpression { Target: MemberReferenceExpression { MemberName: "__GetExtensionFromHost__" } } getter } &&
            getter.Arguments.Count == 1)
        {
            var host = getter.Arguments.First().Unwrap();
            // The host can appear as a real `this` node or as an identifier spelled "this"; both
            // become the bare member.
            if (host is ThisReferenceExpression or IdentifierExpression { Identifier: "this" })
                return new IdentifierExpression(((MemberReferenceExpression)e).MemberName);
            return new MemberReferenceExpression(getter.Arguments.First().Detach(), ((MemberReferenceExpression)e).MemberName);
        }

        // A member of an extension enum's `_Values` holder belongs to the
        // enum the extension extends.
        if (e is MemberReferenceExpression { Target: TypeReferenceExpression { Type: var valuesType } } enumMember &&
            TypeName(valuesType) is { } values && values.EndsWith("_Values", StringComparison.Ordinal) &&
            !enums.IsEnum(values[..^"_Values".Length]) &&
            EnumOfExtension(values[..^"_Values".Length], enums) is { } baseEnum)
        {
            return new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(baseEnum)), enumMember.MemberName);
        }

        if (e is not InvocationExpression call)
            return null;

        // `GetConcreteTable()` without arguments is its receiver.
        if (call.Target is MemberReferenceExpression { MemberName: "GetConcreteTable" } table && !call.Arguments.Any())
            return table.Target.Detach();

        // Everything below only applies to static calls on a named type.
        if (call.Target is not MemberReferenceExpression { Target: TypeReferenceExpression ownerType } target)
            return null;
        var owner = TypeName(ownerType.Type);
        var args = call.Arguments.ToList();

        // `MakeCoCNextCall("method", ..., args)` is the `next method(args)`
        // of a chain-of-command wrapper.
        if (target.MemberName == "MakeCoCNextCall" && args.Count >= 2 && args[0] is PrimitiveExpression { Value: string nextMethod })
        {
            // The first two arguments are the method name and one more value; only the rest are
            // the call's own arguments.
            var next = new InvocationExpression(new IdentifierExpression(nextMethod), args.Skip(2).Select(a => a.Detach()));
            next.AddAnnotation(NextCall.Instance);
            return next;
        }

        // A thrown exception number is the member of the Exception enum; any
        // other value is thrown as it is.
        if (owner == "XppExceptions" && target.MemberName == "Throw" && args.Count == 1)
        {
            // A code the Exception enum does not name is thrown as the raw argument.
            return args[0].Unwrap() is PrimitiveExpression { Value: int code } && enums.Member("Exception", code) is { } exceptionMember
                ? new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType("Exception")), exceptionMember)
                : args[0].Detach();
        }

        // A query run made from a named query without arguments is
        // `new QueryRun(queryStr(Name))`; otherwise it is made from the
        // arguments, and an `Args` built around nothing but a query is that
        // query.
        if (owner == "ReflectionCallHelper" && target.MemberName == "MakeNewQueryRunObj" && args.Count == 2 &&
            args[0].Unwrap() is PrimitiveExpression { Value: string queryName })
        {
            // An empty name or a non-null second argument means the run is built from that
            // argument, not from the name.
            if (queryName.Length == 0 || args[1].Unwrap() is not NullReferenceExpression)
            {
                // An `Args` with exactly two arguments whose first is null is unwrapped to its
                // second; anything else is passed as it stands.
                return new ObjectCreateExpression(new SimpleType("QueryRun"), args[1].Unwrap() is ObjectCreateExpression { Arguments: { Count: 2 } } packed && TypeName(packed.Type) == "Args" &&
                    packed.Arguments.First().Unwrap() is NullReferenceExpression
                    ? packed.Arguments.Last().Detach() : args[1].Detach());
            }
            return new ObjectCreateExpression(new SimpleType("QueryRun"), new InvocationExpression(new IdentifierExpression("queryStr"), new IdentifierExpression(queryName)));
        }

        // Calls into the current type are left for the `this` rules below.
        if (owner != currentType && target.MemberName != "__GetExtensionFromHost__")
        {
            if (enums.IsExtensionMethod(owner, target.MemberName) && args.Count > 0)
            {
                return new InvocationExpression(new MemberReferenceExpression(args[0].Detach(), target.MemberName), args.Skip(1).Select(a => a.Detach()));
            }
            // A static method of an extension class is called on the type
            // the class extends.
            if (enums.ExtendedType(owner) is { } extended && extended.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                return new InvocationExpression(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(extended)), target.MemberName), args.Select(a => a.Detach()));
            }
        }
        // An extension method resolved by the type system is moved onto its first argument as the
        // receiver.
        if (owner != currentType && args.Count > 0 && call.GetSymbol() is IMethod { IsExtensionMethod: true, IsStatic: true })
        {
            return new InvocationExpression(new MemberReferenceExpression(args[0].Detach(), target.MemberName), args.Skip(1).Select(a => a.Detach()));
        }
        // A static method declared on an `[ExtensionOf]` class is called on
        // the type it extends.
        if (call.GetSymbol() is IMethod { IsStatic: true, IsExtensionMethod: false } method
            && method.DeclaringTypeDefinition is { } declaring
            && ExtendedType(declaring) is { } extendedType)
        {
            return new InvocationExpression(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(extendedType)), target.MemberName),
                args.Select(a => a.Detach()));
        }
        // A call on `this` inside an extension class, or of an extension
        // method, is an instance call on `this`.
        if (owner == currentType && args.Count > 0 && args[0].Unwrap() is ThisReferenceExpression
            && (currentType.EndsWith("_Extension", StringComparison.Ordinal) ||
                call.GetSymbol() is IMethod { IsExtensionMethod: true }))
        {
            return new InvocationExpression(new MemberReferenceExpression(new ThisReferenceExpression(), target.MemberName), args.Skip(1).Select(a => a.Detach()));
        }
        if (owner == "Guid" && target.MemberName == "NewGuid" && args.Count == 0)
            return new InvocationExpression(new IdentifierExpression("newGuid"));
        if (owner is "PredefinedFunctions" or "Global")
            return NameToId(target.MemberName, args, enums);
        return null;
    }

    // The base enum an extension enum's name starts with: the longest prefix
    // before a `_` that names an enum, or else the part before a trailing
    // `_...Extension`.
    private static string EnumOfExtension(string name, EnumIndex enums)
    {
        // The search starts at the last underscore and moves left, so the longest prefix that is a
        // known enum wins; e.g. for "A_B_C" "A_B" is tried before "A".
        for (var split = name.LastIndexOf('_'); split > 0; split = name.LastIndexOf('_', split - 1))
        {
            if (enums.IsEnum(name[..split]))
                return name[..split];
        }
        var separator = name.LastIndexOf('_');
        // The fallback drops only the last segment, and only when that segment ends in "Extension"
        // in any casing.
        return separator > 0 && name[(separator + 1)..].EndsWith("Extension", StringComparison.OrdinalIgnoreCase) ? name[..separator] : null;
    }

    internal static string ExtendedType(ITypeDefinition type)
    {
        var attribute = type.GetAttributes().FirstOrDefault(a => a.AttributeType.Name is "ExtensionOf" or "ExtensionOfAttribute");
        // The attribute's first argument must be a non-empty plain identifier; anything else gives
        // null.
        return attribute?.FixedArguments.FirstOrDefault().Value is string name && name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_') ? name : null;
    }

    // The name-to-id functions, called with literal names, are the
    // compile-time intrinsics that name the element.
    private static Expression NameToId(string function, List<Expression> args, EnumIndex enums)
    {
        // The function name is matched in any casing; each case also needs literal arguments, else
        // the call is left unchanged.
        switch (function.ToLowerInvariant())
        {
            case "tablename2id" when args.Count == 1 && Text(args[0]) is { } table:
                return Call("tableNum", table);
            case "fieldname2id" when args.Count == 2 && Table(args[0]) is { } fieldTable && Text(args[1]) is { } field:
                return Call("fieldNum", fieldTable, field);
            case "indexname2id" when args.Count == 2 && Table(args[0]) is { } indexTable && Text(args[1]) is { } index:
                return Call("indexNum", indexTable, index);
            case "typename2id" when args.Count == 1 && Text(args[0]) is { } type:
                // An enum's name gives its enum number; any other type is an
                // extended data type.
                return Call(enums.IsEnum(type) ? "enumNum" : "extendedTypeNum", type);
            case "configurationkeynum" when args.Count == 1 && Text(args[0]) is { } key:
                return Call("configurationKeyNum", key);
            case "enumname2id" when args.Count == 1 && Text(args[0]) is { } enumeration:
                return Call("enumNum", enumeration);
        }
        return null;

        static string Text(Expression e) => e.Unwrap() is PrimitiveExpression { Value: string text } ? text : null;

        // A table named by `tableNum(Name)` or by `tablename2id("Name")`.
        static string Table(Expression e) => e.Unwrap() switch
        {
            InvocationExpression { Target: IdentifierExpression { Identifier: "tableNum" } } call when call.Arguments.Count == 1 && call.Arguments.First() is IdentifierExpression name => name.Identifier,
            InvocationExpression { Target: MemberReferenceExpression { MemberName: "Tablename2id" or "tablename2id" } } call when call.Arguments.Count == 1 => Text(call.Arguments.First()),
            _ => null,
        };

        static InvocationExpression Call(string function, params string[] names) => new InvocationExpression(
            new IdentifierExpression(function), names.Select(n => new IdentifierExpression(n)));
    }

    // A literal cast to an enum, or assigned to or compared with a field
    // whose enum the index knows, is the named enum member.
    private static Expression EnumValue(Expression e, EnumIndex enums, string currentType)
    {
        // A member is named only when the cast type is an enum that has a member for this value;
        // otherwise the cast stays for Rewrite to strip.
        if (e is CastExpression { Type: var cast, Expression: PrimitiveExpression { Value: int or long or short or byte } literal } &&
            enums.Member(TypeName(cast), Convert.ToInt64(literal.Value, CultureInfo.InvariantCulture)) is { } renamed)
        {
            return new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(TypeName(cast))), renamed);
        }
        if (e is not PrimitiveExpression { Value: int number })
            return null;
        // The literal counts only as the right side of a plain assignment or of `==`/`!=`.
        var compared = e.Parent switch
        {
            AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment when assignment.Right == e => assignment.Left,
            BinaryOperatorExpression { Operator: BinaryOperatorType.Equality or BinaryOperatorType.InEquality } binary when binary.Right == e => binary.Left,
            _ => null,
        };
        if (compared?.Unwrap() is MemberReferenceExpression { Target: { } owner } field &&
            TableOf(owner, currentType) is { } table &&
            enums.FieldEnum(table, field.MemberName) is { } fieldEnum &&
            enums.Member(fieldEnum, number) is { } member)
        {
            return new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(fieldEnum)), member);
        }
        return null;
    }

    // The table a field's owner stands for: the current type for `this`,
    // otherwise the name of the type the owner resolves to.
    private static string TableOf(Expression owner, string currentType) =>
        owner.Unwrap() is ThisReferenceExpression ? currentType :
        owner.GetResolveResult()?.Type.Name is { Length: > 0 } name && name != "?" ? name :
        null;

    private static Expression Rewrite(Expression e, string currentType)
    {
        switch (e)
        {
            case CastExpression cast:
                // Casts are dropped everywhere, after EnumValue had its chance at an enum cast.
                return cast.Expression.Detach();
            case NamedArgumentExpression named:
                return named.Expression.Detach();
            case ParenthesizedExpression { Expression: var inner }:
                return inner.Detach();
            case DefaultValueExpression:
                return new NullReferenceExpression();
            case InvocationExpression call:
                return Call(call, currentType);
            case MemberReferenceExpression member:
                return Member(member, currentType);
            case IdentifierExpression identifier:
                return Identifier(identifier, currentType);
            case UnaryOperatorExpression { Operator: UnaryOperatorType.Not } negation:
                return Not(negation);
            // `x ?? throw ...` keeps only `x`.
            case BinaryOperatorExpression { Operator: BinaryOperatorType.NullCoalescing, Right: ThrowExpression } coalesce:
                return coalesce.Left.Detach();
            case BinaryOperatorExpression compare:
                return Compare(compare);
            case ConditionalExpression { TrueExpression: MemberReferenceExpression { MemberName: "Yes", Target: TypeReferenceExpression yes }, FalseExpression: MemberReferenceExpression no } yesNo:
                // The boolean the enum takes apart, put back together.
                return no.MemberName == "No" && no.Target is TypeReferenceExpression noType && TypeName(yes.Type) == "NoYes" && TypeName(noType.Type) == "NoYes"
                    ? yesNo.Condition.Detach() : null;
            case ConditionalExpression { Condition: IsExpression { Type: { } t } test, FalseExpression: NullReferenceExpression } conditional:
                // `(expression is type) ? expression : null` is what the
                // source spelled `expression as type`.
                return conditional.TrueExpression?.ToString() == test.Expression?.ToString()
                    ? new AsExpression(conditional.TrueExpression.Detach(), t.Detach())
                    : null;
            default:
                return null;
        }
    }

    // A comparison with false (0, false or NoYes::No): `(c ? 1 : 0) != 0` is
    // `c`, `c ? x : false` is `c && x` and `c ? true : y` is `c || y`; inside
    // a condition a plain value compared with 0 or NoYes::No is the value
    // itself. `==` negates the result.
    private static Expression Compare(BinaryOperatorExpression compare)
    {
        if (compare.Operator is not (BinaryOperatorType.Equality or BinaryOperatorType.InEquality) || !IsFalse(compare.Right))
            return null;
        var holds = compare.Operator == BinaryOperatorType.InEquality;
        // `c ? 1 : 0` compared with false is `c` itself for `!=`, `!c` for `==`.
        if (compare.Left is ConditionalExpression { TrueExpression: PrimitiveExpression { Value: 1 }, FalseExpression: PrimitiveExpression { Value: 0 } } flag)
            return Holds(flag.Condition.Detach());
        if (compare.Left is ConditionalExpression conditional)
        {
            Expression combined = null;
            if (IsFalse(conditional.FalseExpression))
                combined = new BinaryOperatorExpression(conditional.Condition.Detach(), BinaryOperatorType.ConditionalAnd, conditional.TrueExpression.Detach());
            else if (IsTrue(conditional.TrueExpression))
                combined = new BinaryOperatorExpression(conditional.Condition.Detach(), BinaryOperatorType.ConditionalOr, conditional.FalseExpression.Detach());
            return combined != null ? Holds(combined) : null;
        }
        // A bare value compared with 0 is simplified only inside a condition, where its truth is
        // all that matters; elsewhere the comparison stays.
        if (compare.Right is PrimitiveExpression { Value: 0 } && compare.Left is IdentifierExpression or MemberReferenceExpression or InvocationExpression && IsCondition(compare))
            return Holds(compare.Left.Detach());
        if (IsNoYesNo(compare.Right) && IsCondition(compare))
            return Holds(compare.Left.Detach());
        return null;

        // For `==` the result is wrapped in `!`, since equal to false means not holding.
        Expression Holds(Expression expression) => holds ? expression : new UnaryOperatorExpression(UnaryOperatorType.Not, expression);
    }

    private static Expression Not(UnaryOperatorExpression negation) => negation.Expression switch
    {
        BinaryOperatorExpression { Operator: BinaryOperatorType.Equality } equal => new BinaryOperatorExpression(equal.Left.Detach(), BinaryOperatorType.InEquality, equal.Right.Detach()),
        BinaryOperatorExpression { Operator: BinaryOperatorType.InEquality } unequal => new BinaryOperatorExpression(unequal.Left.Detach(), BinaryOperatorType.Equality, unequal.Right.Detach()),
        UnaryOperatorExpression { Operator: UnaryOperatorType.Not } inner => inner.Expression.Detach(),
        _ => null,
    };

    /// <summary>
    /// TrueFalse wrappers are seen through, so a comparison inside one still counts as a condition
    /// when the wrapper is one.
    /// </summary>
    private static bool IsCondition(Expression e) => e.Parent switch
    {
        IfElseStatement c => c.Condition == e,
        WhileStatement loop => loop.Condition == e,
        BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalAnd or BinaryOperatorType.ConditionalOr } binary => IsCondition(binary),
        UnaryOperatorExpression { Operator: UnaryOperatorType.Not } negation => IsCondition(negation),
        ParenthesizedExpression paren => IsCondition(paren),
        InvocationExpression { } call when call.IsStatic("TrueFalseHelper", "TrueFalse") => IsCondition(call),
        _ => false,
    };

    private static bool IsNoYesNo(Expression e) =>
        e is MemberReferenceExpression { Target: TypeReferenceExpression { Type: var type }, MemberName: "No" } && TypeName(type) is "NoYes" or "NoYes_Values";

    private static bool IsFalse(Expression e) => e is PrimitiveExpression { Value: 0 or false } || IsNoYesNo(e);

    private static bool IsTrue(Expression e) => e is PrimitiveExpression { Value: 1 or true } ||
        e is MemberReferenceExpression { Target: TypeReferenceExpression { Type: var t }, MemberName: "Yes" } && TypeName(t) is "NoYes" or "NoYes_Values";

    private static Expression Call(InvocationExpression call, string currentType)
    {
        // In a form extension, `this.design().controlName("Name")` is the
        // control under its own name.
        if (currentType.EndsWith("_Extension", StringComparison.OrdinalIgnoreCase) &&
            call.Target is MemberReferenceExpression { MemberName: "controlName", Target: InvocationExpression { Target: MemberReferenceExpression { MemberName: "design", Target: ThisReferenceExpression } } design }
            )
        {
            // The name becomes an identifier only when it is a valid one and `design()` takes no
            // arguments.
            if (!design.Arguments.Any() && call.Arguments.Count == 1 && call.Arguments.First() is PrimitiveExpression { Value: string controlName } && IsIdentifier(controlName))
                return new IdentifierExpression(controlName);
        }
        // `buffer.getFieldValue("Field")` and `buffer.setFieldValue("Field", value)` are the field read and written.
        if (call.Target is MemberReferenceExpression { MemberName: "getFieldValue" or "setFieldValue" } fieldAccess && fieldAccess.Target != null)
        {
            // Only a literal field name that is a valid identifier becomes member access.
            if (call.Arguments.First() is PrimitiveExpression { Value: string field } && IsIdentifier(field))
            {
                if (fieldAccess.MemberName == "getFieldValue" && call.Arguments.Count == 1)
                    return new MemberReferenceExpression(fieldAccess.Target.Detach(), field);
                if (fieldAccess.MemberName == "setFieldValue" && call.Arguments.Count == 2 && call.Parent is ExpressionStatement)
                    return new AssignmentExpression(new MemberReferenceExpression(fieldAccess.Target.Detach(), field), call.Arguments.Last().Detach());
            }
        }
        // In a form extension, `dataSource("Table")` is the data source `Table_ds`.
        if (currentType.EndsWith("_Extension", StringComparison.OrdinalIgnoreCase) &&
            call.Target is MemberReferenceExpression { MemberName: "dataSource", Target: ThisReferenceExpression } or IdentifierExpression { Identifier: "dataSource" } &&
            call.Arguments.Count == 1)
        {
            if (call.Arguments.First() is PrimitiveExpression { Value: string table } && IsIdentifier(table))
            {
                var dataSource = new IdentifierExpression(table + "_ds");
                dataSource.AddAnnotation(DataSourceReference.Instance);
                return dataSource;
            }
        }
        // The cursor of such a data source is the table buffer of the same name.
        if (call.Target is MemberReferenceExpression { MemberName: "cursor", Target: IdentifierExpression { Identifier: { } cursor } dataSourceName } && !call.Arguments.Any() &&
            dataSourceName.Annotation<DataSourceReference>() != null)
        {
            // The data-source annotation guarantees the name ends in "_ds"; three characters are
            // dropped, e.g. "CustTable_ds" gives "CustTable".
            return new IdentifierExpression(cursor[..^3]);
        }

        // A backquoted name called bare is a member of this object.
        if (call.Target is IdentifierExpression { Identifier: var backquoted } bare && backquoted.StartsWith('`'))
            bare.ReplaceWith(new MemberReferenceExpression(new ThisReferenceExpression(), backquoted));

        var args = call.Arguments.ToList();
        if (call.Target is MemberReferenceExpression { MemberName: { } memberName, Target: { } reference } &&
            reference is not TypeReferenceExpression &&
            memberName.Equals("MakeReflectionCall", StringComparison.OrdinalIgnoreCase) &&
            args.Count >= 1 && args[0] is PrimitiveExpression { Value: string reflectionMethod })
        {
            // `obj.MakeReflectionCall("method", args)` is the late-bound
            // call `obj.method(args)`.
            var reflectionArguments = args.Count == 2 ? LateBoundArguments(args[1]) : null;

            // Otherwise the arguments follow the name, as long as none of
            // them is an array.
            reflectionArguments ??= args.Skip(1).Any(a => a.GetResolveResult()?.Type.Kind == TypeKind.Array) ? null : args.Skip(1).ToList();
            if (reflectionArguments != null)
            {
                return new InvocationExpression(new MemberReferenceExpression(reference.Detach(), reflectionMethod), reflectionArguments.Select(a => a.Detach()));
            }
        }
        if (call.Target is MemberReferenceExpression { Target: TypeReferenceExpression helperType } helperTarget)
        {
            var helper = TypeName(helperType.Type);
            var methodName = helperTarget.MemberName;
            // The engine's operator helpers are the operators they implement.
            if (BinaryHelpers.TryGetValue(helper + "." + methodName, out var binary) && args.Count == 2)
                return new BinaryOperatorExpression(args[0].Detach(), binary, args[1].Detach());
            switch (helper)
            {
                case "UnaryMinusHelper":
                    if (args.Count == 1)
                        return new UnaryOperatorExpression(UnaryOperatorType.Minus, args[0].Detach());
                    break;
                case "CastHelper":
                    // A map-backed record's method is called under the type the X++ cast named.
                    if (methodName == "CastCommon" && args.Count == 3 && args[1] is MemberReferenceExpression { MemberName: "TargetIsMap" } &&
                        helperTarget.TypeArguments.FirstOrDefault() is { } typeArg &&
                        call.Parent is MemberReferenceExpression { Parent: InvocationExpression } mapMethodAccess && mapMethodAccess.Target == call)
                    {
                        // The annotation sits on the member access that uses the cast, so the
                        // method call later names the map type.
                        mapMethodAccess.AddAnnotation(new MapCall(TypeName(typeArg)));
                        return args[0].Detach();
                    }
                    // Any other CastHelper call is handled like the pass-through helpers.
                    goto case "TrueFalseHelper";
                case "TrueFalseHelper":
                case "EdtHelper":
                    // The helpers only carry their first argument through.
                    if (args.Count >= 1)
                        return args[0].Detach();
                    break;
                case "LabelHelper":
                    // A label id, qualified by its label file unless it already is.
                    if (methodName == "GetLabel" && args.Count == 2 && args[0] is PrimitiveExpression { Value: string alias } && args[1] is PrimitiveExpression { Value: string label })
                        return new PrimitiveExpression(label.StartsWith('@') ? label : "@" + alias + ":" + label);
                    break;
                case "string":
                    if (methodName == "IsNullOrEmpty" && args.Count == 1)
                        return new UnaryOperatorExpression(UnaryOperatorType.Not, args[0].Detach());
                    break;
                case "Global":
                    return new InvocationExpression(new IdentifierExpression(methodName), args.Select(a => a.Detach()));
                case "XppObjectBase":
                    // The kernel's global variables.
                    if (args.Count == 0 && KernelVariables.TryGetValue(methodName, out var special))
                        return new IdentifierExpression(special);
                    // `MakeReflectionCallOnObjectType(obj, "method", args)`
                    // is the late-bound call `obj.method(args)`.
                    if (methodName == "MakeReflectionCallOnObjectType" && args.Count >= 2 && args[1] is PrimitiveExpression { Value: string symbol })
                    {
                        var lateBound = args.Count == 3 ? LateBoundArguments(args[2]) : null;
                        lateBound ??= args.Skip(2).Any(a => a.GetResolveResult()?.Type.Kind == TypeKind.Array) ? null : args.Skip(2).ToList();
                        if (lateBound != null)
                            return new InvocationExpression(new MemberReferenceExpression(args[0].Detach(), symbol), lateBound.Select(a => a.Detach()));
                    }
                    break;
                case "PredefinedFunctions":
                    return PredefinedFunction(methodName, args);
            }
            return null;
        }

        // A backquoted member call carries, after each optional argument, a
        // flag saying whether the parameter was left at its default; the
        // call keeps the arguments up to the first one left at its default,
        // without the flags.
        if (call.Target is MemberReferenceExpression { MemberName: { Length: > 0 } late } lateCall && late[0] == '`')
        {
            var lateArgs = new List<Expression>();
            var parameters = call.GetSymbol() is IMethod symbol
                ? symbol.Parameters.Select(p => p.Name).ToList()
                : args.Select((a, i) => i == args.Count - 1 && a is PrimitiveExpression { Value: bool } ? "_IsDefaultSet" : "p" + i).ToList();
            for (var i = 0; i < args.Count; i++)
            {
                var next = i + 1 < parameters.Count && parameters[i + 1].EndsWith("_IsDefaultSet", StringComparison.Ordinal) && i + 1 < args.Count
                    ? args[i + 1] : null;
                // A flag of true means that parameter was left at its default; it and everything
                // after it are dropped.
                if (next is PrimitiveExpression { Value: true })
                    break;
                lateArgs.Add(args[i]);
                if (next != null)
                    i++; // the flag is consumed with its argument
            }
            // The leading backquote is dropped from the member name.
            return new InvocationExpression(new MemberReferenceExpression(lateCall.Target.Detach(), late[1..]), lateArgs.Select(a => a.Detach()));
        }

        if (call.Target is MemberReferenceExpression { MemberName: "VerifyKernelClass" } verifyCall && !args.Any())
            return verifyCall.Target.Detach();

        // `x.GetMapTable()` is the record itself.
        if (call.Target is MemberReferenceExpression { MemberName: "GetMapTable" } hostCall && !args.Any())
            return hostCall.Target.Detach();

        // A call on `base` is `super(...)`.
        if (call.Target is MemberReferenceExpression { Target: BaseReferenceExpression })
            return new InvocationExpression(new IdentifierExpression("super"), args.Select(a => a.Detach()));

        // An extension method called by bare name with `this` as its first argument is an instance call on `this`.
        if (call.Target is IdentifierExpression name && call.GetSymbol() is IMethod { IsExtensionMethod: true } && args.Count > 0 && args.First() is ThisReferenceExpression)
            return new InvocationExpression(new MemberReferenceExpression(new ThisReferenceExpression(), name.Identifier), args.Skip(1).Select(a => a.Detach()));

        // Field access by name on a record of a known table.
        if (call.Target is MemberReferenceExpression { MemberName: "getFieldValue" } getter && args.Count == 1 &&
            IsConcreteBuffer(getter.Target) &&
            args.First() is PrimitiveExpression { Value: string fieldName } && IsIdentifier(fieldName))
        {
            return new MemberReferenceExpression(getter.Target.Detach(), fieldName);
        }
        if (call.Target is MemberReferenceExpression { MemberName: "setFieldValue" } set && args.Count == 2 &&
            IsConcreteBuffer(set.Target) &&
            args.First() is PrimitiveExpression { Value: string setFieldName } && IsIdentifier(setFieldName) &&
            call.Parent is ExpressionStatement)
        {
            return new AssignmentExpression(new MemberReferenceExpression(set.Target.Detach(), setFieldName), args.Last().Detach());
        }

        // A bare call to a method is qualified: by `this` for an instance
        // method, by its class (or the type its class extends) for a static one.
        if (call.Target is IdentifierExpression { } member && call.GetSymbol() is IMethod method && !member.Identifier.StartsWith("localFunction", StringComparison.Ordinal))
        {
            member.ReplaceWith(method.IsStatic
                ? new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType((method.DeclaringTypeDefinition is { } declaring ? ExtendedType(declaring) : null) ?? method.DeclaringType?.Name ?? currentType)), member.Identifier)
                : new MemberReferenceExpression(new ThisReferenceExpression(), member.Identifier));
        }
        return null;
    }

    private static bool IsConcreteBuffer(Expression target) =>
        target.Unwrap() is ThisReferenceExpression ||
        target.GetResolveResult()?.Type.Name is { Length: > 0 } name and not ("Common" or "?" or "Object" or "object");

    // A name usable as an identifier.
    private static bool IsIdentifier(string name) => name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    // The elements of a late-bound argument array.
    private static List<Expression> LateBoundArguments(Expression array) => array switch
    {
        null => new(),
        ArrayCreateExpression { Initializer: { } initializer } => initializer.Elements.ToList(),
        // `new object[0]` passes no arguments.
        ArrayCreateExpression { Arguments: { Count: 1 } a } when a.First() is PrimitiveExpression { Value: 0 } => new(),
        _ => null,
    };

    private static Expression PredefinedFunction(string name, List<Expression> args)
    {
        switch (name)
        {
            case "ttsbegin" or "ttsabort" or "ttscommit" when args.Count == 0:
                return new IdentifierExpression(name);

            case "GetNullString" when args.Count == 0:
                return new PrimitiveExpression(string.Empty);

            case "GetNullDateTime" when args.Count == 0:
                return new InvocationExpression(new IdentifierExpression("utcDateTimeNull"));

            case "classidget" when args.Count == 2:
                return new InvocationExpression(new IdentifierExpression("classIdGet"), args[0].Detach());

            // A field id looked up on a record's table handle is `fieldNum` of the record's table.
            case "Fieldname2id" when args.Count == 2 && args[1] is PrimitiveExpression { Value: string fieldName } &&
                args[0] is InvocationExpression { Target: MemberReferenceExpression { MemberName: "__tablehandle", Target: { } owner } } &&
                owner.GetResolveResult()?.Type is { Name: var type } && !string.IsNullOrEmpty(type) && type != "?":
                return new InvocationExpression(new IdentifierExpression("fieldNum"), new IdentifierExpression(type), new IdentifierExpression(fieldName));

            case "newBinNode" or "newFieldExpr" or "Where":
                return null;
        }

        // `strFmt(text, args)` was compiled with its arguments packed into an array.
        if (name == "strfmt" && args.Count == 2 && args[1].Unwrap() is ArrayCreateExpression { Initializer: { } packed })
            args = new[] { args[0] }.Concat(packed.Elements).ToList();

        var lowered = Functions.TryGetValue(name, out var renamed)
            ? renamed
            : char.ToLowerInvariant(name[0]) + name[1..];
        return new InvocationExpression(new IdentifierExpression(lowered), args.Select(a => a.Detach()));
    }

    private static Expression Member(MemberReferenceExpression member, string currentType)
    {
        switch (member.Target)
        {
            case TypeReferenceExpression { Type: var type }:
                var owner = TypeName(type);
                if (owner == currentType)
                {
                    // A static field or property of the current type is
                    // named without its type.
                    if (member.GetSymbol() is IField { IsStatic: true } or IProperty { IsStatic: true } && member.Parent is not InvocationExpression)
                        return new IdentifierExpression(member.MemberName).CopyAnnotationsFrom(member);
                }
                if (owner == "ContainerHelper" && member.MemberName == "connull")
                    return new InvocationExpression(new IdentifierExpression("conNull"));
                // An enum's `_Values` holder stands for the enum itself.
                if (owner.EndsWith("_Values", StringComparison.Ordinal))
                {
                    // E.g. "NoYes_Values.Yes" becomes "NoYes.Yes".
                    var renamed = owner[..^"_Values".Length];
                    return new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(renamed)), member.MemberName);
                }
                if (IdReference(owner, member.MemberName, member.GetSymbol()) is { } id)
                    return id;
                break;
            case ThisReferenceExpression or BaseReferenceExpression:
                // Only instance fields lose `this`; properties and static fields keep their
                // receiver.
                if (member.GetSymbol() is IField { IsStatic: false })
                    return new IdentifierExpression(member.MemberName);
                break;
        }
        return null;
    }

    private static Expression Identifier(IdentifierExpression identifier, string currentType)
    {
        if (IdReference(currentType, identifier.Identifier, identifier.GetSymbol()) is { } id)
            return id;
        // A name used as a call target is left for Call to qualify.
        if (identifier.Parent is InvocationExpression call && call.Target == identifier)
            return null;
        return identifier.GetSymbol() is IProperty { IsStatic: false } property
            ? new MemberReferenceExpression(new ThisReferenceExpression(), property.Name)
            : null;
    }

    // `__k_<name>_ID` is `fieldNum(<type>, <name>)`, or `indexNum` when the
    // name ends in `_Idx`; `__k_<name>Id` is `classNum(<name>)` when declared
    // on a class that is not a table, `tableNum(<name>)` otherwise.
    private static Expression IdReference(string type, string name, ISymbol symbol)
    {
        if (!name.StartsWith("__k_", StringComparison.Ordinal))
            return null;
        if (!name.EndsWith("_ID", StringComparison.Ordinal))
        {
            // The length check keeps at least one character between "__k_" and "Id", e.g.
            // "__k_XId" gives "X".
            if (!name.EndsWith("Id", StringComparison.Ordinal) || name.Length <= 6)
                return null;
            var target = name[4..^2];
            // Declared on a class that is not a table, the name refers to a class; otherwise,
            // including an unresolved symbol, to a table.
            var isClass = symbol is IMember { DeclaringTypeDefinition: { Kind: TypeKind.Class } declaringClass } && !IsTable(declaringClass);
            return new InvocationExpression(new IdentifierExpression(isClass ? "classNum" : "tableNum"), new IdentifierExpression(target));
        }
        // E.g. "__k_Name_ID" gives "Name"; "__k_Key_Idx_ID" gives "Key" as an index.
        var member = name[4..^3];
        var function = "fieldNum";
        if (member.EndsWith("_Idx", StringComparison.Ordinal))
        {
            member = member[..^4];
            function = "indexNum";
        }
        return new InvocationExpression(new IdentifierExpression(function), new IdentifierExpression(type), new IdentifierExpression(member));
    }

    private static void CompoundAssignments(BlockStatement body)
    {
        // `x = x + y` and `x = x - y` are `x += y` and `x -= y`.
        foreach (var assignment in body.Descendants.OfType<AssignmentExpression>().ToList())
        {
            // Left and right operand are matched as printed text; only the left operand of the
            // binary must repeat the target, so `x = y + x` stays.
            if (assignment.Operator == AssignmentOperatorType.Assign && assignment.Right is BinaryOperatorExpression binary &&
                binary.Operator is BinaryOperatorType.Add or BinaryOperatorType.Subtract && binary.Left?.ToString() == assignment.Left?.ToString())
            {
                var op = binary.Operator == BinaryOperatorType.Add ? AssignmentOperatorType.Add : AssignmentOperatorType.Subtract;
                assignment.ReplaceWith(new AssignmentExpression(assignment.Left.Detach(), op, binary.Right.Detach()));
                continue;
            }
            // `x = decimal.Add(x, y)` and `x = decimal.Subtract(x, y)` likewise.
            if (assignment.Operator == AssignmentOperatorType.Assign && assignment.Right is InvocationExpression call &&
                call.Target is MemberReferenceExpression { MemberName: "Add" or "Subtract" } method && method.Target is TypeReferenceExpression { Type: var arithmetic } &&
                TypeName(arithmetic) is "decimal" or "Decimal" or "real" && call.Arguments.Count == 2 && call.Arguments.First()?.ToString() == assignment.Left?.ToString())
            {
                var op = method.MemberName == "Add" ? AssignmentOperatorType.Add : AssignmentOperatorType.Subtract;
                assignment.ReplaceWith(new AssignmentExpression(assignment.Left.Detach(), op, call.Arguments.Last().Detach()));
            }
        }
    }
}
