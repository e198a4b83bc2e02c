using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Hive.IsvXRay.Core;

/// <summary>
/// Reads what a model's X++ does, in the order an investigation asks: what points into
/// a class, then what the class itself does. Both need only the package's bin directory.
/// </summary>
public sealed class PackageInspector
{
    /// <summary>
    /// Keyed by bin path ignoring case, so two spellings of one Windows path share an entry.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<Hook>> hookCache = new(StringComparer.OrdinalIgnoreCase);

    public PackageInspector(ModuleDecompiler decompiler)
    {
        Decompiler = decompiler;
    }

    public PackageInspector() : this(new ModuleDecompiler(ModuleDecompiler.DefaultCacheDirectory()))
    {
    }

    public ModuleDecompiler Decompiler { get; }

    /// <summary>
    /// The scan reads every hook file in a directory that can be as large as the model
    /// and is asked about more than once per search, so the result is kept until this
    /// is called.
    /// </summary>
    public void ClearCache()
    {
        hookCache.Clear();
    }

    /// <summary>
    /// Every hook this package declares: chains of command, extension methods and event
    /// handlers.
    /// </summary>
    public IReadOnlyList<Hook> Hooks(PackageInfo package)
    {
        if (!hookCache.TryGetValue(package.BinPath, out var hooks))
        {
            hooks = ReadHooks(package);
            hookCache[package.BinPath] = hooks;
        }
        return hooks;
    }

    private IReadOnlyList<Hook> ReadHooks(PackageInfo package)
    {
        var hooks = new List<Hook>();
        // All three kinds are read from the bin directory only; an empty directory yields an
        // empty, cached list.
        foreach (var file in Directory.GetFiles(package.BinPath, "Dynamics.AX.*.ChainOfCommand.xml"))
        {
            hooks.AddRange(HookReader.ReadChainOfCommand(file));
        }
        foreach (var file in Directory.GetFiles(package.BinPath, "Dynamics.AX.*.ExtensionsClassTargets.xml"))
        {
            hooks.AddRange(HookReader.ReadExtensionTargets(file));
        }
        foreach (var file in Directory.GetFiles(package.BinPath, "Dynamics.AX.*.EventHandlersModule.netmodule"))
        {
            foreach (var code in Decompiler.DecompileType(file, "EventHandlersInitializeClass"))
            {
                hooks.AddRange(HookReader.ParseEventRegistrations(code.Code));
            }
        }

        // Sorting by kind, target and handler keeps output stable whatever order the directory
        // listing returns.
        return hooks
            .OrderBy(h => h.Kind)
            .ThenBy(h => h.Target, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Handler, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The hooks of this package that match one element.</summary>
    public IReadOnlyList<Hook> Hooks(PackageInfo package, string target)
        => Hooks(package).Where(h => HookFilter.Matches(h, target)).ToList();

    /// <summary>
    /// Hooks on a class and everything the class declares, across a set of packages,
    /// narrowed first by a text search for the class name so that no binary is opened
    /// for a package that cannot possibly hook it. A member can only be hooked on its
    /// own class, so the class is what the narrowing looks for.
    /// </summary>
    public IReadOnlyList<HookHit> WhoHooks(IEnumerable<PackageInfo> packages, string target,
        IProgress<PackageInfo>? progress = null)
    {
        // For "Class.method" the narrowing looks for "Class"; a name without a dot is used whole.
        var className = target.Split('.')[0];
        var hits = new List<HookHit>();
        foreach (var package in packages)
        {
            // Progress is reported for every package, including those skipped by the text search,
            // so counts match the input.
            progress?.Report(package);
            if (!MentionsName(package, className))
            {
                continue;
            }
            hits.AddRange(Hooks(package, target).Select(h => new HookHit(package, h)));
        }
        return hits;
    }

    /// <summary>
    /// Shows a type's code, or one method's X++ when a name is given; selecting
    /// <see cref="CodeLanguage.Xpp"/> reconstructs it from the IL rather than printing it as C#.
    /// </summary>
    public IReadOnlyList<DecompiledCode> Show(PackageInfo package, string typeName,
        string? methodName = null, CodeLanguage language = CodeLanguage.CSharp)
    {
        var results = new List<DecompiledCode>();
        var typeFound = false;
        foreach (var module in PackageLocator.Modules(package))
        {
            // The event handler module is opened only when asked for its initializer class, so
            // types of the same name elsewhere are preferred.
            if (module.EndsWith(".EventHandlersModule.netmodule", StringComparison.OrdinalIgnoreCase) &&
                !typeName.Equals("EventHandlersInitializeClass", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!ModuleDecompiler.TypeNames(module).Contains(typeName))
            {
                continue;
            }
            if (methodName == null && language == CodeLanguage.CSharp)
            {
                results.AddRange(Decompiler.DecompileType(module, typeName));
            }
            else
            {
                var decompiled = language == CodeLanguage.Xpp
                    ? Decompiler.ReconstructXpp(module, typeName, methodName!)
                    : Decompiler.DecompileMethod(module, typeName, methodName!);
                // A null result means the type exists in this module but lacks the method; the
                // flag turns the final error into a missing-method message.
                if (decompiled == null)
                {
                    typeFound = true;
                    continue;
                }
                results.AddRange(decompiled);
            }
        }
        if (results.Count > 0)
        {
            return results;
        }
        // Thrown only when no module produced any code, so a method found in one module of several
        // still succeeds.
        throw new IsvXRayException(typeFound
            ? $"{typeName} in {package.Name} has no method {methodName}"
            : typeName + " not found in " + package.Name);
    }

    /// <summary>Searches every type in the package.</summary>
    public IReadOnlyList<SearchHit> Search(PackageInfo package, Regex pattern,
        IProgress<string>? progress = null)
    {
        var hits = new List<SearchHit>();
        foreach (var module in PackageLocator.Modules(package))
        {
            progress?.Report(module);
            var lines = Decompiler.DecompileModule(module).Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (pattern.IsMatch(lines[i]))
                {
                    hits.Add(new SearchHit(module, i + 1, lines[i].TrimEnd('\r')));
                }
            }
        }
        return hits;
    }

    /// <summary>Writes every type in the package out as C# source and returns what was written.</summary>
    public IReadOnlyList<string> Export(PackageInfo package, string outputDirectory,
        IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(outputDirectory);
        var written = new List<string>();
        foreach (var module in PackageLocator.Modules(package))
        {
            progress?.Report(module);
            // One file per module, named after it; an existing file of the same name is
            // overwritten.
            var path = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(module) + ".cs");
            File.WriteAllText(path, Decompiler.DecompileModule(module));
            written.Add(path);
        }
        return written;
    }

    /// <summary>
    /// A case-insensitive search of the hook files' bytes for the class name. Zero
    /// bytes are skipped, so names stored as UTF-16 text are found as well.
    /// </summary>
    internal static bool MentionsName(PackageInfo package, string name)
    {
        var needle = name.ToLowerInvariant();
        var sources = Directory.GetFiles(package.BinPath, "Dynamics.AX.*.ChainOfCommand.xml")
            .Concat(Directory.GetFiles(package.BinPath, "Dynamics.AX.*.ExtensionsClassTargets.xml"))
            .Concat(Directory.GetFiles(package.BinPath, "Dynamics.AX.*.EventHandlersModule.netmodule"));
        foreach (var source in sources)
        {
            // Each byte is widened to a char alone, so only ASCII names match reliably; a
            // multi-byte character is compared byte by byte.
            var bytes = File.ReadAllBytes(source);
            var sb = new StringBuilder(bytes.Length);
            foreach (var b in bytes)
            {
                if (b != 0)
                {
                    sb.Append(char.ToLowerInvariant((char)b));
                }
            }
            // The whole file is lowered in memory before the search, so memory grows with the
            // largest hook file.
            if (sb.ToString().Contains(needle, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}
