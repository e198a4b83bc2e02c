namespace Hive.IsvXRay.Core;

/// <param name="Name">Package folder name.</param>
/// <param name="BinPath">Package bin directory - the package folder is one level up.</param>
/// <param name="Version">Package version.</param>
/// <param name="HasSource">Whether the package ships its source.</param>
public sealed record PackageInfo(
    string Name,
    string BinPath,
    string Version,
    bool HasSource)
{
    /// <summary>
    /// The package folder is the parent of BinPath; with no parent the path itself is kept.
    /// </summary>
    public string PackagePath => Path.GetDirectoryName(BinPath) ?? BinPath;
    /// <summary>
    /// RootPath is one level above the package folder, falling back to PackagePath in the same way.
    /// </summary>
    public string RootPath => Path.GetDirectoryName(PackagePath) ?? PackagePath;
}
