using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Cleans up decompiled source: restores variable names from the debug symbols and tidies up the
/// variables the compiler made to hold what a switch was matched on.
/// </summary>
public static partial class XppReconstructor
{
  /// <summary>
  /// Hands local variables their real names back, where the embedded debug symbols say what they were.
  /// A name is left as it was where it would clash with a parameter, where it holds a '$', where the
  /// declaration sits inside a local function, where another declaration in an overlapping scope
  /// already has that name, or where the name is already used in the scope.
  /// The new name is also carried into the select clauses annotated in the scope.
  /// </summary>
  private static void PdbNames(MethodDeclaration method, BlockStatement body, IReadOnlyDictionary<int, string> names)
  {
    // The list is built before any renaming, so later checks compare against names that earlier
    // iterations may already have changed.
    var declarations = body.Descendants
      .OfType<VariableDeclarationStatement>()
      .SelectMany(d => d.Variables.Select(v => (declaration: d, variable: v)))
      .ToList();
    var parameters = method.Parameters.Select(p => (p.Name ?? string.Empty).TrimStart('@')).ToHashSet(StringComparer.OrdinalIgnoreCase);

    foreach (var (declaration, variable) in declarations)
    {
      // Every check must pass, so a rename only happens when the new name cannot collide,
      // case-insensitively, with a parameter, another declaration in an enclosing or nested scope,
      // or any identifier already in the scope.
      if (variable.GetILVariable() is { Kind: ICSharpCode.Decompiler.IL.VariableKind.Local, Index: { } index }
        && names.TryGetValue(index, out var source)
        && source != variable.Name
        && declaration.Parent is BlockStatement scope
        && !parameters.Contains(source)
        && !source.Contains('$', StringComparison.Ordinal)
        && !declaration.Ancestors.Any(a => a is LocalFunctionDeclarationStatement)
        && !declarations.Any(other => !ReferenceEquals(other.variable, variable)
          && string.Equals(other.variable.Name, source, StringComparison.OrdinalIgnoreCase)
          && (other.declaration.Ancestors.Contains(scope) || declaration.Ancestors.Contains(other.declaration.Parent)))
        && !scope.Descendants.OfType<IdentifierExpression>().Any(i => string.Equals(i.Identifier, source, StringComparison.OrdinalIgnoreCase)))
      {
        // The old name is captured before any rewrite, since the uses, the select clauses and the
        // declaration are all renamed from it and the declaration is renamed last.
        var engineName = variable.Name;

        // The uses are copied to a list first because setting Identifier alters the nodes being
        // enumerated.
        foreach (var use in scope.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == engineName).ToList())
          use.Identifier = source;

        foreach (var select in scope.Descendants.OfType<InvocationExpression>()
          .Select(c => c.Annotation<SelectClause>()).OfType<SelectClause>())
        {
          if (select.InsertTarget == engineName)
            select.InsertTarget = source;
          foreach (var segment in select.Segments)
          {
            if (segment.Buffer == engineName)
              segment.Buffer = source;
            // Column references are qualified as "name.field", so only the prefix is swapped: with
            // engineName "v1" and source "cust", "v1.AccountNum" becomes "cust.AccountNum".
            foreach (var columns in new[] { segment.Fields, segment.OrderBy, segment.GroupBy })
              for (var i = 0; i < columns.Count; i++)
                if (columns[i].StartsWith(engineName + ".", StringComparison.Ordinal))
                  columns[i] = source + columns[i][engineName.Length..];
          }
        }

        variable.Name = source;
      }
    }
  }

  /// <summary>
  /// Marks each generated variable that is directly followed by an if statement and is only used,
  /// in the statements from there on, as the first argument of EqualHelper.Equal - the subject a
  /// switch was matched against.
  /// </summary>
  private static void SwitchSubjects(BlockStatement body)
  {
    foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
    {
      if (declaration.Variables.Count != 1
        || declaration.Variables.First() is not { Initializer: not null } variable
        || !IsGenerated(variable)
        || declaration.NextSibling is not IfElseStatement
        || declaration.Parent == null)
        continue;
      // Only siblings after the declaration count, so a use before it, or one outside these
      // statements, disqualifies the variable.
      var following = new List<AstNode>();
      for (AstNode? sibling = declaration.NextSibling; sibling != null; sibling = sibling.NextSibling)
        following.Add(sibling);
      var uses = declaration.Parent.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList();
      // An unused variable is never marked, because All over an empty list would be true.
      if (uses.Count > 0 && uses.All(u => following.Any(f => f.Descendants.Contains(u))
        && u.Parent is InvocationExpression compare && IsStatic(compare, "EqualHelper", "Equal")
        && compare.Arguments.First() == u))
        declaration.AddAnnotation(SwitchSubject.Instance);
    }
  }

  /// <summary>
  /// Removes the marks set by <see cref="SwitchSubjects"/> and, where the marked variable holds a pure
  /// expression, is never written and none of the expression's roots is assigned after the declaration,
  /// puts the expression back in place of each use and removes the declaration.
  /// </summary>
  private static void UnusedSwitchSubjects(BlockStatement body)
  {
    // The list is taken up front because removing declarations and replacing uses changes the tree
    // during the loop.
    foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>().Where(d => d.Annotation<SwitchSubject>() != null).ToList())
    {
      declaration.RemoveAnnotations<SwitchSubject>();
      var variable = declaration.Variables.First();
      var uses = declaration.Parent!.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == variable.Name).ToList();
      if (variable.Initializer is { } initializer
        && IsPure(initializer)
        && !uses.Any(IsWritten)
        && !Roots(initializer).Any(root => IsAssignedAfter(body, root, declaration)))
      {
        // Each use gets its own clone, since one node cannot sit in several places in the tree.
        foreach (var use in uses)
          use.ReplaceWith(initializer.Clone());
        declaration.Remove();
      }
    }
  }
}
