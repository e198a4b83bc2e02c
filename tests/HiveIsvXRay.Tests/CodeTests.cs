/*
 * Tests of the package inspector's code views over the sample packages: Show returning a whole
 * type or one method as C# or rebuilt X++, its messages for a missing type or method, Search
 * across every module, Export writing one file per module, and the module cache. Every test but
 * the cache test uses the fixture's one shared Inspector; the cache test builds its own instances
 * on a throwaway folder.
 */
using System.Text.RegularExpressions;
using Hive.IsvXRay.Core;

namespace Hive.IsvXRay.Tests;

public class CodeTests : IClassFixture<Samples>
{
    private readonly Samples samples;

    public CodeTests(Samples samples) => this.samples = samples;

    [Fact]
    public void Show_gives_a_whole_type_or_one_method_as_csharp()
    {
        var package = Samples.Package("Fenvilor");

        // Assert.Single checks that Show gives exactly one result and unwraps it; a type name
        // alone asks for the whole type, adding a method name narrows it to that method.
        var type = Assert.Single(samples.Inspector.Show(package, "FenvilorWorkPriority"));
        var method = Assert.Single(samples.Inspector.Show(package, "FenvilorPickingHandler", "WHSWorkLine_onUpdated"));

        Assert.Contains("public static class FenvilorWorkPriority", type.Code);
        Assert.Contains("else if (_work.CreatedDateTime < DateTime.UtcNow.AddHours(-24.0))", type.Code);
        Assert.EndsWith("Dynamics.AX.Fenvilor.netmodule", method.ModulePath);
        Assert.Contains("WHSWorkLine line = (WHSWorkLine)_sender;", method.Code);
        // The handler class holds another method, so its absence shows the method view keeps only
        // the named method.
        Assert.DoesNotContain("SalesLine_Pre_validateField", method.Code);
    }

    [Fact]
    public void Show_reports_a_missing_type_or_method()
    {
        var package = Samples.Package("Fenvilor");

        var type = Assert.Throws<IsvXRayException>(() => samples.Inspector.Show(package, "CustTable"));
        var method = Assert.Throws<IsvXRayException>(() => samples.Inspector.Show(package, "FenvilorWorkPriority", "reset"));

        // The messages are compared whole, so their wording and the order of type, package and
        // method are fixed.
        Assert.Equal("CustTable not found in Fenvilor", type.Message);
        Assert.Equal("FenvilorWorkPriority in Fenvilor has no method reset", method.Message);
    }

    [Fact]
    public void Show_rebuilds_a_method_as_xpp_with_the_pdb_local_names()
    {
        // The expected text uses the local name line, which comes from the pdb; line endings are
        // normalized and outer whitespace trimmed so the comparison holds on any platform.
        var code = Assert.Single(samples.Inspector.Show(Samples.Package("Fenvilor"), "FenvilorPickingHandler", "WHSWorkLine_onUpdated", CodeLanguage.Xpp)).Code;

        Assert.Equal("""
            public static void WHSWorkLine_onUpdated(anytype _sender, anytype _e)
            {
                WHSWorkLine line = _sender;
                if (line.WorkStatus == 4 && line.QtyWork > 0)
                {
                    Info::warning('Work ' + line.WorkId + ' was closed with open quantity ' + line.QtyWork + '.');
                }
            }
            """, code.ReplaceLineEndings("\n").Trim());
    }

    [Fact]
    public void Show_rebuilds_a_whole_class_as_xpp()
    {
        var code = Assert.Single(samples.Inspector.Show(Samples.Package("EvledexDoc"), "EvledexDocValidationLog", null, CodeLanguage.Xpp)).Code;

        // The rebuilt class must list its fields before any method and end with the empty insert
        // method and the closing brace.
        Assert.StartsWith("public class EvledexDocValidationLog extends Common\n{\n    guid RunId;\n    str Description;\n", code);
        Assert.Contains("        if (_ruleType == EvledexDocRuleType::ProjectInvoice)\n", code);
        Assert.Contains("        CustInvoiceJour invoice = _journal;\n", code);
        Assert.EndsWith("    public void insert()\n    {\n    }\n}\n", code);
    }

    [Fact]
    public void Search_finds_lines_in_every_module()
    {
        var hits = samples.Inspector.Search(Samples.Package("EvledexDoc"), new Regex(@"EvledexDocQueue\.enqueue\("));

        // Exactly two hits, both from the same module, though every module is searched.
        Assert.Equal(2, hits.Count);
        Assert.All(hits, h => Assert.EndsWith("Dynamics.AX.EvledexDoc.netmodule", h.ModulePath));
        Assert.Contains(hits, h => h.Line.Trim() == "EvledexDocQueue.enqueue(\"Confirmation\", salesTable.SalesId, salesTable.CustAccount);");
    }

    [Fact]
    public void Export_writes_one_file_per_module()
    {
        var output = Path.Combine(samples.Cache, "export");

        var written = samples.Inspector.Export(Samples.Package("EvledexTax"), output);

        // Order() sorts the names so the check does not depend on the order Export returns them.
        Assert.Equal(["Dynamics.AX.EvledexTax.cs", "Dynamics.AX.EvledexTax.EventHandlersModule.cs"], written.Select(Path.GetFileName).Order());
        Assert.Contains("class EvledexTaxDocument", File.ReadAllText(written.Single(w => w.EndsWith("EvledexTax.cs"))));
    }

    [Fact]
    public void DecompileModule_reuses_its_cache()
    {
        // A new temporary folder per run keeps the cache empty at the start; the finally block
        // deletes it even when an assert fails.
        var cache = Directory.CreateTempSubdirectory("isvxray-module-").FullName;
        try
        {
            var decompiler = new ModuleDecompiler(cache);
            var module = Path.Combine(Samples.Root, "Fenvilor", "bin", "Dynamics.AX.Fenvilor.netmodule");
            Assert.False(decompiler.IsCached(module));

            decompiler.DecompileModule(module);
            // One run leaves exactly one file; overwriting it with marker text lets the last
            // assert tell a cache read from a fresh run.
            var cached = Assert.Single(Directory.GetFiles(cache));
            File.WriteAllText(cached, "// from the cache");

            Assert.True(decompiler.IsCached(module));
            // A new instance over the same folder returns the marker text, so the cache lives on
            // disk rather than in the instance.
            Assert.Equal("// from the cache", new ModuleDecompiler(cache).DecompileModule(module));
        }
        finally
        {
            Directory.Delete(cache, recursive: true);
        }
    }
}
