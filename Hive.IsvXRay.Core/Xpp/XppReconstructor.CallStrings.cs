/*
 * Rewrites parts of a method's syntax tree in place so that string literals, switch labels, retry
 * comparisons and switch returns appear as X++ intrinsic calls and macros. Each method takes the
 * same BlockStatement and runs on its own. The metadata catalog and enum index decide which names
 * count as tables, reports, EDTs, enums or methods. The loops copy their matches with ToList
 * before replacing nodes, so that changing the tree does not disturb the running enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    /// <summary>
    /// Checks each literal against rules in a fixed order, and the first rule that applies replaces
    /// it (hence the continue statements). The owner found below only feeds the parmMethodName
    /// rule.
    /// </summary>
    private static void CallStrings(BlockStatement body, MetadataCatalog catalog, EnumIndex enums, string element, string method)
    {
        // The class/table/map an instance method is called on, recovered from its receiver or from a parm* call with string arguments
        string? owner =
            body.Descendants.OfType<InvocationExpression>()
                .Where(c => c.Target is MemberReferenceExpression member &&
                            member.MemberName == "parmClassName" &&
                            c.Arguments.Count == 1)
                .Select(c => c.Arguments.First() switch
                {
                    PrimitiveExpression literal when literal.Value is string name => name,
                    InvocationExpression nested
                        when nested.Target is IdentifierExpression { Identifier: "classStr" } &&
                             nested.Arguments.FirstOrDefault() is IdentifierExpression inner => inner.Identifier,
                    _ => null
                })
                .FirstOrDefault(n => n is not null);

        // Empty strings are filtered out here, which keeps the value[0] access in the identifier
        // rule safe.
        foreach (PrimitiveExpression literal in body.Descendants.OfType<PrimitiveExpression>().Where(p => p.Value is string s && s.Length > 0).ToList())
        {
            string value = (string)literal.Value!;

            // With element "CustTable" and method "find", both "CustTable.find" and
            // "custtable::FIND" become funcName(), because the comparison ignores case.
            if (string.Equals(value, element + "." + method, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, element + "::" + method, StringComparison.OrdinalIgnoreCase))
            {
                literal.ReplaceWith(new InvocationExpression(new IdentifierExpression("funcName")));
                continue;
            }

            // Matches exactly two word parts joined by one dot, and only when the catalog knows
            // the first part as a Report, giving ssrsReportStr(first, second).
            Match dotted = Regex.Match(value, @"^(\w+)\.(\w+)$");

            if (dotted.Success && catalog.Kinds(dotted.Groups[1].Value).HasFlag(ElementKinds.Report))
            {
                literal.ReplaceWith(Call("ssrsReportStr", [dotted.Groups[1].Value, dotted.Groups[2].Value]));
                continue;
            }

            AstNode? parent = literal.Parent;
            // Only invocation and object-creation arguments have siblings. For any other parent
            // the list is empty, IndexOf returns -1 and this rule is skipped.
            List<Expression> siblings = parent is InvocationExpression call
                ? call.Arguments.ToList()
                : parent is ObjectCreateExpression creation ? creation.Arguments.ToList() : [];
            int position = siblings.IndexOf(literal);
            // The argument just before the literal must resolve to a holder, and the literal must
            // name a method of that holder. The first argument can never qualify, since position
            // must be above zero.
            if (position > 0 && Receiver(siblings[position - 1], catalog) is { } holder)
            {
                MetadataMethod? namedMethod = catalog.Method(holder, value);
                if (namedMethod is not null)
                {
                    literal.ReplaceWith(Call(namedMethod.IsStatic ? "staticMethodStr" : "methodStr", [holder, value]));
                    continue;
                }
            }

            // Only identifier-shaped strings that are direct arguments of a member call reach the
            // callee-specific rules.
            if ((char.IsLetter(value[0]) || value[0] == '_') && value.All(c => char.IsLetterOrDigit(c) || c == '_') &&
                literal.Parent is InvocationExpression { Target: MemberReferenceExpression member } invocation)
            {
                ElementKinds kinds = catalog.Kinds(value);
                // The position counts the arguments before the literal, compared by reference.
                // Arms are tried top to bottom, so for addField an EDT wins over an enum. For
                // cacheAddMethod on "CustTable_ds", the "_ds" suffix is cut to give "CustTable",
                // which must be a table with that method. For registerOverrideMethod at position
                // 1, the type comes from the third argument, and only when the first argument is
                // not a literal.
                Expression? macro = (member.MemberName, invocation.Arguments.TakeWhile(a => a != literal).Count()) switch
                {
                    ("addField" or "addFieldValue", 0) when kinds.HasFlag(ElementKinds.Edt) => Call("extendedTypeStr", [value]),
                    ("addField" or "addFieldValue", 0) when kinds.HasFlag(ElementKinds.Enum) || enums.IsEnum(value) => Call("enumStr", [value]),
                    ("getArg" or "existsArg" or "addLookupMethod", 0) => Call("identifierStr", [value]),
                    ("setRangeValue", 0) when kinds.HasFlag(ElementKinds.Table) => Call("tableStr", [value]),
                    ("parmMethodName", 0) when owner is not null && catalog.Method(owner, value) is not null => Call("methodStr", [owner, value]),
                    ("getDialogField", 1) when ResolvedTypeName(invocation.Arguments.First()) is { } target && catalog.Method(target, value) is not null => Call("methodStr", [target, value]),
                    ("registerOverrideMethod", 0) when ResolvedTypeName(member.Target) is { } target => Call("methodStr", [target, value]),
                    ("registerOverrideMethod", 1) when invocation.Arguments.First() is not PrimitiveExpression && ResolvedTypeName(invocation.Arguments.ElementAtOrDefault(2)) is { } target && catalog.Method(target, value) is not null => Call("methodStr", [target, value]),
                    ("cacheAddMethod", 0) when member.Target is IdentifierExpression { Identifier: var dataSource } && dataSource.EndsWith("_ds", StringComparison.Ordinal) &&
                        catalog.Kinds(dataSource[..^3]).HasFlag(ElementKinds.Table) && catalog.Method(dataSource[..^3], value) is not null => Call("tableMethodStr", [dataSource[..^3], value]),
                    _ => null
                };
                // When no arm matched, the literal stays a plain string.
                if (macro is not null)
                {
                    literal.ReplaceWith(macro);
                }
            }
        }
    }

    /// <summary>
    /// All or nothing: default labels (null expression) are ignored, and one label that is not a
    /// table name leaves the whole switch unchanged. Labels "CustTable" and "VendTable" both become
    /// tableStr(...) only if both are tables.
    /// </summary>
    private static void TableCaseLabels(BlockStatement body, MetadataCatalog catalog)
    {
        foreach (SwitchStatement statement in body.Descendants.OfType<SwitchStatement>().ToList())
        {
            List<CaseLabel> labels = statement.SwitchSections.SelectMany(section => section.CaseLabels).Where(label => label.Expression != null).ToList();
            if (labels.Count > 0 && labels.All(label => label.Expression is PrimitiveExpression { Value: string name } && name.Length > 0 && catalog.Kinds(name).HasFlag(ElementKinds.Table)))
            {
                foreach (CaseLabel label in labels)
                {
                    if (label.Expression is PrimitiveExpression { Value: string name })
                    {
                        // The name becomes a bare identifier argument, not a string.
                        label.Expression = new InvocationExpression(new IdentifierExpression("tableStr"), new IdentifierExpression(name));
                    }
                }
            }
        }
    }

    private static void RetryMacros(BlockStatement body, string? classDeclaration)
    {
        // Matches only xSession::currentRetryCount() >= 5 with the literal 5 on the right. Any
        // other operator, constant or receiver is left alone.
        List<BinaryOperatorExpression> comparisons = body.Descendants.OfType<BinaryOperatorExpression>().Where(b =>
            b.Operator == BinaryOperatorType.GreaterThanOrEqual && b.Right is PrimitiveExpression { Value: 5 } &&
            b.Left is InvocationExpression { Target: MemberReferenceExpression { MemberName: "currentRetryCount", Target: TypeReferenceExpression { Type: var owner } } } && TypeName(owner) == "xSession").ToList();
        if (comparisons.Count == 0)
        {
            return;
        }

        foreach (BinaryOperatorExpression comparison in comparisons)
        {
            comparison.Right = new IdentifierExpression("#RetryNum");
        }

        // A null class declaration counts as lacking the macro, so the counter is inserted.
        // Because a matching comparison was found, the body has at least one statement, and
        // First() is safe.
        if (classDeclaration?.Contains("#OCCRetryCount", StringComparison.OrdinalIgnoreCase) != true)
        {
            ExpressionStatement counter = new(new IdentifierExpression("#OCCRetryCount"));
            // The annotation marks the statement as a macro line, and it is placed ahead of every
            // other statement.
            counter.AddAnnotation(MacroLine.Instance);
            body.Statements.InsertBefore(body.Statements.First(), counter);
        }
    }

    private static void ReturnAfterSwitch(BlockStatement body)
    {
        // Needs a switch as the method's final statement, with at least two sections.
        if (body.Statements.LastOrDefault() is not SwitchStatement { SwitchSections.Count: > 1 } statement)
        {
            return;
        }

        System.Collections.Generic.List<SwitchSection> sections = statement.SwitchSections.ToList();
        // The default section is the one holding a label with no expression. If there is none, or
        // its last statement is not a literal return, nothing changes.
        SwitchSection? fallback = sections.FirstOrDefault(s => s.CaseLabels.Any(l => l.Expression == null));
        List<SwitchSection> cases = sections.Where(s => s != fallback).ToList();
        if (fallback?.Statements.LastOrDefault() is not ReturnStatement { Expression: PrimitiveExpression literal } || cases.Count == 0)
        {
            return;
        }

        // Every case must do at least one thing before returning, and all cases must return the
        // same literal value.
        if (!cases.All(s => s.Statements.Count >= 2 && s.Statements.Last() is ReturnStatement { Expression: PrimitiveExpression }) ||
            cases.Select(s => ((PrimitiveExpression)((ReturnStatement)s.Statements.Last()).Expression).Value).Distinct().Count() != 1)
        {
            return;
        }

        object? value = ((PrimitiveExpression)((ReturnStatement)cases[0].Statements.Last()).Expression).Value;
        // If the cases return the same value as the default, the rewrite is skipped.
        if (Equals(value, literal.Value))
        {
            return;
        }

        // Example: cases do work and then return true, while the default returns false. The cases
        // now end in break, and a single return true follows the switch, so each path still
        // returns what it did before.
        foreach (SwitchSection section in cases)
        {
            section.Statements.Last().ReplaceWith(new BreakStatement());
        }

        body.Statements.Add(new ReturnStatement(new PrimitiveExpression(value)));
    }
}
