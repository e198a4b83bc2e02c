using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.TypeSystem.Implementation;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Best-effort back-mapping of compiler-lowered C# constructs to the X++ constructs
/// they were generated from. This is a no heuristic (simple string) based mapping if possible.
/// </summary>
public static partial class XppReconstructor
{
    /// <summary>
    /// Implementation of the x++ class declaration line
    /// </summary>
    /// <param name="type">type to reconstruct</param>
    /// <returns>string formatted class declaration</returns>
    public static string ClassHeader(ITypeDefinition type)
    {
        // code before:      internal static partial class AxdMergeCustom extends Common
        // formatted to:    internal class AxdMergeCustom extends Common
        var parts = new List<string>();
        if (type.Accessibility == Accessibility.Public) parts.Add("public");
        else if (type.Accessibility == Accessibility.Internal) parts.Add("internal");
        // Static classes get neither "abstract" nor "final", because a static C# class is both
        // abstract and sealed in metadata.
        if (type.IsAbstract && !type.IsStatic) parts.Add("abstract");
        else if (type.IsSealed && !type.IsStatic) parts.Add("final");

        // The first non-interface direct base is taken as the superclass.
        var baseClass = type.DirectBaseTypes.FirstOrDefault(t => t.Kind != TypeKind.Interface);
        // interfaces => implements clause
        var interfaces = type.DirectBaseTypes.Where(t => t.Kind == TypeKind.Interface).Select(t => t.Name).ToList();
                
        var header = string.Join(' ', parts) + " class " + type.Name;
        // With no accessibility modifier, parts is empty and Join yields "", so the header would
        // start with a stray space.
        header = header.TrimStart();
        // System.Object is the implicit base of every class, so it is not written as an extends
        // clause.
        if (baseClass != null && baseClass.FullName != "System.Object")
            header += $" extends {baseClass.Name}";
        if (interfaces.Count>0)
            header += $" implements {string.Join(", ", interfaces)}";

        return header;
    }

    /// <summary>
    /// Implementation of x++ member variables listing in their original formatting
    /// </summary>
    /// <param name="type">current class type</param>
    /// <returns>list of x++ member variables</returns>
    public static IReadOnlyList<string> MemberVariables(ITypeDefinition type)
        => type.Fields
            .Where(f => !f.Name.StartsWith('$') && !f.Name.StartsWith("__", StringComparison.Ordinal)
                        && !f.Name.Contains('<') // compiler-generated backing fields, etc.
                        && !f.IsConst // constant fields are handled separately
                        && f.ReturnType.Kind != TypeKind.Delegate) //delegates are handled separately
            .Select(f => $"{(f.IsStatic ? "static " : string.Empty)}{XppType(f.ReturnType)} {f.Name};")
            .ToList();

    /// <summary>
    /// Lifts local functions and moves the declaration on top of each method body and replaces the references to previous location.
    /// </summary>
    /// <param name="method">current method</param>
    /// <param name="declaringType">current class name</param>
    /// <param name="locals">list of local function names and their locations in the type methods list</param>
    private static void LocalFunctions(MethodDeclaration method, string declaringType,
        IReadOnlyList<LocalFunction> locals, EnumIndex? enums)
    {
        // Methods without a body, such as abstract or extern ones, have nothing to lift.
        if (method.Body is not { } body) return;

        // The ordinal set lets each closure allocation be matched by the generated type's exact
        // name.
        var closureNames = locals.Select(l => l.Closure).ToHashSet(StringComparer.Ordinal);
        // closures the compiler generated for the captures
        var closures = body.Descendants.OfType<VariableDeclarationStatement>()
            .Where(d => d.Variables.Count == 1
                        && d.Variables.First().Initializer is ObjectCreateExpression arr
                        && closureNames.Contains(TypeName(arr.Type))).ToList();
        // With no closure allocation in this method, none of its local functions were captured
        // here, so the body is left untouched.
        if (closures.Count == 0) return;

        var parameters = method.Parameters
            .Select(p => (p.Name ?? string.Empty).TrimStart('@')).ToHashSet(StringComparer.Ordinal);
        var hoisted = new HashSet<string>(StringComparer.Ordinal);
        var insertionPoint = body.Statements.FirstOrDefault();
        foreach (var closure in closures)
        {
            // The allocation was matched as a single-variable declaration, so First() is its only
            // variable.
            var var = closure.Variables.First().Name!;
            var closureType = TypeName(((ObjectCreateExpression)closure.Variables.First().Initializer).Type);
            
            // Replace closure member references with plain local names
            foreach (var use in body.Descendants.OfType<MemberReferenceExpression>()
                         .Where(m => m.Target is IdentifierExpression i && i.Identifier == var).ToList())
            {
                // Only a member reference that is itself the callee of an invocation is mapped
                // through LocalName; any other use keeps the bare member name, so a captured field
                // access becomes a plain local of the same name.
                if (use.Parent is InvocationExpression { Target: var target }
                    && target == use
                    && LocalName(use.MemberName) is { } name)
                    use.ReplaceWith(new IdentifierExpression(name));
                else //<>c.get_OwnerData() -> get_OwnerData;
                    use.ReplaceWith(new IdentifierExpression(use.MemberName));
            }

            //locals
            foreach (var (name, type) in locals.Where(l => l.Closure == closureType).SelectMany(l => l.Captured).DistinctBy(c => c.Name))
            {
                // Parameters are skipped because they are already declared by the signature, and
                // "_IsDefaultSet" flags are skipped because DefaultValues handles them;
                // hoisted.Add also drops a name that an earlier closure already declared.
                if (parameters.Contains(name) 
                    || name.EndsWith("_IsDefaultSet", StringComparison.Ordinal)
                    || !hoisted.Add(name)) continue; //discard if it is a param. or duplicate
                // Declarations go before the original first statement, so they keep their own
                // order above the body; if the body was empty, they go before the closure
                // statement instead.
                body.Statements.InsertBefore(insertionPoint ?? closure,
                    new VariableDeclarationStatement(new SimpleType(type), name));
            }

            // The closure allocation is removed only after its member references have been
            // rewritten, because those references are found by the closure variable's name. When
            // it is the insertion point, the statement after it takes that place.
            if (insertionPoint == closure) insertionPoint = closure.NextSibling as Statement;
            closure.Remove();
        }

        //remove == 0 assignments from the capture in cases when the value used differently in a subsequent write statement later
        //e.g the following
        /*  <>c__DisplayClass17_3 var_39051 = new ReportParametersDispatcher.<>c__DisplayClass17_3();
            var_39051.<>4__this = this;
            var_39051.Param_TsrType = 0;
        */
        //turns into
        /*  TsrType 0;
            var_39051.Param_TsrType = Param_TsrType
        */
        //There is no need to ref the global variable TsrType
        // and TsrType 0; 
        //is redundant and assigning TsrType = TsrType is the statement we need to remove
        var candidates = hoisted.Concat(parameters);
        foreach (var name in candidates)
        {
            // Only the first textual use of each name is checked, so a default-value assignment is
            // removed only when it is the first thing that touches the variable.
            var use = body.Descendants.OfType<IdentifierExpression>().FirstOrDefault(i => i.Identifier == name);
            // The statement is removed only when the name is the assignment target and the right
            // side is null, default, 0, false or "", or when a parameter is assigned to itself.
            if (use?.Parent is AssignmentExpression { Right: var v } asg
                && asg.Parent is ExpressionStatement expr
                && asg.Left == use
                && ((v is NullReferenceExpression or DefaultValueExpression)
                    || (v is PrimitiveExpression { Value: 0 or false or "" }) || //handle various primitive default value outputs
                    (parameters.Contains(name) && v is IdentifierExpression q && q.Identifier == name)))
                expr.Remove();
        }

        //local functions
        foreach (var function in locals.Where(l => closures
                     .Any(c => TypeName(((ObjectCreateExpression)c.Variables.First().Initializer).Type) == l.Closure))
                     .OrderBy(l=>l.Name, StringComparer.Ordinal))
        {
            // The shared declaration is cloned, because each enclosing method that uses the same
            // closure type gets its own rewritten copy.
            var declaration = (MethodDeclaration)function.Declaration.Clone();
            declaration.Name = LocalName(function.Name) ?? function.Name;
            declaration.Modifiers = ICSharpCode.Decompiler.CSharp.Syntax.Modifiers.None;
            // The compiler's "<>4__this" capture field becomes a plain this, since the lifted
            // function runs inside the instance method.
            foreach (var self in declaration.Body?.Descendants.OfType<IdentifierExpression>()
                         .Where(i => i.Identifier == "<>4__this").ToList() ?? [])
                self.ReplaceWith(new ThisReferenceExpression());
            foreach (var lambda in declaration.Body?.Descendants.OfType<IdentifierExpression>()
                         .Where(i => LocalName(i.Identifier) is not null).ToList() ?? [])
                lambda.ReplaceWith(new IdentifierExpression(LocalName(lambda.Identifier)));
            Rewrite(declaration, declaringType, null, enums);
            var localFunction = new LocalFunctionDeclarationStatement(declaration);
            // The function goes after the last leading declaration or local function, so it
            // follows the hoisted variables. Because the list is ordered by name, the functions
            // end up in ascending name order.
            var anchor = body.Statements.TakeWhile(st
                => st is VariableDeclarationStatement or LocalFunctionDeclarationStatement).LastOrDefault();
            // When no declaration leads the body, the function goes before the first statement.
            // This assumes the body still holds at least one statement at this point.
            if (anchor is null) body.Statements.InsertBefore(body.Statements.FirstOrDefault()!, localFunction);
            else body.Statements.InsertAfter(anchor, localFunction);
        }
    }

    /// <summary>
    /// Extracts a nicely formated name of a local function from a compiler generated nane
    /// </summary>.
    /// <param name="compiled">Expected name pattern as provided by the compiler <![CDATA[<someName>b__someValue]]></param>
    /// <remarks>If no expected prefix and suffix match found, the method returns null.</remarks>
    /// <returns> expected format localFunction+someValue </returns>
    private static string? LocalName(string compiled)
    {
        // LastIndexOf is used so a name with nested markers keeps only the suffix after the final
        // ">b__". For example "<run>b__3" gives "localFunction3".
        int marker = compiled.LastIndexOf(">b__", StringComparison.Ordinal);
        return compiled.StartsWith('<') && marker > 0
            ? "localFunction" + compiled.Substring(marker + 4) : null;
    }

    /// <summary>
    /// Mapper of reflection type names to their x++ type names
    /// </summary>
    /// <param name="type"> Type reflection name</param>
    /// <returns>Mapped type name</returns>
    internal static string XppType(IType type) => type.FullName switch
    {
        "System.String" => "str",
        "System.Boolean" => "boolean",
        "System.Int32" => "int",
        "System.Int64" => "int64",
        "System.Double" or "System.Decimal" => "real",
        "System.Guid" => "guid",
        "System.DateTime" => "utcdatetime",
        "System.Object" => "anytype",
        "System.Object[]" => "container",
        _ => type.Name
    };
    /// <summary>
    /// Get the formatted X++ delegate signature.
    /// </summary>
    /// <param name="field"></param>
    /// <returns>X+ managed signature of delegate and invoke method of type</returns>
    public static string? DelegateDeclaration(IField field)
    {
        if (field.ReturnType.Kind != TypeKind.Delegate
            || field.ReturnType.GetDelegateInvokeMethod() is not { } invoke)
            return null;
        // Parameter types go through the same X++ mapping as fields, so an Int32 argument is
        // written as "int".
        var args = string.Join(", ", invoke.Parameters.Select(p => XppType(p.Type) + " " + p.Name));
        // An X++ delegate is declared with an empty body, which the "\n{\n}" produces.
        return $"delegate {XppType(invoke.ReturnType)} {field.Name}({args})\n{{\n}}";
    }

    /// <summary>
    /// Collects the parameter default values.
    /// </summary>
    /// <param name="dispatcher">method to look for statements with default values</param>
    /// <returns>Expected format:
    ///     somePrimitiveVariableName -> somvalue</returns>
    public static Dictionary<string, Expression> DefaultValues(
        MethodDeclaration dispatcher)
    {
        var defaults = new Dictionary<string, Expression>(StringComparer.Ordinal);
        // Only top-level if statements are scanned, and a later assignment to the same name
        // overwrites an earlier one.
        foreach (var ifStatement in dispatcher.Body?.Statements.OfType<IfElseStatement>() ?? [])
            if (DefaultAssignment(ifStatement) is { Left: IdentifierExpression target } assignment)
                defaults[target.Identifier.TrimStart('@')] = assignment.Right.Detach();
        return defaults;
    }

    /// <summary>
    /// Recognises <c>if (flag) {@x = value;}</c> as a default assignment tied to a compiler <c>_IsDefaultSet</c> flag.
    /// </summary>
    /// <param name="ifStatement">if statement to process</param>
    private static AssignmentExpression? DefaultAssignment(IfElseStatement ifStatement)
    {
        if (ifStatement.Condition is not IdentifierExpression flag
            || !flag.Identifier.EndsWith("_IsDefaultSet", StringComparison.Ordinal)
            || ifStatement.FalseStatement is not null) return null;
        var body = ifStatement.TrueStatement as BlockStatement;
        // A block containing exactly one statement is unwrapped. A bare statement is checked as it
        // is, and any longer block is rejected by the pattern below.
        var statement = body is { Statements.Count: 1 } ? body.Statements.First() : ifStatement.TrueStatement;
        return statement is ExpressionStatement { Expression: AssignmentExpression and { Left: IdentifierExpression } } assign
            ? (AssignmentExpression)assign.Expression : null;
    }
}
