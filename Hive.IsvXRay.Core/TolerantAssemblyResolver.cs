using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security;
using System.Threading.Tasks;
using ICSharpCode.Decompiler.Metadata;

namespace Hive.IsvXRay.Core;

/// <summary>
/// The decompiler's assembly resolver. It asks the inner resolver first, falls back
/// to a table of known package assemblies, and treats an assembly that cannot be
/// read as missing. Every file it hands out is owned and disposed of here.
/// </summary>
internal sealed class TolerantAssemblyResolver : IAssemblyResolver, IDisposable
{
    private readonly IAssemblyResolver inner;
    private readonly IReadOnlyDictionary<string, string>? packageAssemblies;
    private readonly List<MetadataFile> loaded = [];

    public TolerantAssemblyResolver(IAssemblyResolver inner,
        IReadOnlyDictionary<string, string>? packages = null)
    {
        this.inner = inner;
        this.packageAssemblies = packages;
    }

    public MetadataFile? Resolve(IAssemblyReference reference) => Try(() =>
    {
        // The inner resolver's answer is reopened first so that every file returned is one this
        // resolver disposes; the package table is only a fallback.
        var file = Reload(inner.Resolve(reference));
        if (file is not null)
        {
            return file;
        }
        // Lookup uses the comparer of the dictionary passed in; a null table means no fallback.
        if (packageAssemblies is null || !packageAssemblies.TryGetValue(reference.Name, out var path))
        {
            return null;
        }
        return Track(new PEFile(path, File.OpenRead(path), PEStreamOptions.PrefetchMetadata,
            MetadataReaderOptions.ApplyWindowsRuntimeProjections));
    });

    public MetadataFile? ResolveModule(MetadataFile mainModule, string moduleName) => Try(() =>
    {
        // A module is looked for next to its main module before the inner resolver is asked, since
        // multi-module assemblies keep their netmodules in the same directory.
        var path = Path.Combine(Path.GetDirectoryName(mainModule.FileName) ?? string.Empty, moduleName);
        return File.Exists(path)
            ? Track(new PEFile(path, File.OpenRead(path), PEStreamOptions.PrefetchMetadata,
                MetadataReaderOptions.ApplyWindowsRuntimeProjections))
            : Reload(inner.ResolveModule(mainModule, moduleName));
    });

    /// <summary>
    /// Resolution is synchronous file access, so the async forms wrap the result in a completed
    /// task.
    /// </summary>
    public Task<MetadataFile?> ResolveAsync(IAssemblyReference reference) => Task.FromResult(Resolve(reference));

    public Task<MetadataFile?> ResolveModuleAsync(MetadataFile mainModule, string moduleName)
        => Task.FromResult(ResolveModule(mainModule, moduleName));

    public IDisposable? BeginSnapshot() => Try(inner.BeginSnapshot);

    /// <summary>
    /// Every file handed out, including ones reloaded from the inner resolver, is disposed here; a
    /// file must not be used after this call.
    /// </summary>
    public void Dispose()
    {
        foreach (var file in loaded)
        {
            file?.Dispose();
        }
        loaded.Clear();
    }

    /// <summary>
    /// Opens a module from the inner resolver again from its file, so that this
    /// resolver holds its own copy. A module without a file on disk is kept as it is.
    /// </summary>
    private MetadataFile? Reload(MetadataFile? file)
    {
        // A module with no file to reopen cannot be copied, so it is tracked and disposed here as
        // it is.
        if (file is not PEFile peFile || !File.Exists(peFile.FileName))
        {
            return file is null ? null : Track(file);
        }
        var path = peFile.FileName;
        // The inner resolver's instance is disposed before the new one is opened, so only this
        // resolver's copy stays open.
        peFile.Dispose();
        return Track(new PEFile(path, File.OpenRead(path), PEStreamOptions.PrefetchMetadata,
            MetadataReaderOptions.ApplyWindowsRuntimeProjections));
    }

    private MetadataFile Track(MetadataFile file)
    {
        loaded.Add(file);
        return file;
    }

    /// <summary>
    /// A library that cannot be opened is treated as unavailable rather than as a
    /// reason to stop. The caller sees this through the null a failed resolution
    /// already returns.
    /// </summary>
    private static T? Try<T>(Func<T> resolve) where T : class
    {
        try
        {
            return resolve();
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException
                       or SecurityException or BadImageFormatException)
        {
            return null;
        }
    }
}
