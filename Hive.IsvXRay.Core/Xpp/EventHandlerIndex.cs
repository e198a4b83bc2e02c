/*
 * Builds a lookup of event-handler rows from XML metadata files, then uses it to rewrite the
 * literal string arguments of handler attributes into intrinsic-function call expressions. Load
 * scans each matching file, copies every element that names both a handler element and a handler
 * method into an attribute dictionary, and groups these under the case-insensitive key
 * "element.method". Arguments later looks up the rows for one owner and method, picks the row
 * matching the first literal argument, and builds new expressions from that row. Unreadable or
 * malformed input leaves fewer rows and never throws out of Load.
 */
using System.Xml.Linq;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Index of the event-handler rows found in the Dynamics.AX.*.netmodule.xml files of a bin directory,
/// keyed by handler class and method. Rebuilds the intrinsic-function arguments (formControlStr,
/// formDataSourceStr, formDataFieldStr, formStr, tableStr, classStr, delegateStr, methodStr, ...)
/// of event-handler attributes. Returns null when the attribute isn't covered.
/// </summary>
public sealed class EventHandlerIndex
{
    /// <summary>
    /// Shared instance with no rows, so every case except SRSReportDataSet finds no record and
    /// Arguments returns null.
    /// </summary>
    public static EventHandlerIndex Empty { get; } = new();

    /// <summary>Reads the Dynamics.AX.*.netmodule.xml files in the bin directory.</summary>
    public static EventHandlerIndex Load(string binDirectory)
    {
        var index = new EventHandlerIndex();

        try
        {
            foreach (var path in Directory.EnumerateFiles(binDirectory, "Dynamics.AX.*.netmodule.xml"))
            {
                try
                {
                    // Every element at any depth is checked, so the rows may sit at any nesting
                    // level of the file.
                    foreach (var element in XDocument.Load(path).Descendants())
                    {
                        var attrs = element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.Ordinal);
                        if (attrs.TryGetValue("eventHandlerElementName", out var evName) &&
                            attrs.TryGetValue("eventHandlerMethodName", out var evMethod))
                        {
                            // For example, a handler element MyHandlers with method onClicked is
                            // stored under "MyHandlers.onClicked"; several rows may share one key.
                            var evKey = $"{evName}.{evMethod}";
                            if (!index.handlers.TryGetValue(evKey, out var rows))
                            {
                                index.handlers[evKey] = rows = [];
                            }
                            rows.Add(attrs);
                        }
                    }
                }
                catch (Exception ex) when (ex is System.Xml.XmlException or IOException or UnauthorizedAccessException) { /* malformed or unreadable bin file — skip it */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // bin dir gone or unreadable — the index stays empty
        }

        return index;
    }

    /// <summary>
    /// Returns the replacement argument list, or null when the attribute name isn't handled or no
    /// row matches. Most cases keep the arguments after the first, detached from their current
    /// parent so they can go into the new list.
    /// </summary>
    public IReadOnlyList<ICSharpCode.Decompiler.CSharp.Syntax.Expression>? Arguments(
        string owner, string method, string attribute, IReadOnlyList<ICSharpCode.Decompiler.CSharp.Syntax.Expression> compiled)
    {
        // For example, "FormControlEventHandlerAttribute" becomes "FormControlEventHandler", so
        // both spellings match the same case.
        var name = attribute.EndsWith("Attribute", StringComparison.Ordinal)
            ? attribute[..^"Attribute".Length]
            : attribute;

        // The first and second arguments count only when they are string literals; otherwise they
        // are null.
        var first = (compiled.FirstOrDefault() as ICSharpCode.Decompiler.CSharp.Syntax.PrimitiveExpression)?.Value as string;
        var second = (compiled.Skip(1).FirstOrDefault() as ICSharpCode.Decompiler.CSharp.Syntax.PrimitiveExpression)?.Value as string;
        var records = handlers.GetValueOrDefault(owner + "." + method) ?? [];
        // Returns the first row whose key equals the value, ignoring case, and that also passes
        // the optional filter. A null value never matches, so a missing first literal makes the
        // guarded case fall through.
        Dictionary<string, string>? Find(string key, string value, Func<Dictionary<string, string>, bool>? also = null) =>
            records.FirstOrDefault(r => r.TryGetValue(key, out var v) && string.Equals(v, value, StringComparison.OrdinalIgnoreCase) && (also == null || also(r)));

        switch (name)
        {
            case "FormControlEventHandler" when Find("formControlName", first!) is { } r:
            {
                var arguments = new List<ICSharpCode.Decompiler.CSharp.Syntax.Expression>();
                arguments.Add(Call("formControlStr", r["formName"], r["formControlName"])); arguments.AddRange(compiled.Skip(1).Select(Detached));
                return arguments;
            }
            // Rows that carry a field name are skipped here so that a field handler's row isn't
            // taken for its data source.
            case "FormDataSourceEventHandler" when Find("formDataSourceName", first!, r => !r.ContainsKey("formDataFieldName")) is { } r:
            {
                var arguments = new List<ICSharpCode.Decompiler.CSharp.Syntax.Expression>();
                arguments.Add(Call("formDataSourceStr", r["formName"], r["formDataSourceName"])); arguments.AddRange(compiled.Skip(1).Select(Detached));
                return arguments;
            }
            // The literal may be the bare field name or end in ".field"; for example
            // "CustTable.AccountNum" matches a row whose field is "AccountNum".
            case "FormDataFieldEventHandler" when first != null && records.FirstOrDefault(r => r.TryGetValue("formDataFieldName", out var f) && (first.Equals(f, StringComparison.OrdinalIgnoreCase) || first.EndsWith("." + f, StringComparison.OrdinalIgnoreCase))) is { } r:
            {
                var arguments = new List<ICSharpCode.Decompiler.CSharp.Syntax.Expression>();
                arguments.Add(Call("formDataFieldStr", r["formName"], r["formDataSourceName"], r["formDataFieldName"])); arguments.AddRange(compiled.Skip(1).Select(Detached));
                return arguments;
            }
            // Only rows with a form event type qualify, which keeps control and data-source rows
            // on the same form from matching.
            case "FormEventHandler" when Find("formName", first!, r => r.ContainsKey("formEventType")) is { } r:
            {
                var arguments = new List<ICSharpCode.Decompiler.CSharp.Syntax.Expression>();
                arguments.Add(Call("formStr", r["formName"])); arguments.AddRange(compiled.Skip(1).Select(Detached));
                return arguments;
            }
            case "DataEventHandler" when Find("tableName", first!) is { } r:
            {
                var arguments = new List<ICSharpCode.Decompiler.CSharp.Syntax.Expression>();
                arguments.Add(Call("tableStr", r["tableName"])); arguments.AddRange(compiled.Skip(1).Select(Detached));
                return arguments;
            }
            case "SubscribesTo" or "PreHandlerFor" or "PostHandlerFor":
                // The row must match both the delegate owner (first literal) and the delegate
                // method (second literal).
                if (Find("delegateElementName", first!, r => string.Equals(r.GetValueOrDefault("delegateMethodName"), second, StringComparison.OrdinalIgnoreCase)) is { } d)
                {
                    var type = d.GetValueOrDefault("delegateElementTypeId");
                    // For example, a PreHandlerFor whose row has type TableTypeId yields
                    // tableStr(Owner) and tableMethodStr(Owner, method); SubscribesTo always uses
                    // delegateStr for the member.
                    var memberFunction = name == "SubscribesTo" ? "delegateStr" : type switch { "TableTypeId" => "tableMethodStr", "FormTypeId" => "formMethodStr", _ => "methodStr" };
                    // delegateElementName is the class (or table/form) that owns the delegate.
                    var delegateOwner = d["delegateElementName"];
                    // Only these two calls are returned; any further compiled arguments are
                    // dropped.
                    return new[]
                    {
                        Call(type switch { "TableTypeId" => "tableStr", "FormTypeId" => "formStr", _ => "classStr" }, delegateOwner),
                        Call(memberFunction, delegateOwner, d["delegateMethodName"])
                    };
                }
                // With no matching delegate row, control leaves the switch and the method returns
                // null.
                break;
            // Needs no row at all, just exactly one non-empty string literal, which becomes the
            // table name.
            case "SRSReportDataSet" when compiled.Count == 1 && !string.IsNullOrEmpty(first):
                return new[] { Call("tableStr", first) };
        }
        return null;
    }

    private static ICSharpCode.Decompiler.CSharp.Syntax.Expression Detached(ICSharpCode.Decompiler.CSharp.Syntax.Expression expression) => expression.Detach();

    /// <summary>
    /// Each name becomes a bare identifier, not a quoted string, so formStr("X") is rebuilt as
    /// formStr(X).
    /// </summary>
    private static ICSharpCode.Decompiler.CSharp.Syntax.InvocationExpression Call(string function, params string[] names) =>
        new(new ICSharpCode.Decompiler.CSharp.Syntax.IdentifierExpression(function),
            names.Select(n => new ICSharpCode.Decompiler.CSharp.Syntax.IdentifierExpression(n)));

    /// <summary>
    /// Rows grouped by "element.method", compared without regard to case; each row maps attribute
    /// local names to their values.
    /// </summary>
    private readonly Dictionary<string, List<Dictionary<string, string>>> handlers = new(StringComparer.OrdinalIgnoreCase);
}
