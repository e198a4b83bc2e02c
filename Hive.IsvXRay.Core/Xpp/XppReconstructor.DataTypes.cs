using System.Diagnostics.CodeAnalysis;

using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;
using ICSharpCode.Decompiler.CSharp.Transforms;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.TypeSystem.Implementation;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Converts decompiled C# back into X++ shaped source code.
/// </summary>
public static partial class XppReconstructor
{
	/// <summary>
	/// Removes an initialiser that the compiler supplied for free. X++ local
	/// variables come zeroed, so `container x = conNull()` — which is what the
	/// C# says — was written `container x;` in the X++.
	/// </summary>
	/// <param name="value">The initialiser expression.</param>
	/// <param name="type">The declared type.</param>
	/// <returns>True when the initialiser should go.</returns>
	[SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "Only scalar primitives and the conversion routines have an implicit X++ default.")]
	private static bool IsDefaultOf(Expression value, AstType type)
	{
		switch (type)
		{
			// Each primitive case only matches a literal value. Any other value falls through to
			// the default case, where only a null or a date-null call counts as a default.
			case PrimitiveType primitive when primitive.Keyword is "string" && value is PrimitiveExpression:
				return value is PrimitiveExpression { Value: "" };
			case PrimitiveType primitive when primitive.Keyword is "int" or "long" or "decimal" or "double" && value is PrimitiveExpression:
				// The boxed literal must be 0 of a numeric kind in this list. A value such as 0f
				// is not treated as a default.
				return value is PrimitiveExpression p && p.Value is 0 or 0L or 0m or 0d;
			case PrimitiveType primitive when primitive.Keyword is "bool" && value is PrimitiveExpression:
				return value is PrimitiveExpression { Value: false };
			case ComposedType:
				return value is InvocationExpression { Target: IdentifierExpression { Identifier: "conNull" or "dateNull" or "utcDateTimeNull" } }
					or NullReferenceExpression;
			default:
				return value is InvocationExpression { Target: IdentifierExpression { Identifier: "dateNull" or "utcDateTimeNull" } }
					or NullReferenceExpression;
		}
	}

	/// <summary>
	/// Replaces every reference to a .NET type outside the Dynamics namespaces
	/// with the fully qualified name. X++ has no imports; only the System types
	/// that X++ maps to its own primitives stay bare.
	/// </summary>
	/// <param name="body">The method body.</param>
	private static void QualifyDotNetTypes(BlockStatement body)
	{
		// The list is taken first because ReplaceWith changes the tree while it is being walked.
		foreach (SimpleType type in body.Descendants.OfType<SimpleType>().ToList())
		{
			// Generic references are left as written, since only the bare name and namespace are
			// rebuilt below.
			if (type.TypeArguments.Count != 0)
			{
				continue;
			}

			IType? resolved = type.GetSymbol();
			if (resolved?.Kind is TypeKind.Unknown)
			{
				continue;
			}

			string? ns = resolved?.Namespace;
			// A type in the global namespace (null or empty) is never qualified, and neither is
			// anything under Dynamics.AX or Microsoft.Dynamics, which X++ names without a prefix.
			bool isFramework = ns is not null && ns.Length > 0 && ns.StartsWith("Dynamics.AX", StringComparison.Ordinal) is false
				&& ns.StartsWith("Microsoft.Dynamics", StringComparison.Ordinal) is false;
			bool isBuiltIn = ns == "System" && resolved?.Name is "String" or "Object" or "Double" or "Boolean"
				or "Decimal" or "Int32" or "Int64" or "Guid" or "DateTime";
			// Nested types are skipped because namespace plus name would leave out the declaring
			// type.
			if (isFramework && isBuiltIn is false && resolved?.DeclaringType is null)
			{
				type.ReplaceWith(new SimpleType(ns + "." + resolved.Name).CopyAnnotationsFrom(type));
			}
		}
	}

	/// <summary>
	/// Gives every string-typed local the extended data type or the width it
	/// was declared with. Where every value assigned to the local is truncated
	/// to the same EDT, the local is declared with that EDT; where every value
	/// is cut to the same length, it is declared `str n` and the cuts go.
	///
	/// The compiler inserts the truncation only at sized positions, so
	/// truncation wrapping the same local at every place it is assigned is
	/// the mark of a sized declaration.
	/// </summary>
	/// <param name="body">The method body.</param>
	private static void LocalDataTypes(BlockStatement body)
	{
		foreach (VariableDeclarationStatement declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
		{
			// Declarations of several locals at once are left alone, because one type change would
			// apply to them all.
			if (declaration.Variables.Count != 1)
			{
				continue;
			}
			if (declaration.Type is not PrimitiveType { Keyword: "string" } || declaration.Parent is null)
			{
				continue;
			}
			string name = declaration.Variables.First().Name;

			// Every assignment to this local in the block that declares it.
			var values = declaration.Parent.Descendants.OfType<AssignmentExpression>()
				.Where(a => a.Left is IdentifierExpression { Identifier: var n } && n == name)
				.Select(a => a.Right)
				.ToList();

			// The declaration's own initialiser is one more assigned value.
			Expression? initial = declaration.Variables.First().Initializer;
			if (initial is not null)
			{
				values.Add(initial);
			}

			var edts = values.Select(EdtOf).ToList();
			// An empty list means the local is never assigned and is left as string. One value
			// without an EDT, or two different EDTs, also leave it unchanged.
			if (edts.Count > 0 && edts.All(t => t is not null) && edts.Distinct(StringComparer.Ordinal).Count() == 1)
			{
				// An EDT takes precedence over a width, and its truncation calls stay in place.
				declaration.Type = new SimpleType(edts[0]!);
				continue;
			}

			// Where no EDT backs the local, its width is the one thing left:
			// sizing the declaration the same way the compiler will recompile
			// it produces the same IL, because the second compile infers the
			// same size from the same value.
			var lengths = values.Select(SizedLength).ToList();
			// The same all-or-nothing rule applies: for example, widths 20 and 20 give `str 20`,
			// but 20 and 30 or 20 and none leave `string`.
			if (lengths.Count > 0 && lengths.All(l => l is not null) && lengths.Distinct().Count() == 1)
			{
				declaration.Type = new SimpleType($"str {lengths[0]}");
				// Removal happens only after every value is shown to be a literal-width Substr, so
				// each call RemoveCut reaches is one of those cuts.
				foreach (Expression value in values)
				{
					RemoveCut(value);
				}
			}
		}
	}

	/// <summary>
	/// The declared length of a string expression that has been cut: the
	/// length argument of the `Substr` that does the cutting, which is what
	/// every cut builds.
	/// </summary>
	/// <param name="value">The expression.</param>
	/// <returns>The length, where one is read off the expression.</returns>
	private static int? SizedLength(Expression value)
	{
		value = Unwrap(value);
		// Anything other than a three-argument PredefinedFunctions.Substr either recurses into a
		// conditional or has no width.
		if (value is not InvocationExpression { } cut || IsStatic(cut, "PredefinedFunctions", "Substr") is false || cut.Arguments.Count is not 3)
		{
			// A conditional has a width where both of its branches are cut
			// to the same one.
			if (value is ConditionalExpression conditional)
			{
				int? then = SizedLength(conditional.TrueExpression);
				// If either branch has no width, the whole conditional has none. A null then never
				// matches.
				if (then is not null && then == SizedLength(conditional.FalseExpression))
				{
					return then;
				}
			}

			return null;
		}

		// Substr is (value, start, length) with a literal 1 start in
		// everything the compiler emits; a literal length is what makes a
		// width a width.
		if (Unwrap(cut.Arguments.ElementAt(1)) is not PrimitiveExpression { Value: 1 } ||
			Unwrap(cut.Arguments.ElementAt(2)) is not PrimitiveExpression { Value: int length })
		{
			// A start other than literal 1, or a length that is not an int literal, means the call
			// is not a width cut.
			return null;
		}

		return length;
	}

	/// <summary>
	/// Removes the cut an assignment carries, where one was added for a
	/// declaration that X++ gave its own width.
	/// </summary>
	/// <param name="value">The expression.</param>
	private static void RemoveCut(Expression value)
	{
		value = Unwrap(value);
		if (value is ConditionalExpression conditional)
		{
			RemoveCut(conditional.TrueExpression);
			RemoveCut(conditional.FalseExpression);
			return;
		}
		if (value is not InvocationExpression truncation)
		{
			return;
		}
		// The first Substr argument is the uncut value, and it takes the call's place.
		truncation.ReplaceWith(truncation.Arguments.First().Detach());
	}

	/// <summary>
	/// The EDT a truncation call cuts its value to, where the call truncates
	/// to an EDT.
	/// </summary>
	/// <param name="value">The truncation expression.</param>
	/// <returns>The EDT, or null where the call is not a truncation-to-EDT.</returns>
	private static string? EdtOf(Expression value)
	{
		if (Unwrap(value) is InvocationExpression { } truncation &&
			(IsStatic(truncation, "EdtHelper", "GetEdtStringTruncated") || IsStatic(truncation, "EdtHelper", "GetEdtStringConcatenated")) &&
			truncation.Arguments.ElementAtOrDefault(1) is PrimitiveExpression { Value: string name })
		{
			return name;
		}

		return null;
	}

	/// <summary>
	/// Turns a bare expression into the expression X++ would have written for
	/// it, by running the whole-body rewrites over it in place.
	/// </summary>
	/// <remarks>
	/// A declared method parameter is the case this exists for: its default value is an
	/// expression with nowhere to live except in a parameter's metadata, so there is no
	/// method body to hand the rewriters — and no enum index either, so an empty one is used.
	/// </remarks>
	/// <param name="expression">The expression, mutated in place.</param>
	/// <param name="declaringType">The declaring type, whose own members are left unqualified.</param>
	/// <returns>The rewritten expression.</returns>
	private static Expression RewriteExpression(Expression expression, string? declaringType)
	{
		BlockStatement host = new();
		// The rewriters work on a block, so the lone expression is given one.
		host.Add(new ExpressionStatement(expression));

		ExpressionRewriter.Run(host, declaringType, EnumIndex.Empty);

		// If a rewrite replaced the statement with something other than an expression statement,
		// the original expression is returned.
		return host.Statements.First() is ExpressionStatement { Expression: { } rewritten }
			? rewritten.Detach()
			: expression;
	}

	/// <summary>
	/// The local variables that hold X++ tables, found by their use.
	/// </summary>
	/// <remarks>
	/// A variable counts as a table when one of the methods only a table carries is called
	/// on it, when it is cast to `Common`, or when it is declared as `Common`, as a known
	/// table, or as a type derived from `Common`.
	/// </remarks>
	/// <param name="body">The rewritten method body.</param>
	/// <param name="enums">The index, to recognise table type names.</param>
	/// <returns>The names of the local variables to be rewritten.</returns>
	private static HashSet<string> TableVariables(BlockStatement body, EnumIndex enums)
	{
		HashSet<string> variables = new(StringComparer.Ordinal);

		// A variable one of the table methods is called on holds a table.
		foreach (InvocationExpression call in body.Descendants.OfType<InvocationExpression>())
		{
			// Wrappers around the receiver are stripped first, so a cast or parenthesised variable
			// still counts.
			if (call.Target is MemberReferenceExpression { MemberName: "dispose" or "Find" or "Search"
				or "SetNullCursor" or "__tablehandle" or "selectForUpdate" } method &&
				Unwrap(method.Target) is IdentifierExpression variable)
			{
				_ = variables.Add(variable.Identifier);
			}
		}

		// A variable cast to `Common` holds a table.
		foreach (CastExpression cast in body.Descendants.OfType<CastExpression>())
		{
			if (TypeName(cast.Type) == "Common" && Unwrap(cast.Expression) is IdentifierExpression tableVariable)
			{
				_ = variables.Add(tableVariable.Identifier);
			}
		}

		// Declarations of Common, of a known table, or of a type derived from Common.
		foreach (VariableDeclarationStatement declaration in body.Descendants.OfType<VariableDeclarationStatement>())
		{
			// A declaration is skipped only when its name is not Common, the index does not know
			// it as a table, and its resolved symbol does not derive from Common.
			if (TypeName(declaration.Type) != "Common" && enums.IsTable(TypeName(declaration.Type)) is false &&
				(declaration.Type.GetSymbol() is not { } symbol || IsTable(symbol) is false))
			{
				continue;
			}

			// Every variable in a matching declaration is added, including those declared in
			// nested blocks. The set is keyed by name only.
			foreach (VariableInitializer variable in declaration.Variables)
			{
				_ = variables.Add(variable.Name);
			}
		}

		return variables;
	}

	/// <summary>
	/// True where the type is, or derives from, the framework's Common table type.
	/// </summary>
	/// <param name="type">The type.</param>
	/// <returns>True for a table type.</returns>
	internal static bool IsTable(IType type) =>
		type.Name == "Common" || type.GetAllBaseTypes().Any(t => t.Name == "Common");

	/// <summary>
	/// Drops the X++ try/finally publisher tracing wrapper and every
	/// WriteEventXppMethodEnter/Exit statement — tracing the compiler synthesised and that
	/// straight-line X++ does not contain.
	/// </summary>
	/// <param name="body">The rewritten method body.</param>
	private static void RemoveTracing(BlockStatement body)
	{
		// The list is taken first because matching try statements are removed during the loop.
		foreach (TryCatchStatement tryStatement in body.Descendants.OfType<TryCatchStatement>().ToList())
		{
			// Only a bare try/finally can be the wrapper. A statement with any catch clause
			// belongs to the X++ itself.
			if (tryStatement.FinallyBlock is null || tryStatement.CatchClauses.Count > 0)
			{
				continue;
			}

			// The wrapper's statements move into the block that holds it.
			if (tryStatement.Parent is not BlockStatement parent || Mentions(tryStatement.FinallyBlock,
				"WriteEventXppMethodExit", "LeavePublisherScope", "dispose") is false)
			{
				continue;
			}

			// Each statement goes in before the try, in turn, so the original order is kept.
			foreach (Statement inner in tryStatement.TryBlock.Statements.ToList())
			{
				inner.Remove();
				parent.Statements.InsertBefore(tryStatement, inner);
			}
			tryStatement.Remove();
		}

		// This runs after unwrapping, so the enter and exit calls hoisted out of the removed
		// wrappers are also caught here.
		foreach (ExpressionStatement statement in body.Descendants.OfType<ExpressionStatement>().ToList())
		{
			if (Mentions(statement, "WriteEventXppMethodEnter", "WriteEventXppMethodExit",
				"EnterPublisherScope", "LeavePublisherScope"))
			{
				statement.Remove();
			}
		}
	}
}
