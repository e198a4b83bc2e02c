using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

// ---- Annotation markers ------------------------------------------------------
// Each marks a node that the output visitor renders in its X++ form.

internal sealed class MacroLine
{
    /// <summary>
    /// A single shared instance is enough because the visitor only tests whether the annotation is
    /// present; a marked expression statement prints its identifier as a raw line without a
    /// semicolon.
    /// </summary>
    public static readonly MacroLine Instance = new();
}

internal sealed class DeclaredType
{
    /// <summary>
    /// Marks a type written under its own name, so VisitSimpleType skips the framework-type mapping
    /// and a declared type named Guid stays Guid.
    /// </summary>
    public static readonly DeclaredType Instance = new();
}

internal sealed class SwitchSubject
{
    public static readonly SwitchSubject Instance = new();
}

internal sealed class DataSourceReference
{
    public static readonly DataSourceReference Instance = new();
}

internal sealed class MapCall
{
    /// <summary>
    /// Holds the map name printed between the target and the member, e.g. target `buf`, map `M`,
    /// member `f` gives `buf.M::f`.
    /// </summary>
    public MapCall(string map) => Map = map;
    public string Map { get; }
}

internal sealed class FieldById
{
    /// <summary>
    /// A marked indexer prints as `target.(arg)` using only its first argument.
    /// </summary>
    public static readonly FieldById Instance = new();
}

internal sealed class LikeOperator
{
    /// <summary>
    /// Only honoured on an invocation with exactly two arguments: the subject, then the pattern.
    /// </summary>
    public static readonly LikeOperator Instance = new();
}

/// <summary>A statement-form <c>next method;</c> forward call.</summary>
internal sealed class NextCall
{
    /// <summary>
    /// The marked invocation prints as `next`, its target, then its argument list.
    /// </summary>
    public static readonly NextCall Instance = new();
}

// ---- Output visitor ---------------------------------------------------------

/// <summary>
/// ILSpy style rules with X++ rendering: CLR primitive type spellings become their
/// X++ keywords, and select statements keep their full clause chain.
/// </summary>
internal sealed class XppOutputVisitor : CSharpOutputVisitor
{
    /// <summary>
    /// Keywords missing from this table pass through unchanged, so `int` stays `int`; types with no
    /// X++ keyword are spelled as full CLR names, e.g. `ushort` becomes `System.UInt16`.
    /// </summary>
    static readonly Dictionary<string, string> PrimitiveTypes = new()
    {
        ["string"] = "str", ["bool"] = "boolean", ["long"] = "int64", ["decimal"] = "real",
        ["double"] = "real", ["object"] = "anytype", ["byte"] = "System.Byte",
        ["sbyte"] = "System.SByte", ["short"] = "System.Int16", ["ushort"] = "System.UInt16",
        ["uint"] = "System.UInt32", ["ulong"] = "System.UInt64", ["char"] = "System.Char",
        ["float"] = "System.Single",
    };

    /// <summary>
    /// Matched on the bare identifier only, without namespace or type arguments; XppObjectBase maps
    /// to `Object`.
    /// </summary>
    static readonly Dictionary<string, string> FrameworkTypes = new()
    {
        ["Guid"] = "guid", ["DateTime"] = "utcdatetime", ["String"] = "str",
        ["Object"] = "anytype", ["Boolean"] = "boolean", ["Int32"] = "int",
        ["Int64"] = "int64", ["Decimal"] = "real", ["XppObjectBase"] = "Object",
    };

    /// <summary>
    /// The stock token writer is wrapped in XppTokenWriter so every identifier is written through
    /// the keyword path.
    /// </summary>
    public XppOutputVisitor(TextWriter textWriter)
        : base(new XppTokenWriter(TokenWriter.Create(textWriter, "    ")), Policy())
    {
    }

    /// <summary>
    /// True while the clauses of an inline select are being written; WriteSelect sets it per clause
    /// and restores the outer value when done.
    /// </summary>
    bool inlineSelect;

    public override void VisitPrimitiveType(PrimitiveType primitiveType)
    {
        StartNode(primitiveType);
        // For example `decimal` prints as `real`.
        writer.WritePrimitiveType(PrimitiveTypes.GetValueOrDefault(primitiveType.Keyword, primitiveType.Keyword));
        EndNode(primitiveType);
    }

    public override void VisitSimpleType(SimpleType simpleType)
    {
        // Generic types, types marked DeclaredType and names missing from FrameworkTypes go to the
        // base visitor; a null identifier becomes empty and never matches.
        if (simpleType.TypeArguments.Count == 0
            && simpleType.Annotation<DeclaredType>() is null
            && FrameworkTypes.TryGetValue(simpleType.Identifier ?? string.Empty, out string? xppType))
        {
            StartNode(simpleType);
            writer.WritePrimitiveType(xppType);
            EndNode(simpleType);
            return;
        }
        base.VisitSimpleType(simpleType);
    }

    public override void VisitComposedType(ComposedType composedType)
    {
        // Only a one-rank, one-dimension `object[]` becomes `container`; `object[,]`, `object[][]`
        // or `int[]` fall through to the base visitor.
        if (composedType.ArraySpecifiers.Count == 1
            && composedType.ArraySpecifiers.First().Dimensions == 1
            && composedType.BaseType is PrimitiveType { Keyword: "object" })
        {
            StartNode(composedType);
            writer.WritePrimitiveType("container");
            EndNode(composedType);
            return;
        }
        base.VisitComposedType(composedType);
    }

    public override void VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression)
    {
        // Map-qualified access: `target.Map::member`.
        if (memberReferenceExpression.Annotation<MapCall>() is { } map)
        {
            StartNode(memberReferenceExpression);
            // The target is visited first, so a nested member chain prints in source order before
            // the map qualifier.
            memberReferenceExpression.Target.AcceptVisitor(this);
            WriteToken(".");
            WriteIdentifier(map.Map);
            WriteToken("::");
            WriteIdentifier(memberReferenceExpression.MemberNameToken);
            EndNode(memberReferenceExpression);
            return;
        }
        // Static members print as `Type::Member`, the X++ scope spelling.
        if (memberReferenceExpression.Target is not TypeReferenceExpression)
        {
            base.VisitMemberReferenceExpression(memberReferenceExpression);
            return;
        }
        StartNode(memberReferenceExpression);
        memberReferenceExpression.Target.AcceptVisitor(this);
        WriteToken("::");
        WriteIdentifier(memberReferenceExpression.MemberNameToken);
        EndNode(memberReferenceExpression);
    }

    public override void VisitInvocationExpression(InvocationExpression invocationExpression)
    {
        // `like` operator: `subject like "pattern"`. Under a unary operator the
        // expression is wrapped in parens so `!(x like "y")` keeps its shape.
        if (invocationExpression.Annotation<LikeOperator>() is not null && invocationExpression.Arguments.Count == 2)
        {
            StartNode(invocationExpression);
            // Parentheses are added only when the direct parent is a unary operator; anywhere else
            // the `like` expression is printed bare.
            bool wrap = invocationExpression.Parent is UnaryOperatorExpression;
            if (wrap) LPar();
            invocationExpression.Arguments.First().AcceptVisitor(this);
            Space();
            WriteKeyword("like");
            Space();
            invocationExpression.Arguments.Last().AcceptVisitor(this);
            if (wrap) RPar();
            EndNode(invocationExpression);
            return;
        }
        // A select used as a value is wrapped in parentheses, e.g. `(select firstonly x where
        // ...)`.
        if (Select(invocationExpression) is ({ } clause, { } args))
        {
            StartNode(invocationExpression);
            LPar();
            WriteSelect(clause, args);
            RPar();
            EndNode(invocationExpression);
            return;
        }
        // Container literal `[value, ...]`.
        if (invocationExpression.Target is IdentifierExpression { Identifier: XppReconstructor.ContainerMarker })
        {
            StartNode(invocationExpression);
            WriteCommaSeparatedListInBrackets(invocationExpression.Arguments);
            EndNode(invocationExpression);
            return;
        }
        if (invocationExpression.Annotation<NextCall>() is not null)
        {
            StartNode(invocationExpression);
            WriteKeyword("next");
            Space();
            invocationExpression.Target.AcceptVisitor(this);
            // Spacing around the argument list follows the same policy options as an ordinary
            // method call.
            Space(policy.SpaceBeforeMethodCallParentheses);
            WriteCommaSeparatedListInParenthesis(invocationExpression.Arguments, policy.SpaceWithinMethodCallParentheses);
            EndNode(invocationExpression);
            return;
        }
        base.VisitInvocationExpression(invocationExpression);
    }

    public override void VisitPrimitiveExpression(PrimitiveExpression primitiveExpression)
    {
        // Strings with two or more line breaks use X++ verbatim syntax (@"..."),
        // all others are single-quoted with backslash escapes.
        if (primitiveExpression.Value is string text && !text.StartsWith('@'))
        {
            StartNode(primitiveExpression);
            // Example: "a\nb" has one line break, so it prints as 'a\nb' with an escaped newline;
            // "a\nb\nc" prints verbatim with its line breaks kept and any double quote doubled.
            if (text.Count(c => c == '\n') >= 2)
                WriteKeyword("@\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"");
            else
                WriteIdentifier("'" + Escape(text) + "'");
            EndNode(primitiveExpression);
            return;
        }
        // X++ literal spellings for numeric literals.
        string? literal = primitiveExpression.Value switch
        {
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            ulong u => u.ToString(CultureInfo.InvariantCulture),
            uint u => u.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
        // Int, bool, char and other values not matched above keep the base visitor's spelling.
        if (literal is null)
        {
            base.VisitPrimitiveExpression(primitiveExpression);
            return;
        }
        StartNode(primitiveExpression);
        WriteIdentifier(literal);
        EndNode(primitiveExpression);
    }

    public override void VisitExpressionStatement(ExpressionStatement expressionStatement)
    {
        // Only applies when the marked statement's expression is a bare identifier; otherwise it
        // is printed normally.
        if (expressionStatement.Annotation<MacroLine>() is not null && expressionStatement.Expression is IdentifierExpression macro)
        {
            StartNode(expressionStatement);
            WriteIdentifier(macro.Identifier);
            NewLine();
            EndNode(expressionStatement);
            return;
        }
        // `flush Table;` statements.
        if (expressionStatement.Expression is InvocationExpression { Target: IdentifierExpression { Identifier: "flush" }, Arguments: { Count: 1 } flushArgs }
            && flushArgs.First() is InvocationExpression { Target: IdentifierExpression { Identifier: "tableNum" }, Arguments: { Count: 1 } tableArgs })
        {
            StartNode(expressionStatement);
            WriteKeyword("flush");
            Space();
            tableArgs.First().AcceptVisitor(this);
            Semicolon();
            EndNode(expressionStatement);
            return;
        }
        // A select used as a statement ends with a semicolon, unlike the expression form, which is
        // wrapped in parentheses.
        if (Select(expressionStatement.Expression) is not ({ } clause, { } args))
        {
            base.VisitExpressionStatement(expressionStatement);
            return;
        }
        StartNode(expressionStatement);
        WriteSelect(clause, args);
        Semicolon();
        EndNode(expressionStatement);
    }

    public override void VisitUsingStatement(UsingStatement usingStatement)
    {
        // `using (changecompany(...))` renders as `changecompany(...)` followed by its body, without `using`.
        if (usingStatement.ResourceAcquisition is InvocationExpression { Target: IdentifierExpression { Identifier: "changecompany" } } changeCompany)
        {
            StartNode(usingStatement);
            changeCompany.AcceptVisitor(this);
            // The body follows the call directly, as an embedded statement; no `using` keyword or
            // resource parentheses are written.
            WriteEmbeddedStatement(usingStatement.EmbeddedStatement);
            EndNode(usingStatement);
            return;
        }
        base.VisitUsingStatement(usingStatement);
    }

    public override void VisitIndexerExpression(IndexerExpression indexerExpression)
    {
        // Record member access by id uses paren indexing: `instance.(#field)`.
        if (indexerExpression.Annotation<FieldById>() is null)
        {
            base.VisitIndexerExpression(indexerExpression);
            return;
        }
        StartNode(indexerExpression);
        indexerExpression.Target.AcceptVisitor(this);
        WriteToken(".");
        WriteToken("(");
        // Only the first argument is printed; any further arguments are ignored.
        indexerExpression.Arguments.First().AcceptVisitor(this);
        WriteToken(")");
        EndNode(indexerExpression);
    }

    public override void VisitWhileStatement(WhileStatement whileStatement)
    {
        // `while select x {...}` — the condition is a complete select expression.
        if (Select(whileStatement.Condition) is not ({ } clause, { } args))
        {
            base.VisitWhileStatement(whileStatement);
            return;
        }
        // Unlike the expression form, the while condition is written without parentheses around
        // the select.
        StartNode(whileStatement);
        WriteKeyword("while");
        Space();
        WriteSelect(clause, args);
        WriteEmbeddedStatement(whileStatement.EmbeddedStatement);
        EndNode(whileStatement);
    }

    private static string Escape(string text)
    {
        // Backslashes are doubled first so the backslashes added by later replacements are not
        // doubled again; e.g. a'b becomes a\'b.
        return text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null unless the target is the select marker identifier and a SelectClause annotation
    /// is present; the arguments are copied to a list that the clause's integer positions (setting
    /// values, cross-company, where, value fields) index into.
    /// </summary>
    private static (SelectClause Clause, List<Expression> Args)? Select(Expression expression)
    {
        if (expression is not InvocationExpression { Target: IdentifierExpression { Identifier: XppReconstructor.SelectMarker } } invocation
            || invocation.Annotation<SelectClause>() is not { } clause)
        {
            return null;
        }
        return (clause, invocation.Arguments.ToList());
    }

    void ClauseBreak()
    {
        if (inlineSelect) Space();
        else NewLine();
    }

    void WriteSelect(SelectClause clause, List<Expression> args)
    {
        // Saved so that a select nested in a where or setting argument puts back the outer
        // select's inline mode when it finishes.
        bool previousInline = inlineSelect;
        inlineSelect = clause.Inline;
        // The first segment is the head; a clause with no segments throws here.
        var head = clause.Segments[0];
        // Insert form: the statement keyword, the target with its parenthesised field list, then
        // on a new indented line a select that always lists fields; this line break is written
        // even for inline selects.
        if (clause.InsertTarget is not null)
        {
            WriteKeyword(clause.Statement);
            Space();
            WriteIdentifier(clause.InsertTarget + " (" + string.Join(", ", clause.InsertFields) + ")");
            // Indenting before the line break indents the select line itself; in the other branch
            // the indent comes after the head, so only the following clauses are indented.
            writer.Indent();
            NewLine();
            WriteKeyword("select");
            WriteSegmentHead(head, withFields: true, args);
        }
        else
        {
            WriteKeyword(clause.Statement);
            // Field lists are printed only when the statement keyword is exactly "select"; any
            // other keyword prints just the head keywords and the buffer.
            WriteSegmentHead(head, withFields: clause.Statement == "select", args);
            writer.Indent();
        }
        // Each setting prints as `name = value`, separated by commas, and its value is taken from
        // the arguments by index.
        if (clause.Settings.Count > 0)
        {
            ClauseBreak();
            WriteKeyword("setting");
            for (int i = 0; i < clause.Settings.Count; i++)
            {
                if (i > 0) WriteToken(",");
                Space();
                WriteIdentifier(clause.Settings[i].Name);
                Space();
                WriteToken("=");
                Space();
                args[clause.Settings[i].Value].AcceptVisitor(this);
            }
        }
        WriteSegmentClauses(head, args);
        // Each segment after the head prints as a join, using the segment's own join keyword when
        // set and plain `join` otherwise.
        foreach (var segment in clause.Segments.Skip(1))
        {
            ClauseBreak();
            WriteKeyword(segment.Join ?? "join");
            WriteSegmentHead(segment, withFields: true, args);
            WriteSegmentClauses(segment, args);
        }
        // One Unindent balances the single Indent made in either branch above.
        writer.Unindent();
        inlineSelect = previousInline;
    }

    void WriteSegmentHead(SelectSegment segment, bool withFields, List<Expression> args)
    {
        // Each keyword is preceded by a space, e.g. `select` then `firstonly forupdate`.
        foreach (string keyword in segment.Keywords)
        {
            Space();
            WriteKeyword(keyword);
        }
        if (segment.CrossCompany is { } cross)
        {
            Space();
            WriteKeyword("crosscompany");
            // A negative index prints a bare `crosscompany`; otherwise the argument at that index
            // follows as `crosscompany : expr`.
            if (cross >= 0)
            {
                Space();
                WriteToken(":");
                Space();
                args[cross].AcceptVisitor(this);
            }
        }
        // `from` is written only after a non-empty field list, so a segment without fields prints
        // as e.g. `select firstonly buffer`.
        if (withFields && segment.Fields.Count > 0)
        {
            for (int i = 0; i < segment.Fields.Count; i++)
            {
                if (i > 0) WriteToken(",");
                Space();
                // `\u0001{n}` entries are expression fields (enum literals).
                if (segment.Fields[i].StartsWith(SelectBuilder.ValuePrefix, StringComparison.Ordinal))
                    args[int.Parse(segment.Fields[i][SelectBuilder.ValuePrefix.Length..], CultureInfo.InvariantCulture)].AcceptVisitor(this);
                else
                    WriteIdentifier(segment.Fields[i]);
            }
            Space();
            WriteKeyword("from");
        }
        Space();
        WriteIdentifier(segment.Buffer);
    }

    void WriteSegmentClauses(SelectSegment segment, List<Expression> args)
    {
        // Clauses come out in a fixed order: index, order by, group by, then where.
        if (segment.Index is not null)
        {
            ClauseBreak();
            WriteKeyword(segment.IndexHint ? "index hint" : "index");
            Space();
            WriteIdentifier(segment.Index);
        }
        WriteList("order by", segment.OrderBy);
        WriteList("group by", segment.GroupBy);
        if (segment.Where is { } where)
        {
            ClauseBreak();
            WriteKeyword("where");
            Space();
            args[where].AcceptVisitor(this);
        }
    }

    void WriteList(string keyword, List<string> items)
    {
        // An empty list writes nothing, not even a clause break.
        if (items.Count == 0) return;
        ClauseBreak();
        WriteKeyword(keyword);
        Space();
        // The items are joined into a single identifier, so names and commas are written exactly
        // as stored.
        WriteIdentifier(string.Join(", ", items));
    }

    private static CSharpFormattingOptions Policy()
    {
        // Allman style puts opening braces on their own line, and the four-space indent matches
        // the one given to the token writer.
        var options = FormattingOptionsFactory.CreateAllman();
        options.IndentationString = "    ";
        return options;
    }
}

/// <summary>
/// Writes identifiers through the keyword path so that names which happen to be
/// C# keywords are not escaped; X++ spells them as plain words.
/// </summary>
internal sealed class XppTokenWriter : DecoratingTokenWriter
{
    public XppTokenWriter(TokenWriter decorated) : base(decorated)
    { }

    public override void WriteIdentifier(Identifier identifier)
    {
        // Writing the name as a keyword bypasses the identifier escaping, so a member named
        // `event` prints plainly instead of as `@event`.
        WriteKeyword(identifier.Name);
    }
}
