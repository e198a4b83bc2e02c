/*
 * Unit tests of HookReader's static readers and of HookFilter.Matches, fed from inline text. Xml
 * writes each XML input to a uniquely named temp file and records the path, and Dispose deletes
 * every recorded file; xUnit makes a new instance for each test and disposes it afterwards.
 * Results are compared as whole Hook lists, so order and every field count.
 */
using Hive.IsvXRay.Core;

namespace Hive.IsvXRay.Tests;

public class HookReaderTests : IDisposable
{
    private readonly List<string> files = [];

    public void Dispose() => files.ForEach(File.Delete);

    [Fact]
    public void ReadChainOfCommand_names_form_targets_static_methods_and_the_actual_target()
    {
        var hooks = HookReader.ReadChainOfCommand(Xml("""
            <ChainOfCommand>
              <ExtensionClass Name="SalesLineForm_Extension" ExtensionTarget="SalesLine">
                <Method CoCRootFormName="SalesTable">validateWrite</Method>
                <Method IsStatic="TRUE" ActualExtensionTarget="SalesLineType">find</Method>
              </ExtensionClass>
            </ChainOfCommand>
            """));

        // CoCRootFormName puts the form name in front of the target, IsStatic="TRUE" adds the
        // static note, and ActualExtensionTarget comes back as a separate last value while the
        // target still uses ExtensionTarget.
        Assert.Equal(
        [
            new Hook(HookKind.ChainOfCommand, "SalesTable.SalesLine.validateWrite", "SalesLineForm_Extension"),
            new Hook(HookKind.ChainOfCommand, "SalesLine.find", "SalesLineForm_Extension", "static", "SalesLineType"),
        ], hooks);
    }

    [Fact]
    public void ReadExtensionTargets_appends_a_nested_target()
    {
        var hooks = HookReader.ReadExtensionTargets(Xml("""
            <ExtensionsClassTargets>
              <ExtensionClass ExtensionClassName="SalesTableForm_Extension" ExtensionTargetName="SalesTable" ExtensionNestedTargetName="SalesLine" ExtensionTargetTypeId="FormTypeId" />
            </ExtensionsClassTargets>
            """));

        // The nested target is joined to the main one with a dot, and the FormTypeId type id
        // becomes the note form.
        Assert.Equal([new Hook(HookKind.Extension, "SalesTable.SalesLine", "SalesTableForm_Extension", "form")], hooks);
    }

    [Fact]
    public void Xml_with_a_doctype_or_that_does_not_parse_is_refused()
    {
        // The first input declares an entity and uses it in the body; the second stops with its
        // elements unclosed. Both must end in IsvXRayException rather than a result.
        var doctype = Xml("""<!DOCTYPE x [<!ENTITY e "e">]><ChainOfCommand>&e;</ChainOfCommand>""");
        var broken = Xml("<ChainOfCommand><ExtensionClass>");

        Assert.Throws<IsvXRayException>(() => HookReader.ReadChainOfCommand(doctype));
        Assert.Throws<IsvXRayException>(() => HookReader.ReadExtensionTargets(broken));
    }

    [Fact]
    public void ParseEventRegistrations_reads_each_shape_and_keeps_the_unread_ones()
    {
        // The DataEventManager line passes variables instead of literal names, so it returns as
        // Unrecognized with the whole statement as target and an empty handler; the plain local
        // assignment gives no hook at all.
        var hooks = HookReader.ParseEventRegistrations("""
            SalesTable.$insert_PostDelegate = (XppPrePostDelegate)Delegate.Combine(SalesTable.$insert_PostDelegate, new XppPrePostDelegate(Handlers.SalesTable_Post_insert));
            SalesTable.$static$_onCreated = (OnCreated)Delegate.Combine(SalesTable.$static$_onCreated, (OnCreated)Handlers.onCreated);
            FormDataSourceEventManager.Subscribe("SalesTable", "SalesLine", (FormDataSourceEventType)3, new FormDataSourceEventHandler(Handlers.SalesLine_OnActivated));
            FormDataFieldEventManager.Subscribe("SalesTable", "SalesLine", "ItemId", (FormDataFieldEventType)1, Handlers.ItemId_OnModified);
            DataEventManager.Subscribe(tableName, (DataEventType)5, handler);
            var unrelated = 1;
            """);

        // The field name $insert_PostDelegate gives the target SalesTable.insert, the $static$
        // prefix gives the static note, and each event subscription keeps its event type name and
        // number as the note.
        Assert.Equal(
        [
            new Hook(HookKind.PostEvent, "SalesTable.insert", "Handlers.SalesTable_Post_insert"),
            new Hook(HookKind.Delegate, "SalesTable.onCreated", "Handlers.onCreated", "static"),
            new Hook(HookKind.FormDataSourceEvent, "SalesTable.SalesLine", "Handlers.SalesLine_OnActivated", "FormDataSourceEventType 3"),
            new Hook(HookKind.FormDataFieldEvent, "SalesTable.SalesLine.ItemId", "Handlers.ItemId_OnModified", "FormDataFieldEventType 1"),
            new Hook(HookKind.Unrecognized, "DataEventManager.Subscribe(tableName, (DataEventType)5, handler);", ""),
        ], hooks);
    }

    [Fact]
    public void HookFilter_covers_members_by_name_and_through_the_actual_target()
    {
        // DeclaredOn is set, so the hook can match through that class name as well as through its
        // own target class.
        var hook = new Hook(HookKind.ChainOfCommand, "SalesFormLetterClass.validateWrite", "Ext", DeclaredOn: "SalesFormLetter");

        // Matching ignores case, and a bare class name matches any method hooked on it.
        Assert.True(HookFilter.Matches(hook, "salesformletterclass"));
        Assert.True(HookFilter.Matches(hook, "SalesFormLetter.validateWrite"));
        // A different method of the same class is not covered.
        Assert.False(HookFilter.Matches(hook, "SalesFormLetterClass.insert"));
        // An Extension hook without DeclaredOn does not match a name that only its target starts
        // with.
        Assert.False(HookFilter.Matches(new Hook(HookKind.Extension, "SalesFormLetterClass", "Ext"), "SalesFormLetter"));
    }

    private string Xml(string text)
    {
        // A GUID in N format gives each file a unique name, so tests running at the same time do
        // not share files.
        var path = Path.Combine(Path.GetTempPath(), $"isvxray-{Guid.NewGuid():N}.xml");
        File.WriteAllText(path, text);
        files.Add(path);
        return path;
    }
}
