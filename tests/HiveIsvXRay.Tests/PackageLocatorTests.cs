/*
 * Tests PackageLocator.Discover and Resolve against the sample packages under Samples.Root and
 * against temporary roots that each test builds for itself. Resolve accepts a package name
 * searched under the given roots, a package folder, or a .netmodule path, and all three give the
 * same bin folder. Refusals surface as IsvXRayException, and the tests match parts of its message.
 * Every temporary folder is created before its try block and deleted in the finally block, so a
 * failed assertion leaves nothing behind.
 */
using Hive.IsvXRay.Core;

namespace Hive.IsvXRay.Tests;

public class PackageLocatorTests
{
    [Fact]
    public void Discover_lists_the_sample_packages_with_their_versions()
    {
        // Tuples are compared in sequence, so the order Discover returns is checked as well as the
        // names and versions.
        var packages = PackageLocator.Discover([Samples.Root]).Select(p => (p.Name, p.Version));

        Assert.Equal([("EvledexDoc", "2.3.0.0"), ("EvledexTax", "1.0.4.2"), ("Fenvilor", "10.0.1942.17")], packages);
    }

    [Fact]
    public void Resolve_takes_a_name_a_package_folder_or_a_netmodule()
    {
        var bin = Path.Combine(Samples.Root, "Fenvilor", "bin");

        Assert.Equal(bin, PackageLocator.Resolve("Fenvilor", [Samples.Root]).BinPath);
        // With an empty root list, a folder path must resolve on its own without any root lookup.
        Assert.Equal(bin, PackageLocator.Resolve(Path.Combine(Samples.Root, "Fenvilor"), []).BinPath);
        // A .netmodule file path resolves to the bin folder that holds it.
        Assert.Equal(bin, PackageLocator.Resolve(Path.Combine(bin, "Dynamics.AX.Fenvilor.netmodule"), []).BinPath);
    }

    [Fact]
    public void Resolve_reports_what_it_cannot_use()
    {
        var bin = Path.Combine(Samples.Root, "Fenvilor", "bin");
        // A package folder with nothing in it stands for a folder that has no binaries.
        var empty = Directory.CreateTempSubdirectory("isvxray-empty-").FullName;
        try
        {
            // The .dll beside the module is refused, so a file path is accepted only when it names
            // a .netmodule.
            Assert.Contains("is not a .netmodule", Error(Path.Combine(bin, "Dynamics.AX.Fenvilor.dll")));
            Assert.Contains("no X++ binaries", Error(empty));
            // This path is never created, so it tests a missing path as distinct from an empty
            // folder.
            Assert.Contains("does not exist", Error(Path.Combine(empty, "missing")));
            Assert.Contains("not found under the package roots", Error("Nowhere"));
        }
        finally
        {
            // A non-recursive delete is enough because no test step writes into this folder.
            Directory.Delete(empty);
        }
    }

    [Fact]
    public void Resolve_refuses_a_name_found_under_two_roots()
    {
        var second = Directory.CreateTempSubdirectory("isvxray-root-").FullName;
        try
        {
            // The second root holds only the module, and that alone must make the name count as
            // found there.
            var copy = Directory.CreateDirectory(Path.Combine(second, "Fenvilor", "bin")).FullName;
            File.Copy(Path.Combine(Samples.Root, "Fenvilor", "bin", "Dynamics.AX.Fenvilor.netmodule"), Path.Combine(copy, "Dynamics.AX.Fenvilor.netmodule"));

            var error = Assert.Throws<IsvXRayException>(() => PackageLocator.Resolve("Fenvilor", [Samples.Root, second]));

            Assert.Contains("is in 2 roots", error.Message);
            // The message must name the duplicate's bin path so the user can tell which two roots
            // clash.
            Assert.Contains(copy, error.Message);
        }
        finally
        {
            Directory.Delete(second, recursive: true);
        }
    }

    [Fact]
    public void A_package_in_a_folder_of_another_name_is_named_by_its_assembly()
    {
        var root = Directory.CreateTempSubdirectory("isvxray-renamed-").FullName;
        try
        {
            // The folder is named Renamed but the assembly inside is Fenvilor's, and the name must
            // come from the assembly.
            var bin = CopyFenvilor(root, "Renamed");

            var package = Assert.Single(PackageLocator.Discover([root]));

            Assert.Equal(("Fenvilor", "10.0.1942.17", bin), (package.Name, package.Version, package.BinPath));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void A_locked_assembly_gives_version_unknown()
    {
        var root = Directory.CreateTempSubdirectory("isvxray-locked-").FullName;
        try
        {
            var bin = CopyFenvilor(root, "Fenvilor");

            // FileShare.None keeps Discover from reading the dll while the handle is open; the
            // using block closes it before the finally block deletes the folder.
            using (File.Open(Path.Combine(bin, "Dynamics.AX.Fenvilor.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal("unknown", Assert.Single(PackageLocator.Discover([root])).Version);
            }
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    // The Fenvilor assembly and code module, copied to <root>/<folder>/bin; returns that bin.
    private static string CopyFenvilor(string root, string folder)
    {
        var bin = Directory.CreateDirectory(Path.Combine(root, folder, "bin")).FullName;
        foreach (var file in new[] { "Dynamics.AX.Fenvilor.dll", "Dynamics.AX.Fenvilor.netmodule" })
        {
            File.Copy(Path.Combine(Samples.Root, "Fenvilor", "bin", file), Path.Combine(bin, file));
        }
        return bin;
    }

    /// <summary>
    /// Resolves with Samples.Root as the only root and returns the message; the calling test fails
    /// if no exception is thrown.
    /// </summary>
    private static string Error(string pathOrName)
        => Assert.Throws<IsvXRayException>(() => PackageLocator.Resolve(pathOrName, [Samples.Root])).Message;
}
