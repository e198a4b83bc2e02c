/*
 * Rewrites C# syntax trees so that table-buffer handling reads as direct code. MapTableFallbacks
 * drops null-cursor guards and folds a map-table lookup and the default-object fallback after it
 * into one (possibly cast) assignment. ReturnVariables inlines a generated variable that is
 * assigned once and then returned. TableDeclarations removes default initializers and
 * parameterless `new` assignments for names in the given table set. Each method edits the passed
 * body in place.
 */
using System.Reflection.Metadata;
using System.Xml.Linq;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    /// <summary>Strip null-cursor guards and collapse map table fallback clusters into a direct (cast) assignment of the table.</summary>
    private static void MapTableFallbacks(BlockStatement body)
    {
        // Only guards with no else, an `x == null` test and one or three statements that include a
        // SetNullCursor call are removed.
        foreach (var ifStmt in body.Descendants.OfType<IfElseStatement>().ToList())
        {
            if (ifStmt.FalseStatement is null && ifStmt.Condition is BinaryOperatorExpression { Operator: BinaryOperatorType.Equality, Right: NullReferenceExpression } && ifStmt.TrueStatement is BlockStatement { Statements.Count: 1 or 3 } then && then.Statements.Any(st => st is ExpressionStatement { Expression: InvocationExpression { Target: MemberReferenceExpression { MemberName: "SetNullCursor" } } }))
                ifStmt.Remove();
        }

        // Snapshot with ToList, because the loop removes and replaces nodes in the tree it walks.
        foreach (var ifStmt in body.Descendants.OfType<IfElseStatement>().ToList())
        {
            // Only a typeof test inside a block qualifies, since the following siblings are
            // scanned as its fallback.
            if (ifStmt.Parent is not BlockStatement || ifStmt.FalseStatement is not null || !ifStmt.Condition.DescendantsAndSelf.OfType<TypeOfExpression>().Any()) continue;
            if (ifStmt.TrueStatement.Descendants.OfType<MemberReferenceExpression>().FirstOrDefault(m => m.MemberName == "GetMapTable") is not { } mapTable) continue;
            // The receiver of GetMapTable, with Unwrap applied, must be a plain identifier; its
            // name is the table the fallback is collapsed to.
            if (Unwrap(mapTable.Target) is not IdentifierExpression { Identifier: var table }) continue;
            var fallbackStatements = new List<Statement>();
            string? tempName = null;

            // Collects at most three following statements and stops at the first one that fits
            // none of the shapes below.
            for (Statement? cur = ifStmt.NextSibling as Statement; cur is not null && fallbackStatements.Count < 3; cur = cur.NextSibling as Statement)
            {
                // Only the first parameterless `new` declaration sets tempName, because `??=`
                // keeps an earlier value.
                if (cur is VariableDeclarationStatement { Variables.Count: 1, Variables: { } variables } && variables.First().Initializer is ObjectCreateExpression { Arguments.Count: 0 })
                {
                    tempName ??= variables.First().Name;
                    fallbackStatements.Add(cur);
                    continue;
                }

                // Accepts `v = new T()` or `v = temp` and moves tempName to v. For example, `T t =
                // new T(); r = t;` leaves tempName as r.
                if (cur is ExpressionStatement { Expression: AssignmentExpression { Left: IdentifierExpression resultVariable, Right: var resultValue } } && (resultValue is ObjectCreateExpression { Arguments.Count: 0 } || Unwrap(resultValue) is IdentifierExpression { Identifier: var assignedTempName } && assignedTempName == tempName))
                {
                    tempName = resultVariable.Identifier;
                    fallbackStatements.Add(cur);
                    continue;
                }

                if (cur is not ExpressionStatement { Expression: InvocationExpression { Target: MemberReferenceExpression { MemberName: "SetNullCursor" } } })
                    break;
                fallbackStatements.Add(cur);
            }

            // Needs both a temp name and two or more matched statements, so a lone declaration or
            // SetNullCursor call is left alone.
            if (tempName is null || fallbackStatements.Count < 2) continue;

            // Parent is the GetMapTable invocation, and its parent is the `as` cast if there is
            // one.
            var cast = mapTable.Parent?.Parent as AsExpression;
            var type = cast?.Type;
            var resultAssignment = ifStmt.TrueStatement.Descendants.OfType<AssignmentExpression>().FirstOrDefault(a => a.Right.DescendantsAndSelf.Contains(mapTable) && a.Left is IdentifierExpression);
            // The branch result is kept only when its target is the final fallback variable and
            // not the table itself.
            var resultName = resultAssignment?.Left is IdentifierExpression id && id.Identifier != table && id.Identifier == tempName ? id.Identifier : null;
            var declaration = FindDeclaration(ifStmt, table);

            foreach (var statement in fallbackStatements) statement.Remove();
            if (resultName is not null)
            {
                Expression value = new IdentifierExpression(table);
                if (type is not null)
                {
                    value = new AsExpression(value, type.Clone());
                    // Clearing type here stops the declaration below from also receiving the cast.
                    type = null;
                }
                ifStmt.ReplaceWith(new ExpressionStatement(new AssignmentExpression(new IdentifierExpression(resultName), value)));
            }
            else
            {
                ifStmt.Remove();
            }
            // With no result assignment, the cast moves onto the table declaration's initializer.
            // Null initializers, existing casts and default values are left unchanged.
            if (type is not null && declaration is { Variables: var declarationVariables })
            {
                var initializer = declarationVariables.First().Initializer;
                if (initializer is not null and not AsExpression && !IsDefault(initializer))
                    initializer.ReplaceWith(new AsExpression(initializer.Clone(), type.Clone()));
            }
        }
    }

    private static void ReturnVariables(BlockStatement body)
    {
        foreach (var ret in body.Descendants.OfType<ReturnStatement>().ToList())
        {
            // Skips uninitialized single-variable declarations between the return and the
            // assignment it pairs with.
            AstNode? previous = ret.PrevSibling;
            while (previous is VariableDeclarationStatement { Variables.Count: 1, Variables: { } prevVariables } && prevVariables.First().Initializer is null)
                previous = previous.PrevSibling;

            // Exactly two occurrences of the name (the assignment and the return) show there is no
            // other use. The declaration's variables must all be generated.
            if (ret.Expression is IdentifierExpression { Identifier: var returnedName } && previous is ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression { Identifier: var assignedName }, Right: var rhs } } && assignedName == returnedName &&
                body.Descendants.OfType<VariableDeclarationStatement>().FirstOrDefault(d => d.Variables.Any(v => v.Name == returnedName)) is { } declaration && declaration.Variables.All(IsGenerated) && body.Descendants.OfType<IdentifierExpression>().Count(i => i.Identifier == returnedName) == 2)
            {
                // Detach lets the right-hand side move into the return before its assignment
                // statement is removed.
                ret.Expression = rhs.Detach();
                previous.Remove();
                // A declaration that still has other variables or an initializer stays in place.
                if (declaration.Variables.Count == 1 && declaration.Variables.First().Initializer is null) declaration.Remove();
            }
        }
    }

    private static void TableDeclarations(BlockStatement body, HashSet<string> tables)
    {
        // Default initializers are cleared for every variable. A `new` of the declared type is
        // cleared only for names in tables.
        foreach (var declaration in body.Descendants.OfType<VariableDeclarationStatement>())
            foreach (var variable in declaration.Variables)
                if (variable.Initializer is { } initializer && (IsDefault(initializer) || (tables.Contains(variable.Name) && IsNewOf(initializer, declaration.Type))))
                    variable.Initializer = null;
        // Statements that assign a parameterless `new` to a table name are dropped.
        foreach (var stmt in body.Descendants.OfType<ExpressionStatement>().ToList())
            if (stmt.Expression is AssignmentExpression { Left: IdentifierExpression left, Right: ObjectCreateExpression { Arguments.Count: 0 } } && tables.Contains(left.Identifier)) stmt.Remove();
    }
}
