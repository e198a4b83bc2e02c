namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// Every element shipped by a set of runtime installations, presented as if
/// it were one. The first installation that ships an element owns it; table
/// extensions are collected from all installations.
/// </summary>
public sealed class MetadataCatalog
{
    /// <summary>
    /// All lookups ignore case, matching how element names are compared here.
    /// </summary>
    private readonly Dictionary<string, RuntimeMetadata> owners = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ElementKinds> kinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(RuntimeMetadata Meta, string Extension)>> extensions = new(StringComparer.OrdinalIgnoreCase);

    public static MetadataCatalog Build(IEnumerable<string> roots)
    {
        var catalog = new MetadataCatalog();
        // Roots that do not exist are skipped silently; the result may be an empty catalog.
        foreach (var root in roots.Where(Directory.Exists))
        {
            // An IO or access failure abandons the rest of this root, but anything already merged
            // from its earlier installations stays in the catalog.
            try
            {
                foreach (var bin in Directory.EnumerateDirectories(root)
                             .Select(p => Path.Combine(p, "bin"))
                             .Where(Directory.Exists))
                {
                    var meta = RuntimeMetadata.Load(bin);
                    foreach (var element in meta.Elements)
                        catalog.owners.TryAdd(element, meta);          // first installation wins
                    foreach (var extension in meta.TableExtensions)
                    {
                        // The base table is the text before the first dot, so an extension named
                        // "CustTable.MyExt" is filed under "CustTable"; a name without a dot is
                        // filed under itself.
                        var baseTable = extension.Split('.')[0];
                        if (!catalog.extensions.TryGetValue(baseTable, out var list))
                            catalog.extensions[baseTable] = list = [];
                        // Extensions are appended in discovery order from every installation, and
                        // FieldType asks them in that order.
                        list.Add((meta, extension));
                    }
                    foreach (var file in Directory.EnumerateFiles(bin, "*_Ax*.md"))
                    {
                        // The kind comes from the text after the last "_Ax" in the file name, so
                        // "Foo_AxTable" maps to Table; any unlisted suffix becomes Other.
                        var kind = Path.GetFileNameWithoutExtension(file).Split("_Ax").Last() switch
                        {
                            "Class" => ElementKinds.Class,
                            "Table" => ElementKinds.Table,
                            "Form" => ElementKinds.Form,
                            "MenuItemDisplay" => ElementKinds.MenuItemDisplay,
                            "MenuItemAction" => ElementKinds.MenuItemAction,
                            "MenuItemOutput" => ElementKinds.MenuItemOutput,
                            "Query" => ElementKinds.Query,
                            "Edt" => ElementKinds.Edt,
                            "Enum" => ElementKinds.Enum,
                            "View" => ElementKinds.View,
                            "Map" => ElementKinds.Map,
                            "DataEntityView" => ElementKinds.DataEntityView,
                            "Report" => ElementKinds.Report,
                            _ => ElementKinds.Other,
                        };
                        foreach (var name in RuntimeMetadata.ElementNames(file))
                            catalog.kinds[name] = catalog.kinds.GetValueOrDefault(name) | kind;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable installation simply contributes nothing.
            }
        }
        return catalog;
    }

    public static MetadataCatalog Empty { get; } = new();

    /// <summary>
    /// An unknown name yields the default value of ElementKinds.
    /// </summary>
    public ElementKinds Kinds(string name) => kinds.GetValueOrDefault(name);

    /// <summary>The type an EDT extends, as its owning installation declares it.</summary>
    public string? EdtBase(string edt) =>
        owners.TryGetValue(edt, out var meta) ? meta.EdtBase(edt) : null;

    /// <summary>Which library a macro's values come from.</summary>
    public string? MacroLibrary(string name) =>
        owners.TryGetValue(name, out var meta) ? meta.MacroLibrary(name) : null;

    /// <summary>
    /// The base enum an enum EDT draws its values from, walking the EDT
    /// hierarchy until an EDT names its enum.
    /// </summary>
    public string? EdtEnum(string edt)
    {
        var current = edt;
        // The walk stops after ten EDT steps, so a cyclic or very deep EDT chain yields null
        // instead of looping forever.
        for (int i = 0; i < 10; i++)
        {
            // An EDT with no owning installation ends the walk with null, even partway up the
            // chain.
            if (!owners.TryGetValue(current, out var meta)) break;
            var (enumName, baseEdt) = meta.EdtEnum(current);
            if (enumName is not null) return enumName;
            if (baseEdt is null) break;
            current = baseEdt;
        }
        return null;
    }

    /// <summary>
    /// The form a <c>SysOperation…Controller</c>/<c>…Dialog</c> interaction
    /// class is tied to.
    /// </summary>
    public string? InteractionForm(string interactionClass) =>
        owners.TryGetValue(interactionClass, out var meta) ? meta.InteractionForm(interactionClass) : null;

    /// <summary>An element's declaration, as its owning installation holds it.</summary>
    public string? Declaration(string element) =>
        owners.TryGetValue(element, out var meta) ? meta.Declaration(element) : null;

    /// <summary>
    /// A method's signature, read from the owning installation's metadata of
    /// the element.
    /// </summary>
    public MetadataMethod? Method(string element, string method) =>
        owners.TryGetValue(element, out var meta) ? meta.Method(element, method) : null;

    /// <summary>
    /// The X++ type (<c>Int64</c>, <c>AccountNum</c>, …) a table field
    /// has. A table extension declares only its fields, so when the base
    /// table does not know the field, the extensions are asked in the order
    /// they were found.
    /// </summary>
    public string? FieldType(string table, string field)
    {
        // The base table's own definition takes precedence over any extension declaring a field of
        // the same name.
        var type = owners.TryGetValue(table, out var meta) ? meta.FieldType(table, field) : null;
        if (type is not null) return type;
        return !extensions.TryGetValue(table, out var list) ? null
            : list.Select(e => e.Meta.FieldType(e.Extension, field)).FirstOrDefault(t => t is not null);
    }
}

/// <summary>
/// The method's signature as the element definition declares it.
/// </summary>
public sealed record MetadataMethod(
    string Name,
    int Visibility,
    bool IsStatic,
    bool IsAbstract,
    bool IsFinal,
    bool IsDisplay,
    bool IsEdit,
    string ReturnType,
    IReadOnlyList<MetadataParameter> Parameters,
    IReadOnlyList<string> Attributes)
{
    /// <summary>
    /// Whether the result is a value of an extended data type rather than of
    /// a primitive <see cref="ReturnType"/>.
    /// </summary>
    public bool ReturnsExtendedDataType { get; init; }
}

public sealed record MetadataParameter(string Name, string Type, string DefaultValue);
