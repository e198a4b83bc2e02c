/*
 * Builds a case-insensitive catalogue of enums, tables, protected methods and extension classes by
 * reading assembly metadata, without loading any type. Build gathers candidate files under each
 * root. It fingerprints them and returns a cached catalogue when a matching cache file exists.
 * Otherwise it has Read scan every file into seven private collections, prunes field entries that
 * point at enums with no members, and saves the result. All later queries are lookups against
 * those collections, with member keys formed as "Type.member".
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Hive.IsvXRay.Core.Xpp;

// Enums, tables, protected methods and extension classes found in the deployment's compiled assemblies.
public sealed class EnumIndex
{
    // Part of every cache file name; cache files of any other version are deleted on save.
    private const string CacheVersion = "enums8";

    /// <summary>
    /// Holds no entries, so every query returns false or null and EnumCount is zero.
    /// </summary>
    public static EnumIndex Empty { get; } = new();

    public bool IsTable(string name) => tables.Contains(name);
    public string? ExtendedType(string extensionClass) => extensionTargets.GetValueOrDefault(extensionClass);
    /// <summary>
    /// Method names are stored with leading backticks trimmed, so callers pass the plain name;
    /// matching ignores case.
    /// </summary>
    public bool IsExtensionMethod(string extensionClass, string method) => extensionMethods.Contains(extensionClass + "." + method);
    /// <summary>
    /// Only members whose access is exactly protected are present; protected internal and private
    /// protected ones are not.
    /// </summary>
    public bool IsProtected(string type, string method) => protectedMethods.Contains(type + "." + method);

    /// <summary>
    /// Counts only enums that had at least one integer constant member; memberless ones recorded as
    /// extensible are excluded.
    /// </summary>
    public int EnumCount => enums.Count;

    /// <summary>
    /// Roots that do not exist are skipped, and a null cacheDirectory turns caching off entirely.
    /// </summary>
    public static EnumIndex Build(IEnumerable<string> roots, string? cacheDirectory = null)
    {
        var files = new List<string>();
        foreach (var root in roots.Where(Directory.Exists))
        {
            // An I/O or access error abandons the rest of that root, but files already listed from
            // it stay in the list.
            try
            {
                // Looks only one level deep: the "bin" folder of each immediate subdirectory of
                // the root.
                foreach (var bin in Directory.EnumerateDirectories(root).Select(p => Path.Combine(p, "bin")).Where(Directory.Exists))
                {
                    files.AddRange(Directory.EnumerateFiles(bin, "Dynamics.AX.*.dll"));
                    // Netmodules whose paths contain any of the four listed markers are left out;
                    // plain DLLs matching the pattern are always taken.
                    files.AddRange(Directory.EnumerateFiles(bin, "Dynamics.AX.*.netmodule").Where(f => !f.Contains(".Forms.", StringComparison.Ordinal) && !f.Contains(".Queries.", StringComparison.Ordinal) && !f.Contains("EventHandlersModule", StringComparison.Ordinal) && !f.Contains("ChainOfCommandModule", StringComparison.Ordinal)));
                }
                // The root's own "bin" folder is searched separately, for the platform assemblies
                // matched by the two fixed patterns.
                var shared = Path.Combine(root, "bin");
                if (Directory.Exists(shared))
                {
                    files.AddRange(Directory.EnumerateFiles(shared, "Microsoft.Dynamics.AX.Xpp.*.dll"));
                    files.AddRange(Directory.EnumerateFiles(shared, "Microsoft.Dynamics.AX.Data.Core.dll"));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // A fingerprint of (path, size, mtime) of every file keys the cache.
        var cacheFile = cacheDirectory is null ? null : Path.Combine(cacheDirectory, $"{CacheVersion}-{Fingerprint(files)}.tsv");
        // Load returns null only when the file is absent, so a hit skips reading every assembly.
        if (cacheFile is not null && Load(cacheFile) is { } cached) return cached;

        var index = new EnumIndex();
        // Read uses TryAdd for enums, field entries and extension targets, so for duplicate names
        // the first file in enumeration order wins.
        foreach (var file in files) index.Read(file);
        // An entry whose enumerators never resolved is no better than no entry.
        foreach (var field in index.fieldEnums.Where(f => !index.enums.ContainsKey(f.Value)).Select(f => f.Key).ToList()) index.fieldEnums.Remove(field);
        if (cacheFile is not null) index.Save(cacheFile);
        return index;
    }

    /// <summary>
    /// Sorting with the ordinal comparer makes the hash independent of directory enumeration order.
    /// Adding or removing a file, or changing any file's size or write time, changes the
    /// fingerprint, so a stale cache file is never matched.
    /// </summary>
    private static string Fingerprint(List<string> files)
    {
        var text = new System.Text.StringBuilder();
        foreach (var file in files.Order(StringComparer.Ordinal))
        {
            var info = new FileInfo(file);
            text.Append(file).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
        }
        // Keeps only the first 16 of the 64 hex characters of the SHA-256, in lower case, giving
        // names such as "enums8-" plus 16 hex digits plus ".tsv".
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.ToString()))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Writes one tab-separated record per line, tagged E, F, T, P, X, C or M; Load reads back
    /// exactly these shapes. I/O failures are ignored, because the built index is returned either
    /// way.
    /// </summary>
    private void Save(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // Values are written with the invariant culture to match the invariant parse in Load.
            var lines = enums.SelectMany(e => e.Value.Select(m => $"E\t{e.Key}\t{m.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)}\t{m.Value}"))
                .Concat(fieldEnums.Select(f => $"F\t{f.Key}\t{f.Value}"))
                .Concat(tables.Select(t => $"T\t{t}"))
                .Concat(protectedMethods.Select(m => $"P\t{m}"))
                .Concat(extensible.Select(x => $"X\t{x}"))
                .Concat(extensionTargets.Select(c => $"C\t{c.Key}\t{c.Value}"))
                .Concat(extensionMethods.Select(m => $"M\t{m}"));
            // Writing to ".tmp" and then moving it means the final name only appears once the
            // whole file is written.
            File.WriteAllLines(path + ".tmp", lines);
            File.Move(path + ".tmp", path, true);
            // Only files of other cache versions are removed; files of the current version with
            // other fingerprints are kept.
            foreach (var stale in Directory.EnumerateFiles(directory, "enums*-*.tsv").Where(f => !Path.GetFileName(f).StartsWith(CacheVersion + "-", StringComparison.Ordinal))) File.Delete(stale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Lines that match no known shape, and enum lines whose value does not parse, are skipped. For
    /// duplicate keys the first line wins. No pruning is repeated here, because the saved data was
    /// already pruned.
    /// </summary>
    private static EnumIndex? Load(string path)
    {
        if (!File.Exists(path)) return null;
        var index = new EnumIndex();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split('\t');
            if (parts is ["E", var enumName, var number, var member] && long.TryParse(number, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                if (!index.enums.TryGetValue(enumName, out var members)) index.enums[enumName] = members = new Dictionary<long, string>();
                members.TryAdd(value, member);
            }
            else if (parts is ["F", var fieldKey, var fieldEnum]) index.fieldEnums.TryAdd(fieldKey, fieldEnum);
            else if (parts is ["T", var table]) index.tables.Add(table);
            else if (parts is ["P", var protectedMethod]) index.protectedMethods.Add(protectedMethod);
            else if (parts is ["X", var extensibleEnum]) index.extensible.Add(extensibleEnum);
            else if (parts is ["C", var extensionClass, var target]) index.extensionTargets.TryAdd(extensionClass, target);
            else if (parts is ["M", var extensionMethod]) index.extensionMethods.Add(extensionMethod);
        }
        return index;
    }

    // The name of the enum member with the given value, from the enum's constant fields.
    public string? Member(string enumName, long value) =>
        enums.TryGetValue(enumName, out var e) && e.TryGetValue(value, out var m) ? m : null;
    /// <summary>
    /// Also true for extensible enums, for which Member still returns null.
    /// </summary>
    public bool IsEnum(string name) => enums.ContainsKey(name) || extensible.Contains(name);
    /// <summary>
    /// Keyed by table name and property name joined with ".", compared without regard to case.
    /// </summary>
    public string? FieldEnum(string table, string field) => fieldEnums.GetValueOrDefault(table + "." + field);

    /// <summary>
    /// Maps enum name to a map from value to the first field name seen with that value.
    /// </summary>
    private readonly Dictionary<string, Dictionary<long, string>> enums = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> fieldEnums = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> protectedMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> extensible = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> extensionTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> extensionMethods = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file that is not a PE image, or has no metadata, adds nothing. If an exception occurs
    /// partway, entries from types already read are kept, but that file's table properties are
    /// lost, because they are only resolved at the end.
    /// </summary>
    private void Read(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // PrefetchMetadata reads the metadata into memory up front, so the stream is no longer
            // needed for metadata access.
            using var peReader = new PEReader(stream, PEStreamOptions.PrefetchMetadata);
            if (!peReader.HasMetadata) return;
            var reader = peReader.GetMetadataReader();
            var names = new TypeNames(reader);
            var tableProperties = new List<(string, PropertyDefinitionHandle)>();
            foreach (var handle in reader.TypeDefinitions)
            {
                var type = reader.GetTypeDefinition(handle);
                var name = reader.GetString(type.Name);
                var baseType = type.BaseType.IsNil ? null : names.Name(type.BaseType);
                // The base type is compared by simple name only, so any type named "Enum"
                // qualifies regardless of namespace.
                if (baseType == "Enum" && type.GetDeclaringType().IsNil)
                {
                    // Nested enums stay out of the index; an enum without constant members counts as extensible.
                    var members = new Dictionary<long, string>();
                    foreach (var field in type.GetFields())
                    {
                        var fieldDef = reader.GetFieldDefinition(field);
                        var defaultValue = fieldDef.GetDefaultValue();
                        // Constants that Value cannot convert, such as 64-bit unsigned ones, are
                        // skipped; a duplicate value keeps the first field's name.
                        if (!defaultValue.IsNil && Value(reader, reader.GetConstant(defaultValue)) is { } v)
                            members.TryAdd(v, reader.GetString(fieldDef.Name));
                    }
                    if (members.Count > 0) enums.TryAdd(name, members);
                    else extensible.Add(name);
                }

                // An extension class names its target in [ExtensionOf]; with a target, only [Extension]
                // methods whose first parameter is that type are recorded.
                var extension = type.GetDeclaringType().IsNil ? AttributeArgument(reader, type.GetCustomAttributes(), "ExtensionOf") : null;
                // A top-level class that ends in "_Extension" but has no ExtensionOf argument
                // records every [Extension] method, with no parameter check.
                if (type.GetDeclaringType().IsNil && (extension is not null || name.EndsWith("_Extension", StringComparison.Ordinal)))
                {
                    if (extension is not null) extensionTargets.TryAdd(name, extension);
                    foreach (var method in type.GetMethods())
                    {
                        var methodDef = reader.GetMethodDefinition(method);
                        if (!HasAttribute(reader, methodDef.GetCustomAttributes(), "Extension")) continue;
                        if (extension is not null)
                        {
                            // Parameters that are not plain named types decode to an empty string,
                            // so they never equal the target.
                            var parameters = methodDef.DecodeSignature(names, null).ParameterTypes;
                            if (parameters.Length < 1 || !string.Equals(parameters[0], extension, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        // Leading backticks are stripped so that stored names match the plain
                        // method name used in queries.
                        extensionMethods.Add(name + "." + reader.GetString(methodDef.Name).TrimStart('`'));
                    }
                }
                // Enum types are skipped here, so only non-enum top-level types contribute
                // protected methods.
                if (type.GetDeclaringType().IsNil && baseType != "Enum")
                {
                    foreach (var method in type.GetMethods())
                    {
                        var methodDef = reader.GetMethodDefinition(method);
                        // Masking the access bits and comparing for equality with Family excludes
                        // FamORAssem and FamANDAssem.
                        if ((methodDef.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Family)
                            protectedMethods.Add(name + "." + reader.GetString(methodDef.Name).TrimStart('`'));
                    }
                }

                // A table is any top-level type whose direct base has the simple name "Common";
                // indirect descendants are not counted.
                if (type.GetDeclaringType().IsNil && baseType == "Common")
                {
                    tables.Add(name);
                    foreach (var property in type.GetProperties()) tableProperties.Add((name, property));
                }
            }

            // A table property's return type names the field's enum type; entries naming no known
            // enum are dropped once every file has been read.
            foreach (var (table, handle) in tableProperties)
            {
                var property = reader.GetPropertyDefinition(handle);
                var returns = property.DecodeSignature(names, null).ReturnType;
                // Primitive, array, generic and other unnamed property types decode to an empty
                // string and are not recorded.
                if (returns?.Length > 0) fieldEnums.TryAdd(table + "." + reader.GetString(property.Name), returns);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException or InvalidOperationException) { }
    }

    /// <summary>
    /// An attribute matches by its simple name, with or without the "Attribute" suffix.
    /// </summary>
    private static bool HasAttribute(MetadataReader reader, CustomAttributeHandleCollection attributes, string name) =>
        attributes.Any(handle => { var n = AttributeName(reader, reader.GetCustomAttribute(handle)); return n is not null && (n == name || n == name + "Attribute"); });

    // The single string argument of a named attribute: the blob holds a two-byte prolog
    // followed by one serialised string.
    private static string? AttributeArgument(MetadataReader reader, CustomAttributeHandleCollection attributes, string name)
    {
        foreach (var handle in attributes)
        {
            var attribute = reader.GetCustomAttribute(handle);
            var attributeName = AttributeName(reader, attribute);
            if (attributeName is null || (attributeName != name && attributeName != name + "Attribute")) continue;
            var blob = reader.GetBlobReader(attribute.Value);
            // Only the first matching attribute is examined. A blob of two bytes or less, or one
            // without the 0x0001 prolog, yields null instead of a string.
            return blob.Length > 2 && blob.ReadUInt16() == 1 ? blob.ReadSerializedString() : null;
        }
        return null;
    }

    private static string? AttributeName(MetadataReader reader, CustomAttribute attribute)
    {
        // The constructor is a MethodDefinition when the attribute type is defined in the same
        // assembly, and a MemberReference when it comes from elsewhere. Any other kind yields a
        // default handle, and the name is then null.
        EntityHandle type = attribute.Constructor.Kind switch
        {
            HandleKind.MethodDefinition => reader.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor).GetDeclaringType(),
            HandleKind.MemberReference => reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent,
            _ => default,
        };
        return type.Kind switch
        {
            HandleKind.TypeReference => reader.GetString(reader.GetTypeReference((TypeReferenceHandle)type).Name),
            HandleKind.TypeDefinition => reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)type).Name),
            _ => null,
        };
    }

    /// <summary>
    /// Unsigned 16- and 32-bit values widen into long without loss; UInt64, Char, Boolean and
    /// non-integer constants return null.
    /// </summary>
    private static long? Value(MetadataReader reader, Constant constant)
    {
        var blob = reader.GetBlobReader(constant.Value);
        return constant.TypeCode switch
        {
            ConstantTypeCode.Int32 => blob.ReadInt32(),
            ConstantTypeCode.Int16 => blob.ReadInt16(),
            ConstantTypeCode.Byte => blob.ReadByte(),
            ConstantTypeCode.SByte => blob.ReadSByte(),
            ConstantTypeCode.UInt16 => blob.ReadUInt16(),
            ConstantTypeCode.UInt32 => blob.ReadUInt32(),
            ConstantTypeCode.Int64 => blob.ReadInt64(),
            _ => (long?)null,
        };
    }

    // Decodes signatures to bare type names, without loading any type.
    private sealed class TypeNames : ISignatureTypeProvider<string, object?>, IConstructedTypeProvider<string>
    {
        public TypeNames(MetadataReader reader) => this.reader = reader;

        /// <summary>
        /// Returns the simple name without namespace, and an empty string for any other handle
        /// kind.
        /// </summary>
        public string Name(EntityHandle handle) => handle.Kind switch
        {
            HandleKind.TypeReference => reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Name),
            HandleKind.TypeDefinition => reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)handle).Name),
            _ => string.Empty,
        };

        public string GetTypeFromDefinition(MetadataReader r, TypeDefinitionHandle handle, byte rawTypeKind) => Name(handle);
        public string GetTypeFromReference(MetadataReader r, TypeReferenceHandle handle, byte rawTypeKind) => Name(handle);
        /// <summary>
        /// Every shape other than a plain named type becomes an empty string, which the callers
        /// treat as no usable type.
        /// </summary>
        public string GetTypeFromSpecification(MetadataReader r, object? context, TypeSpecificationHandle handle, byte rawTypeKind) => string.Empty;
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => string.Empty;
        public string GetSZArrayType(string elementType) => string.Empty;
        public string GetArrayType(string elementType, ArrayShape shape) => string.Empty;
        /// <summary>
        /// By-reference, pinned and modified types unwrap to their element type, so a ref parameter
        /// still compares equal to the extension target.
        /// </summary>
        public string GetByReferenceType(string elementType) => elementType;
        public string GetPointerType(string elementType) => string.Empty;
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => string.Empty;
        public string GetGenericMethodParameter(object? genericContext, int index) => string.Empty;
        public string GetGenericTypeParameter(object? genericContext, int index) => string.Empty;
        public string GetFunctionPointerType(MethodSignature<string> signature) => string.Empty;
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
        public string GetPinnedType(string elementType) => elementType;
        private readonly MetadataReader reader;
    }

}
