/*
 * Integration tests of PackageInspector.Hooks and WhoHooks over the sample packages, using the
 * fixture's shared inspector. Hooks must return the XML-file hooks first and then those read from
 * the event handler module, in a fixed order, with a registration it cannot read kept as
 * Unrecognized with its raw statement.
 */
using Hive.IsvXRay.Core;

namespace Hive.IsvXRay.Tests;

public class HookTests : IClassFixture<Samples>
{
    private readonly PackageInspector inspector;

    public HookTests(Samples samples) => inspector = samples.Inspector;

    [Fact]
    public void Hooks_reads_the_xml_files_and_the_event_handler_module()
    {
        var hooks = inspector.Hooks(Samples.Package("Fenvilor"));

        Assert.Equal(
        [
            new Hook(HookKind.ChainOfCommand, "InventTable.validateWrite", "InventTable_Fenvilor_Extension"),
            new Hook(HookKind.ChainOfCommand, "WHSWorkTable.insert", "WHSWorkTable_Fenvilor_Extension"),
            new Hook(HookKind.Extension, "InventTable", "InventTable_Fenvilor_Extension", "table"),
            new Hook(HookKind.Extension, "WHSWorkTable", "WHSWorkTable_Fenvilor_Extension", "table"),
            new Hook(HookKind.TableEvent, "WHSWorkLine", "FenvilorPickingHandler.WHSWorkLine_onUpdated", "DataEventType 5"),
            new Hook(HookKind.FormControlEvent, "WHSWorkTable.CloseButton", "FenvilorPickingHandler.WHSWorkTable_CloseButton_OnClicked", "FormControlEventType 1"),
            new Hook(HookKind.Unrecognized, "SalesLine.Pre_validateFieldDelegate = (XppPrePostDelegate)Delegate.Combine(SalesLine.Pre_validateFieldDelegate, prePostHandlerVersions);", ""),
        ], hooks);
    }

    [Fact]
    public void Hooks_reads_form_events_and_field_delegates()
    {
        // The filter keeps only kinds at or after Delegate in the enum's declared order, so the
        // expected lists hold just those hooks.
        var doc = inspector.Hooks(Samples.Package("EvledexDoc")).Where(h => h.Kind >= HookKind.Delegate);
        var tax = inspector.Hooks(Samples.Package("EvledexTax")).Where(h => h.Kind >= HookKind.Delegate);

        Assert.Equal(
        [
            new Hook(HookKind.Delegate, "CustInvoiceJour.Post_insert", "EvledexDocArchive.CustInvoiceJour_Post_insert"),
            new Hook(HookKind.FormEvent, "SalesTable", "EvledexDocSalesTableForm.SalesTable_OnInitialized", "FormEventType 2"),
        ], doc);
        Assert.Equal([new Hook(HookKind.Delegate, "SalesTable._SalesTable_Post_update", "EvledexTaxPosting.SalesTable_Post_update")], tax);
    }

    [Fact]
    public void WhoHooks_finds_the_packages_that_hook_a_target()
    {
        // Discover finds every sample package under the root, so WhoHooks searches across all of
        // them.
        var packages = PackageLocator.Discover([Samples.Root]);

        var table = inspector.WhoHooks(packages, "SalesTable").Select(h => (h.Package.Name, h.Hook.Kind, h.Hook.Target));
        var method = inspector.WhoHooks(packages, "InventTable.validateWrite").Select(h => (h.Package.Name, h.Hook.Handler));

        // A bare table name matches hooks on the table itself and on its members, here from two
        // packages in this order; a table no package hooks gives an empty result.
        Assert.Equal([("EvledexDoc", HookKind.FormEvent, "SalesTable"), ("EvledexTax", HookKind.Delegate, "SalesTable._SalesTable_Post_update")], table);
        Assert.Equal([("Fenvilor", "InventTable_Fenvilor_Extension")], method);
        Assert.Empty(inspector.WhoHooks(packages, "CustTable"));
    }
}
