using Hive.IsvXRay.Core;

namespace ObmeVan.Win.ViewModels;

/// <summary>One package in the list on the left.</summary>
public sealed class PackageRow
{
    public PackageRow (PackageInfo info)
    {
        Info = info;
    }

    public PackageInfo Info { get; }
    public string Name => Info.Name;
}
