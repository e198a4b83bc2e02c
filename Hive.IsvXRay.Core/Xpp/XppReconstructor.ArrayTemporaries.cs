using ICSharpCode.Decompiler.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Rebuilds X++ source shapes from the uniform MSIL the compiler lowered them to:
///
///  - Container literals: the compiler lowers a bracket literal to an array temp followed by several
///    static <c>PredefinedFunctions.AddToContainer(value, index, temp)</c> calls that fill that temp.
///    Such a temp is restored to a <c>__xpp_container(v0, v1, …)</c> marker call.
///  - Params-array call arguments: the compiler builds what it infers is a params array in a temp
///    and passes the temp, and — when it cannot tell a same-type collection from an element — it
///    wraps that temp in a cast. Either can be flattened back to the source's variadic call shape.
///  - Single-use temporaries are folded repeatedly until nothing more changes.
/// </summary>
public static partial class XppReconstructor
{
    private static void ContainerLiterals(BlockStatement body)
    {
        // Snapshot with ToList because nodes are removed and replaced while iterating.
        foreach (var decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (decl.Variables.Count != 1) continue;
            if (decl.Variables.First().Initializer is not ArrayCreateExpression create) continue;
            if (create.Arguments.Count != 1) continue;
            // The array length is the element count, e.g. a length of 3 requires fills at indexes
            // 0, 1 and 2.
            if (Unwrap(create.Arguments.First()) is not PrimitiveExpression cp || cp.Value is not int count) continue;
            // Only container temps: `PredefinedFunctions.AddToContainer(value, i, temp)` over every i in 0..count-1.
            var temp = decl.Variables.First().Name;
            var values = new Expression[count];
            var statements = new List<Statement>();
            AstNode? next = decl.NextSibling;
            // Collect only the fill calls directly after the declaration; the first statement that
            // does not match ends the run.
            while (next is ExpressionStatement es && es.Expression is InvocationExpression add
                                                  && IsStatic(add, "PredefinedFunctions", "AddToContainer")
                                                  && add.Arguments.Count == 3
                                                  && Unwrap(add.Arguments.Last()) is IdentifierExpression tempReference
                                                  && tempReference.Identifier == temp
                                                  && Unwrap(add.Arguments.ElementAt(1)) is PrimitiveExpression ip
                                                  && ip.Value is int i && i < count)
            {
                var arg = add.Arguments.First();
                // A single-argument ContainerPack around a value is stripped, so the marker holds
                // the packed value itself.
                values[i] = arg is InvocationExpression pack && IsStatic(pack, "PredefinedFunctions", "ContainerPack") && pack.Arguments.Count == 1
                    ? pack.Arguments.First()
                    : arg;
                statements.Add(es);
                next = next.NextSibling;
            }
            // Reads of the temp outside its own fill calls; the fill calls' identifiers are
            // excluded so they are not counted.
            var uses = decl.Parent!.Descendants.OfType<IdentifierExpression>()
                .Where(i => i.Identifier == temp)
                .Except(statements.SelectMany(a => a.Descendants.OfType<IdentifierExpression>()))
                .ToList();
            // Skip unless every index was filled exactly once and the temp is read at least once;
            // a repeated index leaves some slot null and fails here.
            if (statements.Count != count || values.Any(v => v == null) || uses.Count == 0) continue;

            var marker = new InvocationExpression(new IdentifierExpression(ContainerMarker),
                values.Select(v => v.Detach()));
            if (uses.Count > 1)
            {
                // The array is both filled and read (`items[...] == null`, `items.ToArray()`, …):
                // keep it, declared from the marker.
                decl.Variables.First().Initializer = marker;
                foreach (var a in statements) a.Remove();
            }
            else
            {
                // A single read takes the marker in place, so the temp and its fills disappear.
                uses[0].ReplaceWith(marker);
                foreach (var a in statements) a.Remove();
                decl.Remove();
            }
        }
    }
    private static void ParamsArguments(BlockStatement body)
    {
        // Snapshot with ToList because declarations are removed during the loop.
        foreach (var decl in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
        {
            if (decl.Parent is not BlockStatement block || decl.Variables.Count != 1) continue;
            var variable = decl.Variables.First();
            if (variable.Initializer is not ArrayCreateExpression create || create.Arguments is not { Count: 1 } args) continue;
            if (!IsGenerated(variable)) continue;
            if (Unwrap(create.Arguments.First()) is not PrimitiveExpression ap || ap.Value is not int total
                || create.Initializer?.Elements is { Count: > 0 })
                continue;

            var temp = variable.Name;
            Statement? nextStore = decl.NextSibling as Statement;
            // Skip generated declarations with initializers that sit between the array and its
            // stores.
            while (nextStore is VariableDeclarationStatement {Variables.Count: 1} nextDecl
                   && nextDecl.Variables.First() is { Initializer: not null } nextVariable
                   && IsGenerated(nextVariable))
                nextStore = nextDecl.NextSibling as Statement;
            var values = new Expression?[total];
            var storeStatements = new List<Statement>();
            while (nextStore is ExpressionStatement { Expression: AssignmentExpression {Operator: AssignmentOperatorType.Assign} assign }
                   && assign.Left is IndexerExpression {Target: IdentifierExpression indexedTemp, Arguments.Count: 1} indexed
                   && indexedTemp.Identifier == temp
                   && Unwrap(indexed.Arguments.First()) is PrimitiveExpression ip && ip.Value is int i
                   && i >= 0 && i < total && values[i] == null)
            {
                values[i] = assign.Right;
                storeStatements.Add(nextStore);
                nextStore = nextStore.NextSibling as Statement;
            }
            var reads = block.Descendants.OfType<IdentifierExpression>()
                .Where(i => i.Identifier == temp)
                .Except(storeStatements.SelectMany(a => a.Descendants.OfType<IdentifierExpression>()))
                .ToList();
            // A null statement means the block ended with no consuming statement; exactly one read
            // must remain besides the stores.
            if (nextStore == null || values.Any(v => v == null) || reads is not { Count: 1 }) continue;
            var read = reads[0];
            // That read must sit in the statement right after the stores, so nothing in between
            // can observe the array.
            if (!nextStore.DescendantsAndSelf.Contains(read)) continue;

            Expression argument = read;
            while (argument.Parent is CastExpression or ParenthesizedExpression) argument = (Expression)argument.Parent!;
            var arguments = argument.Parent switch
            {
                InvocationExpression invocation => invocation.Arguments,
                ObjectCreateExpression objectCreate => objectCreate.Arguments,
                _ => null
            };
            // Only the final argument can be a params array.
            if (arguments is null || arguments.LastOrDefault() != argument) continue;

            // Remove the temp argument first so the appended values land at the end of the
            // argument list, in index order.
            argument.Remove();
            foreach (var value in values)
                arguments.Add(value!.Detach());
            foreach (var a in storeStatements) a.Remove();
            decl.Remove();
        }
    }

    /// <summary>
    /// An array creation used as the <b>last</b> argument of a call or object creation: its initializer
    /// elements become the trailing variadic arguments, and an empty array with an explicit length of 0
    /// contributes nothing, so the call becomes exactly what was written.
    /// </summary>
    private static void InlineParamsArrays(BlockStatement body)
    {
        // Snapshot with ToList because arrays are removed from the tree while iterating.
        foreach (var candidate in body.Descendants.OfType<ArrayCreateExpression>().ToList())
        {
            AstNodeCollection<Expression>? args = null;
            var callParent = candidate.Parent;
            if(callParent is InvocationExpression inv)
                args = inv.Arguments;
            else if (callParent is ObjectCreateExpression oce)
                args = oce.Arguments;
            if(args is null || args.LastOrDefault() != candidate)
                continue;

            if (candidate.Initializer?.Elements is { Count: > 0 } elements)
            {
                // Copy the elements first, since detaching them mutates the initializer
                // collection.
                var values = elements.ToList();
                // Remove before appending so the spread values end up last, in their original
                // order.
                candidate.Remove();
                foreach (var value in values) args.Add(value.Detach());
                continue;
            }
            // Empty arrays created with an explicit length of 0 are dropped.
            if (candidate.Arguments.Count == 1 && Unwrap(candidate.Arguments.First()) is PrimitiveExpression {Value: 0})
                candidate.Remove();
        }
    }

    private static void InlineTemporaries(BlockStatement body)
    {
        // The non-short-circuiting `|` makes both passes run every round; the loop ends only after
        // a round in which neither changed anything, since one fold can expose another.
        while (InlineTemporariesOnce(body) | InlineAssignedTemporaries(body)) { }
    }
}
