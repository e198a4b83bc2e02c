using Hive.IsvXRay.Core;

namespace Hive.IsvXRay.Tests;

/// <summary>The sample packages the build writes, and one inspector over them whose cache is a temporary folder.</summary>
public sealed class Samples : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "SamplePackages"));

    public string Cache { get; } = Directory.CreateTempSubdirectory("isvxray-cache-").FullName;

    public Samples() => Inspector = new PackageInspector(new ModuleDecompiler(Cache));

    public PackageInspector Inspector { get; }

    public static PackageInfo Package(string name) => PackageLocator.Resolve(name, [Root]);

    public void Dispose() => Directory.Delete(Cache, recursive: true);
}
