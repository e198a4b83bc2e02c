/*
 * Rewrites string literals in a method body's syntax tree into element-name function calls, using
 * a MetadataCatalog to learn which kinds of element a name denotes. ElementNameStrings handles
 * free-standing names. It skips the first arguments of form-related calls, which FormStrings turns
 * into form-scoped calls. EntityDataSourceStrings handles literals compared against data source
 * expressions. Every pass collects its candidate literals with ToList before the loop, because
 * ReplaceWith edits the tree while it is being walked. Words splits a method or element name into
 * sub-words, and FormStrings uses them to guess a form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

public static partial class XppReconstructor
{
    /// <summary>Turns string literals that name a known form, class, menu item or query into the matching AxBuiltInFunctions call (formStr, classStr, menuItemDisplayStr, ...). Arguments of controlName, dataSource, controlId and actionPaneControlEnabled calls are left alone.</summary>
    private static void ElementNameStrings(BlockStatement body, MetadataCatalog catalog)
    {
        // Only identifier-shaped literals qualify: they must be non-empty, contain only letters,
        // digits or underscores, and start with a letter. For example, "CustTable" qualifies, but
        // "1st" or "a-b" do not.
        foreach (var lit in body.Descendants.OfType<PrimitiveExpression>().Where(p => p.Value is string text && text.Length > 0 && text.All(ch => char.IsLetterOrDigit(ch) || ch == '_') && char.IsLetter(text[0])).ToList())
        {
            // These literals stay plain strings here. FormStrings rewrites dataSource, controlName
            // and actionPaneControlEnabled arguments; controlId arguments are not rewritten by any
            // of these passes.
            if (lit.Parent is InvocationExpression { Target: MemberReferenceExpression { MemberName: "controlName" or "dataSource" or "controlId" or "actionPaneControlEnabled" } })
            {
                continue;
            }

            var name = (string)lit.Value!;
            var kinds = catalog.Kinds(name);
            string? function = null;

            // In new MenuFunction("X", T::Display), the member name of the second argument picks
            // the function. The catalog must confirm that exact menu item kind, otherwise nothing
            // is rewritten.
            if (lit.Parent is ObjectCreateExpression mf && TypeName(mf.Type) == "MenuFunction" && mf.Arguments.FirstOrDefault() == lit && mf.Arguments.ElementAtOrDefault(1) is MemberReferenceExpression menuItemType)
            {
                function = (menuItemType.MemberName, kinds) switch
                {
                    ("Display", var d) when d.HasFlag(ElementKinds.MenuItemDisplay) => "menuItemDisplayStr",
                    ("Action", var a) when a.HasFlag(ElementKinds.MenuItemAction) => "menuItemActionStr",
                    ("Output", var o) when o.HasFlag(ElementKinds.MenuItemOutput) => "menuItemOutputStr",
                    _ => null,
                };
            }
            else if (kinds != ElementKinds.None && (kinds & (ElementKinds.Table | ElementKinds.Edt | ElementKinds.Enum | ElementKinds.View | ElementKinds.Map | ElementKinds.DataEntityView)) == 0)
            {
                // The arms are tested in order, so Form beats Class, and Class beats every menu
                // item kind. The equality arms match only a single-flag value. For example,
                // Query|Class gives classStr, but Query|MenuItemAction matches no arm and stays a
                // string.
                function = kinds switch
                {
                    _ when kinds.HasFlag(ElementKinds.Form) => "formStr",
                    _ when kinds.HasFlag(ElementKinds.Class) => "classStr",
                    ElementKinds.MenuItemDisplay => "menuItemDisplayStr",
                    _ when kinds.HasFlag(ElementKinds.MenuItemOutput) && !kinds.HasFlag(ElementKinds.MenuItemDisplay) => "menuItemOutputStr",
                    ElementKinds.Query => "queryStr",
                    ElementKinds.MenuItemAction => "menuItemActionStr",
                    _ => null,
                };
            }

            if (function is not null)
            {
                lit.ReplaceWith(Call(function, name));
            }
        }
    }

    /// <summary>Turns data source name literals into dataEntityDataSourceStr calls on the one data entity the element is or names in its tableStr/dataEntityViewStr references, where the literal is compared with, or is a case label of a switch over, a data source expression.</summary>
    private static void EntityDataSourceStrings(BlockStatement body, string attributes, string? classDeclaration, MetadataCatalog? catalog, string? element)
    {
        if (catalog is null)
        {
            return;
        }

        // If the element is itself a data entity view, it is the only anchor. Otherwise the
        // attributes and class declaration are scanned case-insensitively for tableStr(X) or
        // dataEntityViewStr(X). Only names the catalog knows as data entity views are kept, with
        // duplicates removed case-insensitively.
        List<string>? anchors = catalog.Kinds(element).HasFlag(ElementKinds.DataEntityView)
            ? [element!]
            : Regex.Matches(attributes + "\n" + classDeclaration, @"\b(?:tableStr|dataEntityViewStr)\(\s*(\w+)", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).Where(n => catalog.Kinds(n).HasFlag(ElementKinds.DataEntityView)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no candidate entity, or with two or more, nothing can be attributed reliably, so
        // the method stops.
        if (anchors is not { Count: 1 })
        {
            return;
        }

        var entity = anchors[0];
        foreach (var lit in body.Descendants.OfType<PrimitiveExpression>().Where(p => p.Value is string s && s.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(s, @"^[A-Za-z_]\w*$")).ToList())
        {
            // For == or != the comparand is the operand that is not the literal. For a case label
            // it is the switch expression: the label's parent is the switch section, whose parent
            // is the switch.
            var comparand = lit.Parent switch
            {
                BinaryOperatorExpression { Operator: BinaryOperatorType.Equality or BinaryOperatorType.InEquality } b => b.Left == lit ? b.Right : b.Left,
                CaseLabel { Parent.Parent: SwitchStatement sw } => sw.Expression,
                _ => null,
            };
            if (comparand is not null && IsDataSourceExpression(comparand))
            {
                lit.ReplaceWith(Call("dataEntityDataSourceStr", entity, (string)lit.Value!));
            }
        }
    }

    /// <summary>Turns literal first arguments of dataSource, controlName and actionPaneControlEnabled calls into formDataSourceStr/formControlStr calls on the form named in the attributes or class declaration, else the element's interaction form, else the longest form name found in the method or element name. A dataSource literal without exactly one form in the attributes becomes identifierStr.</summary>
    private static void FormStrings(BlockStatement body, string attributes, string? classDeclaration, MetadataCatalog? catalog, string? element, string? method)
    {
        var forms = FormElementNames(attributes);
        // Forms named in the attributes take precedence. The class declaration is consulted only
        // when the attributes name none.
        var anchors = forms.Count > 0 ? forms : FormElementNames(classDeclaration);
        var refs = body.Descendants.OfType<InvocationExpression>().Where(c => c.Target is MemberReferenceExpression { MemberName: "dataSource" or "controlName" or "actionPaneControlEnabled" } && c.Arguments.Count >= 1 && c.Arguments.First() is PrimitiveExpression { Value: string text } && text.Length > 0 && text.All(ch => char.IsLetterOrDigit(ch) || ch == '_')).ToList();
        if (refs.Count == 0)
        {
            return;
        }

        if (anchors.Count == 0 && catalog is not null)
        {
            var form = element is null ? null : catalog.InteractionForm(element);
            // The method name is tried before the element name, and Take(1) keeps only the first
            // hit. For each name, the longest sub-word the catalog knows as a form is chosen.
            anchors = form is not null ? [form] : new[] { method, element }.OfType<string>().Select(n => Words(n).Where(w => catalog.Kinds(w).HasFlag(ElementKinds.Form)).MaxBy(w => w.Length)).OfType<string>().Take(1).ToList();
        }

        foreach (var call in refs)
        {
            var member = ((MemberReferenceExpression)call.Target).MemberName;
            var lit = (PrimitiveExpression)call.Arguments.First();
            var name = (string)lit.Value!;
            // This test uses forms from the attributes only. A dataSource literal therefore
            // becomes identifierStr even when the class declaration or a fallback supplied a
            // single form.
            if (member == "dataSource" && forms.Count != 1)
            {
                lit.ReplaceWith(Call("identifierStr", name));
            }
            else if (anchors.Count == 1)
            {
                // When several anchor forms remain, the literal is left unchanged.
                lit.ReplaceWith(Call(member == "dataSource" ? "formDataSourceStr" : "formControlStr", anchors[0], name));
            }
        }
    }

    /// <summary>
    /// Yields every substring that starts at index 0, at an uppercase letter, or right after '_',
    /// and ends at the name's end, before an uppercase letter, or before '_'. For each start the
    /// longest substring comes first. For example, "CustTableForm" yields CustTableForm, CustTable,
    /// Cust, TableForm, Table, Form.
    /// </summary>
    private static IEnumerable<string> Words(string name)
    {
        for (var start = 0; start < name.Length; start++)
        {
            if (start != 0 && !char.IsUpper(name[start]) && name[start - 1] != '_')
            {
                continue;
            }

            for (var end = name.Length; end > start; end--)
            {
                if (end == name.Length || char.IsUpper(name[end]) || name[end] == '_')
                {
                    yield return name[start..end];
                }
            }
        }
    }
}
