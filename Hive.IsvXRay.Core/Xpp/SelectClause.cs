namespace Hive.IsvXRay.Core.Xpp;

/// <summary>One X++ <c>select</c> / <c>update_recordset</c> / <c>insert_recordset</c> statement, carried as the
/// annotation of the <c>__xpp_select</c> marker. Expressions live in the marker's arguments; the clause
/// refers to them by position.</summary>
internal sealed class SelectClause
{
    /// <summary>The statement keyword: select, update_recordset or insert_recordset.</summary>
    public string Statement { get; set; } = "select";
    /// <summary>The buffer written by an insert_recordset; null for every other statement.</summary>
    public string? InsertTarget { get; set; }
    public List<string> InsertFields { get; } = [];
    /// <summary>The head table first, then one segment per joined table.</summary>
    public List<SelectSegment> Segments { get; } = [];
    /// <summary>update_recordset assignments: the field and the argument index of its value.</summary>
    public List<(string Name, int Value)> Settings { get; } = [];
    /// <summary>A select used as a value, printed on one line.</summary>
    public bool Inline { get; set; }
}

/// <summary>One table of a select: the head or a join.</summary>
internal sealed class SelectSegment
{
    public string Buffer { get; set; } = string.Empty;
    /// <summary>The join keyword (join, outer join, exists join, notexists join); null for the head.</summary>
    public string? Join { get; set; }
    public List<string> Keywords { get; } = [];
    public string? Index { get; set; }
    /// <summary>True for <c>index hint</c>, false for a plain <c>index</c>.</summary>
    public bool IndexHint { get; set; }
    /// <summary>Field names, aggregates, or <see cref="SelectBuilder.ValuePrefix"/> plus an argument index.</summary>
    public List<string> Fields { get; } = [];
    public List<string> GroupBy { get; } = [];
    public List<string> OrderBy { get; } = [];
    /// <summary>Argument index of the where condition.</summary>
    public int? Where { get; set; }
    /// <summary>Argument index of the company list; -1 for a bare <c>crosscompany</c>.</summary>
    public int? CrossCompany { get; set; }
}
