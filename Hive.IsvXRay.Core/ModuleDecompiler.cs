using System.Reflection;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.Metadata;
using Hive.IsvXRay.Core.Xpp;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.TypeSystem;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;

namespace Hive.IsvXRay.Core;

/// <summary>Decompiles managed modules to C#, type by type, keeping a small LRU of assembly contexts so one
/// module's resolver cannot affect another's types. Whole-module text is cached on disk under the content hash
/// and the engine version.</summary>
public sealed partial class ModuleDecompiler
{
    private const int MaxDecompilers = 8;
    private readonly List<(string Path, CSharpDecompiler Decompiler, PEFile File, TolerantAssemblyResolver Resolver)> decompilers = [];
    /// <summary>
    /// Keyed by the '|'-joined search roots; each value maps an assembly file name without
    /// extension to its full path.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> referenceIndexes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed the same way as referenceIndexes, by the joined root list.
    /// </summary>
    private readonly Dictionary<string, EnumIndex> enumIndexes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the module's own directory, so modules in one folder share an index.
    /// </summary>
    private readonly Dictionary<string, EventHandlerIndex> eventHandlers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Also keyed by the module's directory.
    /// </summary>
    private readonly Dictionary<string, RuntimeMetadata> runtimeMetadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the joined root list, like the enum and reference indexes.
    /// </summary>
    private readonly Dictionary<string, MetadataCatalog> catalogs = new(StringComparer.OrdinalIgnoreCase);

    public ModuleDecompiler(string cacheDirectory) => CacheDirectory = cacheDirectory;
    public string CacheDirectory { get; }

    public static string DefaultCacheDirectory()
    {
        // On macOS the cache goes under the user's Library/Caches; elsewhere it goes under local
        // application data, or the temp path when that folder resolves to empty.
        if (OperatingSystem.IsMacOS()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches", "de.fenrerel.ObmeVan");
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(string.IsNullOrEmpty(baseDirectory) ? Path.GetTempPath() : baseDirectory, "ObmeVan", "cache");
    }

    /// <summary>Type names only — the metadata table is decoded without resolving a single reference.</summary>
    public static IReadOnlySet<string> TypeNames(string modulePath)
    {
        // Case-insensitive, so names that differ only in case collapse to one entry; nested types
        // are added by simple name without their namespace or container.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var stream = File.OpenRead(modulePath);
        using var pe = new PEReader(stream);
        // A PE image without metadata gives an empty set rather than an error.
        if (!pe.HasMetadata) return names;
        var metadata = pe.GetMetadataReader();
        foreach (var handle in metadata.TypeDefinitions) names.Add(metadata.GetString(metadata.GetTypeDefinition(handle).Name));
        return names;
    }

    public IReadOnlyList<DecompiledCode> DecompileType(string modulePath, string typeName)
    {
        var decompiler = For(modulePath);
        return [.. FindTypes(decompiler, typeName).Select(type => new DecompiledCode(modulePath, type.ReflectionName, null, StripIlComments(decompiler.DecompileTypeAsString(type.FullTypeName))))];
    }

    /// <summary>The matching methods of every type of that name, each decompiled on its own. Where a backtick-named
    /// method matches, only the backtick-named ones are returned. Null when a type exists but no method matches.</summary>
    public IReadOnlyList<DecompiledCode>? DecompileMethod(string modulePath, string typeName, string methodName)
    {
        var decompiler = For(modulePath);
        var types = FindTypes(decompiler, typeName);
        if (types.Count == 0) return [];
        var results = new List<DecompiledCode>();
        foreach (var type in types)
        {
            // Matches the plain name or the same name prefixed with a backtick, ignoring case; for
            // example "run" finds both "run" and "`run".
            var matches = type.Methods.Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) || m.Name.Equals("`" + methodName, StringComparison.OrdinalIgnoreCase)).ToList();
            // The backtick preference is applied per type, so another type with only a plain-named
            // match still contributes it.
            if (matches.Any(m => m.Name.StartsWith('`'))) matches = [.. matches.Where(m => m.Name.StartsWith('`'))];
            results.AddRange(matches.Select(m => new DecompiledCode(modulePath, type.ReflectionName, m.Name, StripIlComments(decompiler.DecompileAsString(m.MetadataToken)))));
        }
        // Callers can tell the cases apart: an empty list means no such type, and null means the
        // type exists but no method matched.
        return results.Count == 0 ? null : results;
    }

    /// <summary>The matching X++ members — methods reconstructed by <see cref="XppReconstructor"/> and the class's
    /// delegate declarations. Without a method name the whole class is returned, opened by its runtime metadata
    /// declaration or, failing that, by a reconstructed header and member variables.</summary>
    public IReadOnlyList<DecompiledCode>? ReconstructXpp(string modulePath, string typeName, string? methodName)
    {
        var decompiler = For(modulePath);
        var types = FindTypes(decompiler, typeName);
        if (types.Count == 0) return [];
        // Each of these lookups is memoized, so repeated calls for modules in the same directory
        // or root set reuse the same index.
        var enums = Enums(modulePath);
        var handlers = EventHandlers(modulePath);
        var metadata = Metadata(modulePath);
        var catalog = Catalog(modulePath);
        var results = new List<DecompiledCode>();
        foreach (var type in types)
        {
            var methods = XppMethods(type, methodName);
            // Fields named with a leading '$' are skipped, and a field is kept only when
            // DelegateDeclaration produces text for it.
            var delegates = type.Fields.Where(f => !f.Name.StartsWith('$') && (methodName is null || f.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)))
                .Select(f => (f.Name, Declaration: XppReconstructor.DelegateDeclaration(f))).Where(d => d.Declaration is not null).ToList();
            // With a method name, each match becomes its own result and no class wrapper is built.
            if (methodName is not null)
            {
                results.AddRange(methods.Select(m => new DecompiledCode(modulePath, type.ReflectionName, m.Name, ReconstructMethod(decompiler, m, enums, handlers, LocalNamesOf(decompiler, m), LinesOf(decompiler, m), metadata, catalog))));
                results.AddRange(delegates.Select(d => new DecompiledCode(modulePath, type.ReflectionName, d.Name, d.Declaration!)));
                continue;
            }
            var builder = new StringBuilder();
            var declaration = metadata.Declaration(type.Name);
            // Needs a closing brace after position 0; the text from that last brace onward is cut
            // so members can be inserted before the brace appended at the end.
            if (declaration is not null && declaration.LastIndexOf('}') is > 0 and var brace)
            {
                var trimmed = declaration[..brace].ReplaceLineEndings("\n").TrimEnd();
                // A blank line separates the declaration's own body from the members, except when
                // it ends right after the opening brace or there are no members.
                builder.Append(trimmed).Append('\n').Append(!trimmed.EndsWith('{') && methods.Count + delegates.Count > 0 ? "\n" : string.Empty);
            }
            else
            {
                // Fallback when runtime metadata has no usable declaration: a reconstructed
                // header, an opening brace, then each member variable indented four spaces.
                builder.Append(XppReconstructor.ClassHeader(type)).Append("\n{\n");
                var variables = XppReconstructor.MemberVariables(type);
                foreach (var variable in variables) builder.Append("    ").Append(variable).Append('\n');
                builder.Append(variables.Count > 0 && methods.Count + delegates.Count > 0 ? "\n" : string.Empty);
            }
            // Delegate declarations come before methods, and each is indented four spaces and
            // followed by a blank line.
            foreach (var member in delegates.Select(d => d.Declaration!).Concat(methods.Select(m => ReconstructMethod(decompiler, m, enums, handlers, LocalNamesOf(decompiler, m), LinesOf(decompiler, m), metadata, catalog))))
                builder.Append(Indent(member)).Append("\n\n");
            // Removes the second trailing newline after the last member, so the closing brace
            // follows it on the next line without a gap.
            builder.Length -= methods.Count + delegates.Count > 0 ? 1 : 0;
            builder.Append("}\n");
            results.Add(new DecompiledCode(modulePath, type.ReflectionName, null, builder.ToString()));
        }
        return results.Count == 0 ? null : results;
    }

    public string DecompileModule(string modulePath)
    {
        // For example, module Foo.dll gives "Foo.<16 hex of content hash>-<6 hex engine tag>.cs"
        // inside CacheDirectory.
        var cachePath = Path.Combine(CacheDirectory, $"{Path.GetFileNameWithoutExtension(modulePath)}.{ContentKey(modulePath)}.cs");
        if (File.Exists(cachePath)) return File.ReadAllText(cachePath);
        var code = StripIlComments(For(modulePath).DecompileWholeModuleAsString());
        Directory.CreateDirectory(CacheDirectory);
        // The text is written to a temporary file first, so the final path appears only once the
        // whole text has been written.
        var temporaryPath = cachePath + ".tmp";
        File.WriteAllText(temporaryPath, code);
        File.Move(temporaryPath, cachePath, overwrite: true);
        return code;
    }

    public bool IsCached(string modulePath) => File.Exists(Path.Combine(CacheDirectory, $"{Path.GetFileNameWithoutExtension(modulePath)}.{ContentKey(modulePath)}.cs"));

    /// <summary>Drops whole lines of IL offset annotations (`//IL_00a4: ...`) from decompiled text.</summary>
    public static string StripIlComments(string code) => IlComment().Replace(code, string.Empty);

    private CSharpDecompiler For(string modulePath)
    {
        // Normalizing to a full path lets relative and absolute spellings of one module share a
        // single entry.
        var full = Path.GetFullPath(modulePath);
        var index = decompilers.FindIndex(d => d.Path.Equals(full, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            // A hit moves the entry to the front, marking it as most recently used.
            var entry = decompilers[index];
            decompilers.RemoveAt(index);
            decompilers.Insert(0, entry);
            return entry.Decompiler;
        }
        // Debug symbols are enabled only when a PDB is found for the module; it also serves as the
        // source of local names and line tables.
        var pdb = WindowsPdb.ForModule(full);
        var settings = new DecompilerSettings(LanguageVersion.Latest)
        {
            ThrowOnAssemblyResolveErrors = false,
            UseDebugSymbols = pdb is not null,
            SwitchExpressions = false,
        };
        // The whole file is read into a MemoryStream, so the PEFile works from memory rather than
        // from the file on disk.
        var file = new PEFile(full, new MemoryStream(File.ReadAllBytes(full)), PEStreamOptions.PrefetchEntireImage, MetadataReaderOptions.ApplyWindowsRuntimeProjections);
        // Unresolved references do not throw; the universal resolver is wrapped together with the
        // reference index built from this module's roots.
        var resolver = new TolerantAssemblyResolver(new UniversalAssemblyResolver(full, throwOnError: false, file.DetectTargetFrameworkId(), file.DetectRuntimePack(), PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections), ReferenceIndex(full));
        var created = new CSharpDecompiler(file, resolver, settings) { DebugInfoProvider = pdb };
        decompilers.Insert(0, (full, created, file, resolver));
        // The tail entry is the least recently used; its file and resolver are disposed before it
        // is removed.
        if (decompilers.Count > MaxDecompilers) { var evicted = decompilers[^1]; evicted.File.Dispose(); evicted.Resolver.Dispose(); decompilers.RemoveAt(decompilers.Count - 1); }
        return created;
    }

    /// <summary>Further directories searched for referenced assemblies, enums and the metadata catalog, after the
    /// directory three levels above the module.</summary>
    public IReadOnlyList<string> ReferenceRoots { get; set; } = [];

    private MetadataCatalog Catalog(string modulePath)
    {
        // The directory three levels above the module comes first, then ReferenceRoots, with empty
        // entries dropped, paths normalized and duplicates removed; for example /pk/Mod/bin/X.dll
        // yields /pk.
        var roots = ReferenceRoots.Prepend(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(modulePath))))).Where(r => !string.IsNullOrEmpty(r)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The key keeps root order, so the same roots listed in a different order build a separate
        // catalog.
        var key = string.Join('|', roots);
        if (!catalogs.TryGetValue(key, out var catalog)) catalogs[key] = catalog = MetadataCatalog.Build(roots);
        return catalog;
    }

    private RuntimeMetadata Metadata(string modulePath)
    {
        // A path with no directory part maps to the empty-string key.
        var directory = Path.GetDirectoryName(Path.GetFullPath(modulePath)) ?? string.Empty;
        if (!runtimeMetadata.TryGetValue(directory, out var metadata)) runtimeMetadata[directory] = metadata = RuntimeMetadata.Load(directory);
        return metadata;
    }

    private EventHandlerIndex EventHandlers(string modulePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(modulePath)) ?? string.Empty;
        if (!eventHandlers.TryGetValue(directory, out var index)) eventHandlers[directory] = index = EventHandlerIndex.Load(directory);
        return index;
    }

    private EnumIndex Enums(string modulePath)
    {
        // Same root list as Catalog; the enum index is also given CacheDirectory.
        var roots = ReferenceRoots.Prepend(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(modulePath))))).Where(r => !string.IsNullOrEmpty(r)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var key = string.Join('|', roots);
        if (!enumIndexes.TryGetValue(key, out var index)) enumIndexes[key] = index = EnumIndex.Build(roots, CacheDirectory);
        return index;
    }

    private Dictionary<string, string> ReferenceIndex(string modulePath)
    {
        // Receives the full path from For and goes up three directories, as Catalog and Enums do.
        var modulesDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(modulePath)));
        var roots = ReferenceRoots.Prepend(modulesDirectory!).Where(r => !string.IsNullOrEmpty(r)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var key = string.Join('|', roots);
        // Each root set is scanned only once per instance.
        if (referenceIndexes.TryGetValue(key, out var cached)) return cached;
        cached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(Directory.Exists))
        {
            try
            {
                // Every immediate subfolder's bin directory is searched for package assemblies;
                // TryAdd keeps the first path found, so earlier roots and earlier folders win when
                // a name appears twice.
                foreach (var packageBin in Directory.EnumerateDirectories(root).Select(p => Path.Combine(p, "bin")).Where(Directory.Exists))
                    foreach (var assembly in Directory.EnumerateFiles(packageBin, "Dynamics.AX.*.dll")) cached.TryAdd(Path.GetFileNameWithoutExtension(assembly), assembly);
                var microsoftBin = Path.Combine(root, "bin");
                // The root's own bin directory is searched as well, after the package folders.
                if (Directory.Exists(microsoftBin)) foreach (var assembly in Directory.EnumerateFiles(microsoftBin, "Microsoft.Dynamics.*.dll")) cached.TryAdd(Path.GetFileNameWithoutExtension(assembly), assembly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The result is cached even when it is empty, so a root set with no assemblies is not
        // scanned again.
        referenceIndexes[key] = cached;
        return cached;
    }

    private static List<IMethod> XppMethods(ITypeDefinition type, string? methodName)
    {
        // Names starting with '$', '.' or "__", accessors, debugger-hidden methods and a
        // parameterless override named handle are all excluded; the name is compared after
        // trimming backticks.
        var methods = type.Methods
            .Where(m => !m.Name.StartsWith('$') && !m.Name.StartsWith('.') && !m.Name.StartsWith("__", StringComparison.Ordinal)
                && !m.IsAccessor
                && (m.Name != "handle" || m.Parameters.Count != 0 || !m.IsOverride)
                && (methodName is null || m.Name.TrimStart('`').Equals(methodName, StringComparison.OrdinalIgnoreCase))
                && !m.GetAttributes().Any(a => a.AttributeType.Name == "DebuggerHiddenAttribute"))
            .ToList();
        var bodies = methods.Where(m => m.Name.StartsWith('`')).Select(m => m.Name[1..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Where "x" and "`x" both survive, the plain one is dropped; for example [run, `run, init]
        // becomes [`run, init].
        return methods.Where(m => m.Name.StartsWith('`') || !bodies.Contains(m.Name)).ToList();
    }

    // Overrides for the local names and the line table; when unset, both come from the module's PDB.
    internal Func<IMethod, IReadOnlyDictionary<int, string>>? LocalNames { get; set; }
    internal Func<IMethod, IReadOnlyList<(int Offset, int Line)>>? LineTable { get; set; }
    private IReadOnlyDictionary<int, string>? LocalNamesOf(CSharpDecompiler decompiler, IMethod method)
        => LocalNames is { } localNames ? localNames(method) : (decompiler.DebugInfoProvider as WindowsPdb)?.Locals(MetadataTokens.GetToken(method.MetadataToken));
    private IReadOnlyList<(int Offset, int Line)>? LinesOf(CSharpDecompiler decompiler, IMethod method)
        => LineTable is { } lineTable ? lineTable(method) : (decompiler.DebugInfoProvider as WindowsPdb)?.Lines(MetadataTokens.GetToken(method.MetadataToken));

    private static string ReconstructMethod(CSharpDecompiler decompiler, IMethod method, EnumIndex enums, EventHandlerIndex handlers, IReadOnlyDictionary<int, string>? localNames, IReadOnlyList<(int Offset, int Line)>? lines, RuntimeMetadata metadata, MetadataCatalog catalog)
    {
        var declaration = decompiler.Decompile(method.MetadataToken).Descendants.OfType<MethodDeclaration>().FirstOrDefault();
        if (declaration is null) return $"// {method.Name}: no method body in the module";
        // The nested ifs are reworked on the syntax tree before any attributes or names are
        // changed.
        SplitNestedIfs(decompiler, method, declaration);
        Dictionary<string, Expression>? parameterDefaults = null;
        // The plain-named sibling of a backtick-named method: its attributes come first and its parameter defaults apply.
        var signature = method.Name.StartsWith('`')
            ? method.DeclaringTypeDefinition?.Methods.FirstOrDefault(m => m.Name == method.Name[1..] && m.Parameters.Count == method.Parameters.Count)
            : null;
        // Short type names keep the attribute text free of namespaces, and resolve annotations let
        // later steps recover the types.
        var astBuilder = new TypeSystemAstBuilder { AddResolveResultAnnotations = true, AlwaysUseShortTypeNames = true };
        var section = new AttributeSection();
        // The sibling's attributes come before the method's own, and all of them are merged into
        // one section that replaces the declaration's existing attributes.
        foreach (var attribute in (signature?.GetAttributes() ?? Enumerable.Empty<IAttribute>()).Concat(method.GetAttributes()))
        {
            var converted = astBuilder.ConvertAttribute(attribute);
            // The attribute type is replaced by its simple name but annotated with the resolved
            // type, so later steps can still identify it.
            var attributeType = new SimpleType(attribute.AttributeType.Name);
            attributeType.AddAnnotation(new TypeResolveResult(attribute.AttributeType));
            converted.Type = attributeType;
            // The event-handler index can supply replacement arguments, looked up by declaring
            // type, method name without backtick and attribute type name; null keeps the converted
            // arguments.
            var arguments = handlers.Arguments(method.DeclaringType?.Name ?? string.Empty, method.Name.TrimStart('`'), attribute.AttributeType.Name, converted.Arguments.ToList());
            if (arguments is not null)
            {
                converted.Arguments.Clear();
                foreach (var argument in arguments) converted.Arguments.Add(argument);
            }
            section.Attributes.Add(converted);
        }
        declaration.Attributes.Clear();
        if (section.Attributes.Count > 0) declaration.Attributes.Add(section);
        // Defaults are read from the sibling only when the method has a parameter ending in
        // "_IsDefaultSet".
        if (signature is not null && method.Parameters.Any(p => p.Name.EndsWith("_IsDefaultSet", StringComparison.Ordinal)))
        {
            var signatureDeclaration = decompiler.Decompile(signature.MetadataToken).Descendants.OfType<MethodDeclaration>().FirstOrDefault();
            if (signatureDeclaration is not null) parameterDefaults = XppReconstructor.DefaultValues(signatureDeclaration);
        }
        var name = method.Name.TrimStart('`');
        // Private, protected and internal map directly; any other accessibility is public, except
        // an extension method that the enum index marks as protected for its first parameter's
        // type name and this method name.
        var modifiers = method.Accessibility switch
        {
            Accessibility.Private => Modifiers.Private,
            Accessibility.Protected => Modifiers.Protected,
            Accessibility.ProtectedAndInternal or Accessibility.Internal => Modifiers.Internal,
            _ => method.IsExtensionMethod && method.Parameters.FirstOrDefault()?.Type.Name is { } extendedType && enums.IsProtected(extendedType, name) ? Modifiers.Protected : Modifiers.Public,
        };
        // Lambdas of the method that the compiler moved into closure classes of its owner are passed on as local functions.
        var locals = new List<LocalFunction>();
        var owner = method.DeclaringTypeDefinition;
        // Closure classes are nested types named "<>c__DisplayClass…"; a lambda belongs to this
        // method when its name starts with "<name>b__" or "<`name>b__".
        foreach (var display in owner?.NestedTypes.Where(t => t.Name.StartsWith("<>c__DisplayClass", StringComparison.Ordinal)) ?? Enumerable.Empty<ITypeDefinition>())
            foreach (var lambda in display.Methods.Where(m => m.Name.StartsWith("<`" + name + ">b__", StringComparison.Ordinal) || m.Name.StartsWith("<" + name + ">b__", StringComparison.Ordinal)))
            {
                var lambdaDeclaration = decompiler.Decompile(lambda.MetadataToken).Descendants.OfType<MethodDeclaration>().FirstOrDefault();
                if (lambdaDeclaration is null) continue;
                SplitNestedIfs(decompiler, lambda, lambdaDeclaration);
                // The closure's fields whose names do not start with '<' are passed along as
                // captured variables with their X++ types.
                locals.Add(new LocalFunction(display.Name, lambda.Name, lambdaDeclaration, [.. display.Fields.Where(f => !f.Name.StartsWith('<')).Select(f => (f.Name, XppReconstructor.XppType(f.ReturnType)))]));
            }
        // Only a top-level owner gets runtime metadata; nested owners get neither a metadata
        // method nor a class declaration.
        var ownerName = owner is not null && owner.DeclaringTypeDefinition is null ? owner.Name : null;
        var metadataMethod = ownerName is null ? null : metadata.Method(ownerName, name);
        return XppReconstructor.Method(declaration, method.DeclaringType?.Name ?? string.Empty, parameterDefaults, modifiers, enums, locals, localNames, metadataMethod, ownerName is null ? null : metadata.Declaration(ownerName), catalog, lines);
    }

    /// <summary>Runs <see cref="CompiledConditions"/> over the method's body together with its IL, where the method
    /// has both.</summary>
    private static void SplitNestedIfs(CSharpDecompiler decompiler, IMethod method, MethodDeclaration declaration)
    {
        var module = decompiler.TypeSystem.MainModule.MetadataFile;
        // Methods without a body or without a metadata token are left untouched.
        if (declaration.Body is not { } body || method.MetadataToken.IsNil) return;
        var relativeVirtualAddress = module.Metadata.GetMethodDefinition((MethodDefinitionHandle)method.MetadataToken).RelativeVirtualAddress;
        // A non-positive relative virtual address means there is no IL body to read, so the method
        // is left as it is.
        if (relativeVirtualAddress <= 0) return;
        var il = module.GetMethodBody(relativeVirtualAddress);
        CompiledConditions.Run(body, il);
    }

    /// <summary>
    /// Empty lines stay empty, so indenting never adds trailing whitespace.
    /// </summary>
    private static string Indent(string code) => string.Join('\n', code.Split('\n').Select(line => line.Length == 0 ? line : "    " + line));

    private static List<ITypeDefinition> FindTypes(CSharpDecompiler decompiler, string typeName)
        => [.. decompiler.TypeSystem.MainModule.TypeDefinitions.Where(t => t.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.DeclaringTypeDefinition is null ? 0 : 1)];

    private static string ContentKey(string modulePath)
    {
        using var stream = File.OpenRead(modulePath);
        return Convert.ToHexString(SHA256.HashData(stream))[..16].ToLowerInvariant() + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(EngineVersion + "/pdb-names/no-switch-expressions")))[..6].ToLowerInvariant();
    }

    /// <summary>
    /// Multiline lets ^ match at each line start; the match includes the line break, so whole lines
    /// are removed, and a last line without a trailing newline is left in place.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*//IL_[0-9a-fA-F]+:.*\r?\n", RegexOptions.Multiline)]
    private static partial Regex IlComment();

    public static string EngineVersion { get; } = typeof(CSharpDecompiler).Assembly.GetName().Version?.ToString() ?? "unknown";
}
