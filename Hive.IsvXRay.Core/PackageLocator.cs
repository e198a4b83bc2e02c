/*
 * Finds Dynamics 365 packages on disk and describes each one as a PackageInfo. DefaultRoots lists
 * the candidate package roots on Windows. Discover walks each root and keeps the subfolders whose
 * bin holds netmodules. Resolve turns a file, a directory or a bare package name into one package.
 * FromBin builds that description from the bin directory: the package name, the file version read
 * from assembly metadata, and whether source folders exist. SafeDirectories turns missing or
 * unreadable folders into empty lists, so a bad folder never stops discovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Hive.IsvXRay.Core;

/// <summary>
/// Finds Dynamics 365 package directories without any Dynamics dependency: a package
/// directory is one whose bin folder holds Dynamics.AX.*.netmodule files, and bin is
/// what gets decompiled.
/// </summary>
public static class PackageLocator
{
    private const string ModulePattern = "Dynamics.AX.*.netmodule";

    /// <summary>Where Visual Studio and a local AOS keep packages: drive roots and each user's installations.</summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        var roots = new List<string>();
        // On any other OS the list stays empty, so Discover over these roots finds nothing.
        if (!OperatingSystem.IsWindows())
        {
            return roots;
        }

        foreach (var root in new[] { @"K:\AosService\PackagesLocalDirectory", @"C:\AOSService\PackagesLocalDirectory" })
        {
            if (Directory.Exists(root))
            {
                roots.Add(root);
            }
        }

        // The parent of the current user's profile is the folder holding every user's profile,
        // e.g. C:\Users\name becomes C:\Users, so other users' installations are found too.
        var userRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (userRoot != null && Directory.Exists(userRoot))
        {
            foreach (var user in SafeDirectories(userRoot))
            {
                var sdk = Path.Combine(user, "AppData", "Local", "Microsoft", "Dynamics365");
                foreach (var installation in SafeDirectories(sdk))
                {
                    var root = Path.Combine(installation, "PackagesLocalDirectory");
                    if (Directory.Exists(root))
                    {
                        roots.Add(root);
                    }
                }
            }
        }

        // A path reached more than once, even in different case, is kept only at its first
        // position.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every package under the roots that contains X++ binaries, ordered by name within each root.</summary>
    public static IReadOnlyList<PackageInfo> Discover(IEnumerable<string> roots)
    {
        var packages = new List<PackageInfo>();
        foreach (var root in roots)
        {
            // Sorting happens only within a root, and the roots keep the caller's order. A package
            // present under two roots is listed twice.
            foreach (var dir in SafeDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var bin = Path.Combine(dir, "bin");
                if (HasModules(bin))
                {
                    packages.Add(FromBin(bin));
                }
            }
        }
        return packages;
    }

    /// <summary>Resolves a package name to its bin directory or a direct path, diagnosing ambiguity.</summary>
    public static PackageInfo Resolve(string pathOrName, IEnumerable<string> roots)
    {
        // A file must be a netmodule, and its containing directory is then taken as the bin
        // directory.
        if (File.Exists(pathOrName))
        {
            if (!pathOrName.EndsWith(".netmodule", StringComparison.OrdinalIgnoreCase))
            {
                throw new IsvXRayException(pathOrName + " is not a .netmodule");
            }
            return FromBin(Path.GetDirectoryName(Path.GetFullPath(pathOrName))!);
        }
        if (Directory.Exists(pathOrName))
        {
            var full = Path.GetFullPath(pathOrName);
            // Either the package directory, with bin below it, or the bin directory itself is
            // accepted.
            var bin = Directory.Exists(Path.Combine(full, "bin")) ? Path.Combine(full, "bin") : full;
            if (!HasModules(bin))
            {
                throw new IsvXRayException("no X++ binaries (Dynamics.AX.*.netmodule) in " + bin
                    + "; a source package is read from its Ax* XML");
            }
            return FromBin(bin);
        }
        // A string holding a separator that matched nothing is reported as a missing path rather
        // than being looked up as a name.
        if (pathOrName.Contains('/') || pathOrName.Contains('\\'))
        {
            throw new IsvXRayException(pathOrName + " does not exist");
        }

        // Each root is checked for root/name/bin with netmodules. Exactly one match resolves; none
        // throws; several throw and list every candidate so the caller can pick one.
        var matches = roots.Select(root => Path.Combine(root, pathOrName, "bin")).Where(HasModules).ToList();
        return matches.Count switch
        {
            0 => throw new IsvXRayException("package " + pathOrName + " not found under the package roots"),
            1 => FromBin(matches[0]),
            _ => throw new IsvXRayException(
                $"package {pathOrName} is in {matches.Count} roots, pass one of these paths:{Environment.NewLine}"
                + string.Join(Environment.NewLine, matches))
        };
    }

    public static PackageInfo FromBin(string binPath)
    {
        // Trimming matters because with a trailing separator GetDirectoryName would return bin
        // itself. "X\Pkg\bin\" becomes "X\Pkg\bin", whose directory is "X\Pkg".
        var bin = Path.GetFullPath(binPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For a drive root there is no parent, so bin stands in as the package directory.
        var packageDir = Path.GetDirectoryName(bin) ?? bin;
        var folderName = Path.GetFileName(packageDir);
        var name = PackageName(bin, folderName);
        var assembly = Path.Combine(bin, "Dynamics.AX." + name + ".dll");
        // A missing or unreadable assembly gives the version "unknown" instead of failing.
        return new PackageInfo(name, bin, ReadFileVersion(assembly) ?? "unknown", HasSource(packageDir));
    }

    /// <summary>The X++ binaries in a bin directory, sorted by path ignoring case.</summary>
    public static IReadOnlyList<string> Modules(PackageInfo package) =>
        Directory.GetFiles(package.BinPath, ModulePattern).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The file version from the assembly's metadata, read without loading the
    /// assembly into the process.
    /// </summary>
    public static string? ReadFileVersion(string assemblyPath)
    {
        if (!File.Exists(assemblyPath))
        {
            return null;
        }
        try
        {
            using var stream = File.OpenRead(assemblyPath);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata)
            {
                return null;
            }
            var reader = pe.GetMetadataReader();
            if (!reader.IsAssembly)
            {
                return null;
            }
            foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(handle);
                if (AttributeTypeName(reader, attribute) != "System.Reflection.AssemblyFileVersionAttribute")
                {
                    continue;
                }
                var blob = reader.GetBlobReader(attribute.Value);
                // The value blob begins with the prolog 1. Any other first value skips this
                // attribute and the loop continues with the next one.
                if (blob.ReadUInt16() == 1) // fixed arguments start with the custom-attribute prolog
                {
                    return blob.ReadSerializedString();
                }
            }
            return null;
        }
        catch (Exception exception) when (exception is BadImageFormatException or UnauthorizedAccessException or IOException)
        {
            // Only these three exception types become null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    internal static bool HasModules(string bin) =>
        Directory.Exists(bin) && Directory.EnumerateFiles(bin, ModulePattern).Any();

    private static string PackageName(string bin, string folderName)
    {
        // The assembly named after the folder wins. Otherwise the first Dynamics.AX.*.dll, ordered
        // ignoring case, names the package, e.g. Dynamics.AX.Foo.dll gives Foo. With no assembly
        // at all, the folder name is used.
        if (File.Exists(Path.Combine(bin, "Dynamics.AX." + folderName + ".dll")))
        {
            return folderName;
        }
        var assembly = Directory.EnumerateFiles(bin, "Dynamics.AX.*.dll")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        return assembly == null ? folderName : Path.GetFileNameWithoutExtension(assembly)["Dynamics.AX.".Length..];
    }

    /// <summary>
    /// Source exists when any model subfolder of the package holds a folder whose name starts with
    /// "Ax", compared case-sensitively.
    /// </summary>
    private static bool HasSource(string packageDir) =>
        SafeDirectories(packageDir).Any(model =>
            SafeDirectories(model).Any(d => Path.GetFileName(d).StartsWith("Ax", StringComparison.Ordinal)));

    private static string AttributeTypeName(MetadataReader reader, CustomAttribute attribute)
    {
        // A MethodDefinition constructor means the attribute type is defined in this assembly, and
        // a MemberReference means it comes from another. Other handle kinds, or a reference whose
        // parent is not a TypeReference, give an empty name, which never matches the file-version
        // attribute.
        switch (attribute.Constructor.Kind)
        {
            case HandleKind.MethodDefinition:
                var def = reader.GetTypeDefinition(reader.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor).GetDeclaringType());
                return reader.GetString(def.Namespace) + "." + reader.GetString(def.Name);
            case HandleKind.MemberReference:
                var parent = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
                if (parent.Kind == HandleKind.TypeReference)
                {
                    var type = reader.GetTypeReference((TypeReferenceHandle)parent);
                    return reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
                }
                break;
        }
        return string.Empty;
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        try
        {
            // A missing directory gives an empty list, just as an access or IO failure does, so
            // callers can iterate without checks.
            return Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return Array.Empty<string>();
        }
    }
}
