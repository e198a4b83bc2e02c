/*
 * Indexes binary element-record files in a runtime bin directory and decodes single records on
 * demand into dictionaries of property values. Load picks the matching files, and Index reads each
 * file's header of names and 12-byte entries to note every element's file, absolute offset and
 * length; form locations and table-extension names are kept on the side. Lookups go through
 * Element, which decodes a record once through Decode, Record and Value using a schema parsed from
 * RuntimeMetadataSchema.Types, and caches the result, null included. Accessors such as FieldType,
 * EdtBase, Method and InteractionForm then read named properties from that dictionary, whose "$"
 * key holds the record's kind.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>The binary element records in Ax*.md. Each element name in a file's index,
/// followed by a 12-byte entry that holds its offset and length, gives an exact
/// per-element byte range, so an element is decoded on demand.</summary>
public sealed class RuntimeMetadata
{
    /// <summary>
    /// A shared instance with nothing indexed, so every lookup on it yields null or an empty
    /// sequence.
    /// </summary>
    public static RuntimeMetadata Empty { get; } = new();

    /// <summary>
    /// Element name to record location, compared case-insensitively; Index uses TryAdd, so the
    /// first location seen for a name is kept.
    /// </summary>
    private readonly Dictionary<string, (string File, long Offset, int Length)> elements =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded records by name; a null value remembers an unknown name or a failed decode so
    /// neither is tried again.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>?> decoded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every entry from a form file, including names already present in elements, kept only to
    /// build the interaction map.
    /// </summary>
    private readonly List<(string Name, (string File, long Offset, int Length) Location)> forms = [];
    private readonly List<string> tableExtensions = [];

    /// <summary>
    /// The kinds Load accepts, matched against the suffix after the last "_Ax" in a file name;
    /// files of any other kind are skipped.
    /// </summary>
    private static readonly string[] Kinds =
        ["AxClass", "AxTable", "AxMap", "AxView", "AxDataEntityView", "AxForm", "AxTableExtension", "AxEdt", "AxMacroDictionary"];
    /// <summary>
    /// Record-type number to kind name and a map of property tag to value kind and name, built once
    /// when the type is initialized.
    /// </summary>
    private static readonly Dictionary<short, (string Kind, Dictionary<byte, (char Type, string Name)> Properties)> Schema = ParseSchema();

    public int ElementCount => elements.Count;

    /// <summary>Scans every Ax*.md in a runtime bin directory (dynamics-lib, apps-lib …)
    /// for the per-element records, keyed by element name. When two layers hold an element
    /// of the same name (an ISV kernel override of a standard one, …) the first wins.</summary>
    public static RuntimeMetadata Load(string binDirectory)
    {
        var runtime = new RuntimeMetadata();
        try
        {
            foreach (var file in Directory.EnumerateFiles(binDirectory, "*_Ax*.md"))
            {
                // For "Foo_AxTable.md" the name without extension splits on "_Ax" into "Foo" and
                // "Table", so kind is "AxTable".
                var kind = "Ax" + Path.GetFileNameWithoutExtension(file).Split("_Ax").Last();
                if (Kinds.Contains(kind, StringComparer.Ordinal))
                    runtime.Index(file);
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException) { }
        // An IO or access failure while enumerating ends the scan, but the files indexed before it
        // stay usable.
        return runtime;
    }

    public IEnumerable<string> Elements => elements.Keys;

    /// <summary>The table extensions the indexed files hold.</summary>
    public IEnumerable<string> TableExtensions => tableExtensions;

    /// <summary>A table field's type - its extended data type, or an enum's name.</summary>
    public string? FieldType(string table, string field)
    {
        // A missing table or Fields property gives an empty list, so the result is null.
        var fields = Element(table)?.GetValueOrDefault("Fields") as List<object?> ?? [];
        // Each same-named field offers its extended data type if non-empty, else its enum type;
        // fields offering neither are skipped and the next match is tried.
        return fields.OfType<Dictionary<string, object?>>()
            .Where(f => string.Equals(f.GetValueOrDefault("Name") as string, field, StringComparison.OrdinalIgnoreCase))
            .Select(f => (f.GetValueOrDefault("ExtendedDataType") as string) is { Length: > 0 } type ? type
                : f.GetValueOrDefault("EnumType") as string)
            .FirstOrDefault(t => !string.IsNullOrEmpty(t));
    }

    /// <summary>The base type of an extended data type, as X++ declares it.</summary>
    public string? EdtBase(string edt) => (Element(edt)?.GetValueOrDefault("$") as string) switch
    {
        "AxEdtString" or "AxEdtMemo" => "str",
        "AxEdtReal" => "real",
        "AxEdtInt" => "int",
        "AxEdtInt64" => "int64",
        "AxEdtDate" => "date",
        "AxEdtUtcDateTime" => "utcdatetime",
        "AxEdtGuid" => "guid",
        "AxEdtContainer" => "container",
        _ => null,
    };

    /// <summary>A macro library's source.</summary>
    public string? MacroLibrary(string name) =>
        Element(name) is { } macro && macro.GetValueOrDefault("$") as string == "AxMacroDictionary"
            ? macro.GetValueOrDefault("Source") as string
            : null;

    /// <summary>An extended data type's enum type and the type it extends; either is null
    /// where the record leaves it empty.</summary>
    public (string? Enum, string? Extends) EdtEnum(string edt)
    {
        // An unknown name or any record whose kind does not start with "AxEdt" yields (null,
        // null).
        if (Element(edt) is not { } record || record.GetValueOrDefault("$") as string is not { } kind
            || !kind.StartsWith("AxEdt", StringComparison.Ordinal))
            return (null, null);
        var type = record.GetValueOrDefault("EnumType") as string;
        var extends = record.GetValueOrDefault("Extends") as string;
        return (type is { Length: > 0 } ? type : null, extends is { Length: > 0 } ? extends : null);
    }

    /// <summary>A class's declaration.</summary>
    public string? Declaration(string element) =>
        Element(element) is { } record && record.GetValueOrDefault("$") as string == "AxClass"
            ? record.GetValueOrDefault("Declaration") as string
            : null;

    /// <summary>
    /// Reads the first case-insensitive name match from the element's Methods list; a missing
    /// element, list or method yields null.
    /// </summary>
    public MetadataMethod? Method(string element, string method)
    {
        if (Element(element)?.GetValueOrDefault("Methods") is not List<object?> methods)
            return null;
        var found = methods.OfType<Dictionary<string, object?>>()
            .FirstOrDefault(m => string.Equals(m.GetValueOrDefault("Name") as string, method, StringComparison.OrdinalIgnoreCase));
        if (found is null)
            return null;
        // A method without a ReturnType record is rendered as returning "void".
        var returnType = found.GetValueOrDefault("ReturnType") as Dictionary<string, object?>;
        // Each parameter type comes from TypeText, and an empty default value becomes null.
        var parameters = (found.GetValueOrDefault("Parameters") as List<object?> ?? []).OfType<Dictionary<string, object?>>()
            .Select(p => new MetadataParameter(
                p.GetValueOrDefault("Name") as string ?? string.Empty,
                TypeText(p.GetValueOrDefault("Type"), p.GetValueOrDefault("TypeName")),
                p.GetValueOrDefault("DefaultValue") as string is { Length: > 0 } value ? value : null))
            .ToList();
        var attributes = (found.GetValueOrDefault("Attributes") as List<object?> ?? []).OfType<Dictionary<string, object?>>()
            .Select(AttributeText).ToList();
        // The stored name is preferred over the requested one; Visibility is used only when it
        // decoded as a short, otherwise Public is assumed. ReturnsExtendedDataType is set only
        // when the return type's base code is 7.
        return new MetadataMethod(
            found.GetValueOrDefault("Name") as string ?? method,
            found.GetValueOrDefault("Visibility") is short visibility ? visibility : XppReconstructor.XppVisibility.Public,
            Flag(found, "IsStatic"),
            Flag(found, "IsAbstract"),
            Flag(found, "IsFinal"),
            Flag(found, "IsDisplay"),
            Flag(found, "IsEdit"),
            returnType is null ? "void" : TypeText(returnType.GetValueOrDefault("Type"), returnType.GetValueOrDefault("TypeName")),
            parameters,
            attributes)
        { ReturnsExtendedDataType = found.GetValueOrDefault("ReturnType") is Dictionary<string, object?> r
            && r.GetValueOrDefault("Type") is short returnBase && returnBase == 7 };
    }

    /// <summary>
    /// Only a stored true counts; a missing or non-boolean value reads as false.
    /// </summary>
    private static bool Flag(Dictionary<string, object?> record, string name) =>
        record.GetValueOrDefault(name) is true;

    /// <summary>
    /// A non-empty type name wins; otherwise the base code is mapped, and a missing or unlisted
    /// code gives "void". For example (2, "") gives "int", while (2, "MyTable") gives "MyTable".
    /// </summary>
    private static string TypeText(object? baseType, object? name) =>
        name as string is { Length: > 0 } typeName ? typeName
        : (baseType as short? ?? 0) switch
        {
            1 => "str",
            2 => "int",
            3 => "int64",
            5 => "timeOfDay",
            6 => "utcdatetime",
            9 => "anytype",
            10 => "guid",
            11 => "real",
            12 => "date",
            13 => "container",
            18 => "var",
            _ => "void",
        };

    /// <summary>A method attribute as X++ spells it: the name, then any literal arguments.</summary>
    internal static string AttributeText(Dictionary<string, object?> attribute)
    {
        var arguments = (attribute.GetValueOrDefault("Parameters") as List<object?> ?? [])
            .OfType<Dictionary<string, object?>>().ToList();
        var name = attribute.GetValueOrDefault("Name") as string ?? string.Empty;
        // With no arguments the bare name is returned; name "A" with arguments rendering x and y
        // gives "A(x, y)".
        return arguments.Count == 0 ? name : $"{name}({string.Join(", ", arguments.Select(ParameterText))})";
    }

    /// <summary>An attribute argument as X++ spells it: a lower-cased value, a call with its
    /// arguments, or a type's member.</summary>
    private static string ParameterText(Dictionary<string, object?> parameter)
    {
        var value = parameter.GetValueOrDefault("TypeValue") as string ?? string.Empty;
        // Only non-empty TypeValue strings from AdditionalData become arguments.
        var arguments = (parameter.GetValueOrDefault("AdditionalData") as List<object?> ?? [])
            .OfType<Dictionary<string, object?>>()
            .Select(d => d.GetValueOrDefault("TypeValue") as string)
            .Where(v => !string.IsNullOrEmpty(v)).Cast<string>().ToList();
        // Examples: type 7 with "True" gives "true"; type 8 "literalStr" with argument abc gives
        // literalStr("abc"); type 9 "MyEnum" with argument Yes gives "MyEnum::Yes"; a type 9
        // without arguments gives just the value.
        return (parameter.GetValueOrDefault("Type") as short?) switch
        {
            7 => value.ToLowerInvariant(),
            8 when value.Equals("literalStr", StringComparison.OrdinalIgnoreCase)
                => $"{value}({string.Join(", ", arguments.Select(a => $"\"{a}\""))})",
            8 => $"{value}({string.Join(", ", arguments)})",
            9 => arguments.Count > 0 ? $"{value}::{arguments[0]}" : value,
            _ => value,
        };
    }

    /// <summary>The element names an Ax*.md holds; empty where the file cannot be read.</summary>
    public static IReadOnlyList<string> ElementNames(string file)
    {
        // Reads only the header, with the same layout Index uses, skipping each 12-byte entry.
        try
        {
            using var stream = File.OpenRead(file);
            // Fewer than 4 bytes cannot hold the leading entry count.
            if (stream.Length < 4) return [];
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            var count = reader.ReadInt32();
            // Capacity is clamped to 0..1,000,000, so a negative or huge count does not
            // over-allocate; a negative count makes the loop add nothing.
            var names = new List<string>(Math.Max(0, Math.Min(count, 1000000)));
            for (var i = 0; i < count; i++)
            {
                names.Add(reader.ReadString());
                reader.ReadBytes(12);
            }
            return names;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A header cut short raises EndOfStreamException, an IOException, so the names read so
            // far are dropped.
            return [];
        }
    }

    private void Index(string file)
    {
        // Entries are registered only after the whole header is read, so a file whose header ends
        // early adds nothing.
        try
        {
            using var stream = File.OpenRead(file);
            if (stream.Length < 4)
                return;
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            var count = reader.ReadInt32();
            var entries = new List<(string Name, int Offset, int Length)>(Math.Max(0, Math.Min(count, 1000000)));
            for (var i = 0; i < count; i++)
            {
                var elementName = reader.ReadString();
                // The first int of each 12-byte entry is skipped; the other two are offset and
                // length.
                reader.ReadInt32();
                entries.Add((elementName, reader.ReadInt32(), reader.ReadInt32()));
            }
            // Entry offsets count from the end of the header: with the header ending at 500,
            // offset 40 places the record at 540.
            var recordsStart = stream.Position;
            // The file kind is taken from the suffix case-insensitively, unlike the ordinal check
            // in Load.
            var isForm = file.EndsWith("_AxForm.md", StringComparison.OrdinalIgnoreCase);
            var isExtension = file.EndsWith("_AxTableExtension.md", StringComparison.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // Because of TryAdd, the order in which Load enumerates files decides which
                // same-named element wins.
                elements.TryAdd(entry.Name, (file, recordsStart + entry.Offset, entry.Length));
                if (isForm)
                    forms.Add((entry.Name, (file, recordsStart + entry.Offset, entry.Length)));
                else if (isExtension)
                    tableExtensions.Add(entry.Name);
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Interaction class to form name; null until InteractionForm first runs.
    /// </summary>
    private Dictionary<string, string>? interactions;

    /// <summary>The form whose record names the given interaction class. Built from the
    /// form records on first use.</summary>
    public string? InteractionForm(string interactionClass)
    {
        // The first call decodes every form record, each opening its file, and later calls reuse
        // the map.
        if (interactions is null)
        {
            interactions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (formName, location) in forms)
            {
                var record = Decode(location);
                // The first form naming a class wins; forms with an empty or missing class are
                // skipped.
                if (record?.GetValueOrDefault("InteractionClass") is string declared && declared.Length > 0)
                    interactions.TryAdd(declared, formName);
            }
        }
        return interactions.GetValueOrDefault(interactionClass);
    }

    private Dictionary<string, object?>? Element(string name)
    {
        // Cached entries, null ones included, are returned without touching the file.
        if (decoded.TryGetValue(name, out var record))
            return record;
        record = elements.TryGetValue(name, out var location) ? Decode(location) : null;
        decoded[name] = record;
        return record;
    }

    private static Dictionary<string, object?>? Decode((string File, long Offset, int Length) location)
    {
        try
        {
            // Each decode opens the file again, seeks to the absolute offset and reads exactly the
            // record's bytes; a file shorter than that throws EndOfStreamException and yields
            // null.
            using var stream = File.OpenRead(location.File);
            stream.Position = location.Offset;
            var bytes = new byte[location.Length];
            stream.ReadExactly(bytes);
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            // BinaryReader reads the version and every later number little-endian.
            var version = reader.ReadInt16();
            // Only a leading format version in 135..212 is treated as an element record; anything
            // else yields null without reading further.
            return version is >= RuntimeMetadataSchema.MinimumVersion and <= RuntimeMetadataSchema.MaximumVersion ? Record(reader) : null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// A record is a short type, then tag and value pairs until tag 255; e.g. type bytes, tag 3
    /// with a string, tag 255 gives {"$": kind, name-of-3: text}. A repeated tag overwrites the
    /// earlier value.
    /// </summary>
    private static Dictionary<string, object?> Record(BinaryReader reader)
    {
        var type = reader.ReadInt16();
        // An unknown type aborts the whole decode, which Decode turns into null.
        if (!Schema.TryGetValue(type, out var shape)) throw new InvalidDataException($"record type {type}");
        var record = new Dictionary<string, object?>(StringComparer.Ordinal) { ["$"] = shape.Kind };
        while (true)
        {
            var index = reader.ReadByte();
            if (index == 255) return record;
            if (!shape.Properties.TryGetValue(index, out var property))
                throw new InvalidDataException($"{shape.Kind} property {index}");
            // Nested records and lists recurse through Value, so a bad tag at any depth fails the
            // whole element.
            record[property.Name] = Value(reader, property.Type);
        }
    }

    /// <summary>
    /// Upper-case kinds are lists of the matching lower-case kind; 'n' consumes no bytes and stores
    /// null.
    /// </summary>
    private static object? Value(BinaryReader reader, char kind) => kind switch
    {
        's' => reader.ReadString(),
        'b' => reader.ReadBoolean(),
        'h' => reader.ReadInt16(),
        'i' => reader.ReadInt32(),
        'l' => reader.ReadInt64(),
        'd' => reader.ReadDouble(),
        'm' => reader.ReadDecimal(),
        'y' => reader.ReadByte(),
        'g' => new Guid(reader.ReadBytes(16)),
        'r' => Record(reader),
        'n' => null,
        'R' or 'S' or 'H' or 'I' => List(reader, kind is 'R' ? 'r' : kind is 'S' ? 's' : kind is 'I' ? 'i' : 'h'),
        _ => throw new InvalidDataException($"value kind {kind}"),
    };

    private static List<object?> List(BinaryReader reader, char kind)
    {
        // A list is an int32 count followed by that many values; capacity is clamped like the
        // header's, and a negative count yields an empty list.
        var count = reader.ReadInt32();
        var values = new List<object?>(Math.Max(0, Math.Min(count, 100000)));
        for (var i = 0; i < count; i++) values.Add(Value(reader, kind));
        return values;
    }

    private static Dictionary<short, (string Kind, Dictionary<byte, (char Type, string Name)> Properties)> ParseSchema()
    {
        var result = new Dictionary<short, (string Kind, Dictionary<byte, (char Type, string Name)> Properties)>();
        foreach (var line in RuntimeMetadataSchema.Types)
        {
            // Each line reads "<type> <kind> <tag><valuekind><name> …"; for "12 AxX 3sName" type
            // 12 maps to AxX with tag 3 a string named Name.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var properties = new Dictionary<byte, (char, string)>();
            foreach (var part in parts.Skip(2))
            {
                // The leading digits are the tag, the next character is the value kind and the
                // rest is the property name; a repeated tag or type line overwrites the earlier
                // one.
                var digits = part.TakeWhile(char.IsDigit).Count();
                properties[byte.Parse(part[..digits], CultureInfo.InvariantCulture)] = (part[digits], part[(digits + 1)..]);
            }
            result[short.Parse(parts[0], CultureInfo.InvariantCulture)] = (parts[1], properties);
        }
        return result;
    }
}
