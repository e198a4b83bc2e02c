using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Hive.IsvXRay.Core;

public static partial class HookReader
{
    /// <summary>DTDs are refused outright: an ISV package must never decide what we parse.</summary>
    public static IReadOnlyList<Hook> ReadChainOfCommand(string xmlPath)
    {
        var hooks = new List<Hook>();
        foreach (var extension in LoadUntrusted(xmlPath).Descendants("ExtensionClass"))
        {
            var defined = extension.Attribute("Name")?.Value ?? string.Empty;
            var declared = extension.Attribute("ExtensionTarget")?.Value ?? string.Empty;

            foreach (var method in extension.Elements("Method"))
            {
                var rootForm = method.Attribute("CoCRootFormName")?.Value ?? string.Empty;
                var target = method.Attribute("ActualExtensionTarget")?.Value ?? string.Empty;
                // A missing IsStatic attribute compares as null and counts as non-static; "True"
                // in any letter case counts as static.
                var isStatic = string.Equals(method.Attribute("IsStatic")?.Value, "True",
                    StringComparison.OrdinalIgnoreCase);

                // The root form prefixes the declared target only when it is present and
                // different: rootForm "F", declared "D" and method text " insert " give Target
                // "F.D.insert"; an empty or equal rootForm gives "D.insert".
                var callTarget = rootForm.Length > 0 && rootForm != declared ? rootForm + "." + declared : declared;
                // DeclaredOn is set only when ActualExtensionTarget is non-empty and differs from
                // the declared target; HookFilter.Matches uses it to retry the filter against that
                // name.
                hooks.Add(new Hook(HookKind.ChainOfCommand,
                    callTarget + "." + method.Value.Trim(),
                    defined,
                    isStatic ? "static" : string.Empty,
                    target.Length > 0 && target != declared ? target : null));
            }
        }
        return hooks;
    }

    public static IReadOnlyList<Hook> ReadExtensionTargets(string xmlPath)
        => LoadUntrusted(xmlPath).Descendants("ExtensionClass")
            .Select(extension =>
            {
                // A nested target name is appended after a dot, so "T" and "N" give "T.N"; without
                // one, the target stands alone.
                var target = extension.Attribute("ExtensionTargetName")?.Value ?? string.Empty;
                var nested = extension.Attribute("ExtensionNestedTargetName")?.Value ?? string.Empty;

                var targetKind = extension.Attribute("ExtensionTargetTypeId")?.Value ?? string.Empty;
                // A trailing "TypeId" is cut and the rest is lowercased into the note, so
                // "XyzTypeId" becomes "xyz"; values without the suffix are only lowercased.
                if (targetKind.EndsWith("TypeId", StringComparison.Ordinal))
                    targetKind = targetKind[..^"TypeId".Length];

                return new Hook(HookKind.Extension,
                    nested.Length > 0 ? target + "." + nested : target,
                    extension.Attribute("ExtensionClassName")?.Value ?? string.Empty,
                    targetKind.ToLowerInvariant());
            })
            .ToList();

    /// <summary>Every event registration in the decompiled type - field delegates, the
    /// [SubscribesTo] "$Class$_Method" fields and DataEventManager.Subscribe calls.
    /// Lines that register a handler but match no known shape come back as
    /// Unrecognized: the scanner silently discarded them before, which is the failure
    /// mode this tool must never repeat.</summary>
    public static IReadOnlyList<Hook> ParseEventRegistrations(string decompiledCode)
    {
        var hooks = new List<Hook>();
        // Splitting on '\n' leaves any '\r' on each line; the Trim below removes it along with the
        // indentation, which the ^-anchored regexes would otherwise reject.
        foreach (var raw in decompiledCode.Split('\n'))
        {
            var line = raw.Trim();
            var hook = ParseEventLine(line);

            // Lines that neither parse nor contain a registration marker are discarded; flagged
            // lines keep the whole trimmed line as Target and an empty Handler.
            if (hook is not null) hooks.Add(hook);
            else if (line.Contains("Subscribe(", StringComparison.Ordinal)
                  || line.Contains("Delegate.Combine", StringComparison.Ordinal))
                hooks.Add(new Hook(HookKind.Unrecognized, line, string.Empty));
        }
        return hooks;
    }

    private static XDocument LoadUntrusted(string xmlPath)
    {
        // Prohibit makes any DTD raise an XmlException, which is wrapped below; a null resolver
        // keeps external resources from being fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        try
        {
            using var reader = XmlReader.Create(xmlPath, settings);
            return XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new IsvXRayException($"cannot read {xmlPath}: {ex.Message}");
        }
    }

    // new T(h)   <- handler wrapped in a delegate constructor
    // (T)h       <- handler cast to the delegate type
    // Prefix.h   <- handler referenced directly by its qualified name
    private const string Handler = @"(?:new \w+\((?<handler>[A-Za-z0-9_.]+)\)|\(\w+\)(?<handler>[A-Za-z0-9_.]+)|(?<handler>\w+\.[A-Za-z0-9_.]+))\);$";

    private static Hook? ParseEventLine(string line)
    {
        Match m;
        // First match wins, so the order matters: a Pre/Post delegate line that also mentions
        // Delegate.Combine fits InstanceDelegate too, so PrePostDelegate must be tried before it.
        if ((m = PrePostDelegate().Match(line)).Success)
            return new Hook(m.Groups["when"].Value == "Post" ? HookKind.PostEvent : HookKind.PreEvent,
                m.Groups["type"].Value + "." + m.Groups["member"].Value, m.Groups["handler"].Value);

        if ((m = StaticDelegate().Match(line)).Success)
            return new Hook(HookKind.Delegate, m.Groups["type"].Value + "." + m.Groups["member"].Value,
                m.Groups["handler"].Value, "static");

        if ((m = InstanceDelegate().Match(line)).Success)
            return new Hook(HookKind.Delegate, m.Groups["type"].Value + "." + m.Groups["member"].Value,
                m.Groups["handler"].Value);

        // The numeric event type is copied into the note exactly as captured; with the cast (X)3
        // the note reads "DataEventType 3", whatever X is.
        if ((m = DataEvent().Match(line)).Success)
            return new Hook(HookKind.TableEvent, m.Groups["table"].Value,
                m.Groups["handler"].Value, "DataEventType " + m.Groups["type"].Value);

        if ((m = FormEvent().Match(line)).Success)
            return new Hook(HookKind.FormEvent, m.Groups["form"].Value,
                m.Groups["handler"].Value, "FormEventType " + m.Groups["type"].Value);

        if ((m = FormDataSourceEvent().Match(line)).Success)
            return new Hook(HookKind.FormDataSourceEvent, m.Groups["form"].Value + "." + m.Groups["ds"].Value,
                m.Groups["handler"].Value, "FormDataSourceEventType " + m.Groups["type"].Value);

        if ((m = FormControlEvent().Match(line)).Success)
            return new Hook(HookKind.FormControlEvent, m.Groups["form"].Value + "." + m.Groups["control"].Value,
                m.Groups["handler"].Value, "FormControlEventType " + m.Groups["type"].Value);

        if ((m = FormDataFieldEvent().Match(line)).Success)
            return new Hook(HookKind.FormDataFieldEvent,
                $"{m.Groups["form"].Value}.{m.Groups["ds"].Value}.{m.Groups["field"].Value}",
                m.Groups["handler"].Value, "FormDataFieldEventType " + m.Groups["type"].Value);

        return null;
    }

    /// <summary>
    /// "T.$m_PostDelegate = (D)Delegate.Combine(T.$m_PostDelegate, new D(Cls.h));" gives PostEvent,
    /// Target "T.m" and Handler "Cls.h"; the lazy .*? stops at the earliest spot where Handler fits
    /// through to the final ");".
    /// </summary>
    [GeneratedRegex(@"^(?<type>\w+)\.\$(?<member>\w+)_(?<when>Pre|Post)Delegate = .*?" + Handler)]
    private static partial Regex PrePostDelegate();

    [GeneratedRegex(@"^(?<type>\w+)\.\$static\$_(?<member>\w+) = .*Delegate\.Combine.*?" + Handler)]
    private static partial Regex StaticDelegate();

    /// <summary>
    /// The dollar sign is optional, so both "T.$m" and "T.m" fields match, but the line must
    /// mention Delegate.Combine.
    /// </summary>
    [GeneratedRegex(@"^(?<type>\w+)\.\$?(?<member>\w+) = .*Delegate\.Combine.*?" + Handler)]
    private static partial Regex InstanceDelegate();

    /// <summary>
    /// The table name is any quoted text without quotes, possibly empty; the cast's type name is
    /// not checked, only that a run of digits follows it.
    /// </summary>
    [GeneratedRegex(@"^DataEventManager\.Subscribe\(""(?<table>[^""]*)"", \(\w+\)(?<type>\d+), " + Handler)]
    private static partial Regex DataEvent();

    [GeneratedRegex(@"^FormEventManager\.Subscribe\(""(?<form>[^""]*)"", \(\w+\)(?<type>\d+), " + Handler)]
    private static partial Regex FormEvent();

    [GeneratedRegex(@"^FormDataSourceEventManager\.Subscribe\(""(?<form>[^""]*)"", ""(?<ds>[^""]*)"", \(\w+\)(?<type>\d+), " + Handler)]
    private static partial Regex FormDataSourceEvent();

    [GeneratedRegex(@"^FormControlEventManager\.Subscribe\(""(?<form>[^""]*)"", ""(?<control>[^""]*)"", \(\w+\)(?<type>\d+), " + Handler)]
    private static partial Regex FormControlEvent();

    /// <summary>
    /// Form, data source and field are joined with dots into one Target, so "F", "D" and "Fld" give
    /// "F.D.Fld".
    /// </summary>
    [GeneratedRegex(@"^FormDataFieldEventManager\.Subscribe\(""(?<form>[^""]*)"", ""(?<ds>[^""]*)"", ""(?<field>[^""]*)"", \(\w+\)(?<type>\d+), " + Handler)]
    private static partial Regex FormDataFieldEvent();
}
