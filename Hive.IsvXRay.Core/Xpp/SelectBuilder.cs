/*
 * Rebuilds X++ select, update_recordset, insert_recordset, delete_from and while select forms from
 * runs of statements that call methods on a record buffer. Run snapshots every block and starts a
 * TryBuild at each statement that calls Find, Search, UpdateStart, Dirs or InsertPrepare on a
 * buffer. TryBuild walks the statements after it, gathering keywords, field lists, joins, order
 * and group lists, where predicates and update assignments into a SelectClause. Captured
 * expressions go into an argument list, and the clause refers to them by index. Statements are
 * replaced only when a terminal call or pattern completes the clause; the replacement is a marker
 * invocation annotated with the clause.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>Rebuilds the X++ <c>select</c> / <c>update_recordset</c> / <c>insert_recordset</c> / <c>delete_from</c>
/// forms. The buffer's calls are translated back into clauses and replaced by a marker invocation which
/// carries the clause as an annotation and which the printer renders as the clause itself.</summary>
internal static class SelectBuilder
{
    // Marks a field-list entry that stands for a captured argument rather than a field name.
    internal const string ValuePrefix = "\u0001";

    /// <summary>
    /// Maps a buffer instance method name to the keyword added to the segment it targets. Lookup is
    /// ordinal, so case matters: both CrossCompany spellings are listed so that each maps to
    /// crosscompany.
    /// </summary>
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.Ordinal)
    {
        ["FirstOnly"] = "firstonly", ["FirstOnly1"] = "firstonly1", ["FirstOnly10"] = "firstonly10",
        ["FirstOnly100"] = "firstonly100", ["FirstOnly1000"] = "firstonly1000", ["FirstFast"] = "firstfast",
        ["ForUpdate"] = "forupdate", ["NoFetch"] = "nofetch", ["Reverse"] = "reverse",
        ["ForceLiterals"] = "forceliterals", ["ForcePlaceholders"] = "forceplaceholders",
        ["ForceSelectOrder"] = "forceselectorder", ["ForceNestedLoop"] = "forcenestedloop",
        ["CrossCompany"] = "crosscompany", ["Crosscompany"] = "crosscompany",
        ["RepeatableRead"] = "repeatableread", ["OptimisticLock"] = "optimisticlock",
        ["PessimisticLock"] = "pessimisticlock", ["GenerateOnly"] = "generateonly",
    };

    /// <summary>
    /// The integer first argument of a Join call indexes this array; for example, 2 gives "exists
    /// join".
    /// </summary>
    private static readonly string[] JoinKinds = { "join", "outer join", "exists join", "notexists join" };

    /// <summary>
    /// Carries the declaring type and the enum index that Named needs, so a constant compared with
    /// an enum column can be named.
    /// </summary>
    private sealed record Scope(string Type, EnumIndex Enums);

    public static void Run(BlockStatement body, string declaringType, EnumIndex enums)
    {
        var scope = new Scope(declaringType, enums);
        // The block list is copied first because TryBuild replaces, removes and moves statements
        // while this loop runs.
        foreach (var block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
            // The statement list is also a snapshot, so indices stay stable as TryBuild edits the
            // block. A statement consumed by an earlier clause is detached with a null Parent, and
            // the check below skips it.
            var statements = block.Statements.ToList();
            for (var start = 0; start < statements.Count; start++)
            {
                // A clause starts at one of the buffer calls that open a statement; statements already
                // consumed by an earlier clause are detached and skipped.
                if (statements[start].Parent == null ||
                    !RecordCall(statements[start], out var root, out var startCall, out _)
                    || startCall is not ("Find" or "Search" or "UpdateStart" or "Dirs" or "InsertPrepare"))
                    continue;
                // RecordCall returned true, so root and startCall are both set here.
                TryBuild(statements, start, root!, startCall!, scope);
            }
        }
    }

    /// <summary>Groups up to the clause's terminal call. <c>root</c> is the surface identifier of the
    /// buffer the clause is bound to.</summary>
    private static void TryBuild(List<Statement> statements, int start, string root, string startCall, Scope scope)
    {
        // The start call picks the statement kind: UpdateStart gives update_recordset,
        // InsertPrepare gives insert_recordset, and any other start gives select. A later
        // DeleteAll can still turn a select into delete_from.
        var insert = startCall == "InsertPrepare";
        var clause = new SelectClause
        {
            Statement = startCall switch
            {
                "UpdateStart" => "update_recordset",
                "InsertPrepare" => "insert_recordset",
                _ => "select",
            }
        };
        // In an insert, the start buffer is the target of the insert, not the source. A later Find
        // on another buffer moves the first segment over to that source.
        if (insert) clause.InsertTarget = root;
        var segment = new SelectSegment { Buffer = root };
        clause.Segments.Add(segment);

        // Every surface identifier that denotes a buffer of this clause maps to the key of its segment.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal) { [root] = root };
        // Keyed by alias target. Several keys can point at one SelectSegment object, so a call
        // made through any of them edits the same segment.
        var segments = new Dictionary<string, SelectSegment> { [root] = segment };

        // Field lists and order/group lists are filled through locals and then handed over in one call.
        var fieldLists = new Dictionary<string, List<(string Field, int Code)>>(StringComparer.Ordinal);
        // Lists created by GetFieldQCollection hold the owning buffer key, the field and the
        // direction for each entry, until OrderQ or GroupQ uses them.
        var lists = new Dictionary<string, List<(string Buffer, string Field, int Direction)>>(StringComparer.Ordinal);
        // The clause stores positions in this list (Where, CrossCompany, Settings and value
        // entries). Each position is args.Count just before the Add, so the order of the adds
        // fixes the indices.
        var args = new List<Expression>();

        // Query expression parts stored in locals, substituted back into the Where call that consumes them.
        var parts = new Dictionary<string, Expression>(StringComparer.Ordinal);
        // True when the node contains a query-building invocation. Such initializers are stored as
        // parts instead of being kept as ordinary locals.
        static bool IsQueryNode(AstNode node) => node.DescendantsAndSelf.OfType<InvocationExpression>().Any(c =>
            c.Target is MemberReferenceExpression { MemberName: "newBinNode" or "newFieldExpr" or "newNotNode" or "Where" });

        // Holds a predicate built by a Where call that comes right before UpdateField; UpdateField
        // then records it as the assigned value.
        Expression? pendingUpdate = null;
        // The statements that belong to the clause. Finish replaces used[0] with the marker and
        // removes the rest, so the first entry decides where the marker appears.
        var used = new List<Statement> { statements[start] };
        // A CrossCompany call directly above the clause belongs to it; a null argument carries no company list.
        if (start > 0 && statements[start - 1] is ExpressionStatement { Expression: InvocationExpression guard }
                      && XppReconstructor.IsStatic(guard, "Common", "CrossCompany") && guard.Arguments.Count >= 1)
        {
            // A null argument is stored as -1. Any other argument is stored as its future index;
            // with no earlier args that index is 0, and the argument is added on the next line.
            segment.CrossCompany = guard.Arguments.First() is NullReferenceExpression ? -1 : args.Count;
            if (guard.Arguments.First() is not NullReferenceExpression)
                args.Add(guard.Arguments.First().Clone());
            // Putting the guard first makes it the statement that the marker replaces, so the
            // marker sits where the guard was.
            used.Insert(0, statements[start - 1]);
        }
        // Each statement is either absorbed and the loop continues, completes the clause and
        // returns, or fits no pattern and ends the attempt with a return.
        for (var i = start + 1; i < statements.Count; i++)
        {
            var statement = statements[i];
            // The statement is recorded before it is classified; branches that keep it out of the
            // clause take it back out of used.
            used.Add(statement);

            // Only single-variable declarations with an initializer are checked here, for query
            // parts and for locals those parts depend on.
            if (statement is VariableDeclarationStatement { Variables: { Count: 1 } } part &&
                part.Variables.First() is { Initializer: { } expression } initializer)
            {
                if (IsQueryNode(expression))
                {
                    // Stored by local name so the Where call that uses the name can substitute the
                    // expression. The declaration stays in used and is removed when the clause
                    // finishes.
                    parts[initializer.Name] = expression;
                    continue;
                }
                // A local used by the query parts that follow is moved above the clause and its
                // CrossCompany guard, so it stays declared where the clause is printed.
                var adopted = statements.Skip(i + 1).TakeWhile(IsQueryNode).Any(next =>
                    next.Descendants.OfType<IdentifierExpression>().Any(id => id.Identifier == initializer.Name));
                // Only the unbroken run of query-node statements right after this local is
                // searched for a reference to it.
                if (adopted)
                {
                    used.Remove(statement);
                    part.Remove();
                    ((BlockStatement)used[0].Parent!).Statements.InsertBefore(used[0], part);
                    continue;
                }
            }

            // `Find` on another buffer rebinds the inserted-from segment to that buffer.
            if (insert && segment.Buffer == root && RecordCall(statement, out var built, out var buildCall, out _)
                && buildCall == "Find" && built != root)
            {
                // The first segment now reads from the Find buffer. The root gets a fresh segment
                // that is never added to clause.Segments, which keeps calls on the insert target
                // out of the printed sources.
                segment.Buffer = built!;
                aliases[built!] = built!;
                segments[built!] = segment;
                segments[root] = new SelectSegment { Buffer = root };
                continue;
            }

            // InsertInto passes the field list of the inserted fields as its first argument.
            if (insert && RecordCall(statement, out var insertBuffer, out var insertCall, out var insertInto)
                && insertBuffer == root && insertCall == "InsertInto"
                && insertInto!.Arguments.FirstOrDefault() is { } insertedFrom
                && XppReconstructor.Unwrap(insertedFrom) is IdentifierExpression targetName
                && fieldLists.Remove(targetName.Identifier, out var values) && segment.Buffer != root)
            {
                // This needs the rebinding above (segment.Buffer != root) and a field list
                // registered under the first argument's name. Only the field names are kept; the
                // codes are dropped.
                clause.InsertFields.AddRange(values.Select(f => f.Field));
                Finish(used, new ExpressionStatement(Marker(clause, args)));
                return;
            }

            // A join on a buffer not seen yet, whose source is one of ours, extends the clause.
            if (RecordCall(statement, out var joinBuffer, out var joinCall, out var joinInvocation)
                && joinCall == "Join" && !aliases.ContainsKey(joinBuffer!) && joinInvocation!.Arguments.Count == 3
                && BufferKey(joinInvocation.Arguments.ElementAt(1)) is { } source && aliases.ContainsKey(source))
            {
                // Registering the new buffer here lets the general branch below see this same Join
                // call as a call on a known buffer, and create the joined segment there.
                aliases[joinBuffer!] = joinBuffer!;
                segments[joinBuffer!] = segment;
            }

            // Only calls on buffers known to the clause are handled here; any other statement
            // falls through to the declaration and discarded-call checks.
            if (RecordCall(statement, out var buffer, out var call, out var invocation) && aliases.TryGetValue(buffer!, out var real))
            {
                // real is the alias target, and segments maps it to the segment that receives this
                // call's effect; after a join that is the newest joined segment.
                var target = segments[real];
                var callArgs = invocation!.Arguments.ToList();

                // Hints, locks and the like are plain instance calls on the buffer.
                if (Keywords.TryGetValue(call!, out var keyword))
                {
                    target.Keywords.Add(keyword);
                    continue;
                }
                // Index and Hint both set the segment's index; only Hint marks it as a hint.
                if (call is "Hint" or "Index" && callArgs.Count == 1)
                {
                    target.Index = XppReconstructor.IdName(callArgs[0]);
                    target.IndexHint = call == "Hint";
                    continue;
                }

                // A field list is referenced by its local; the fields collected in it go to the clause now.
                if (call is "AggregationList" or "AggregationFieldVar" or "Group" or "Order" && callArgs.Count == 1
                    && XppReconstructor.Unwrap(callArgs[0]) is IdentifierExpression name && fieldLists.Remove(name.Identifier, out var collected))
                {
                    (call is "AggregationList" or "AggregationFieldVar" ? target.Fields
                        : call == "Group" ? target.GroupBy : target.OrderBy)
                        .AddRange(collected.Select(f => !f.Field.StartsWith(ValuePrefix, StringComparison.Ordinal)
                            ? FieldItem(call == "AggregationFieldVar" ? "AggregationList" : call!, f.Field, f.Code)
                            : f.Field));
                    // FieldItem formats each ordinary entry, with AggregationFieldVar treated as
                    // AggregationList. For example, a field added with code 119 becomes
                    // "sum(field)". Value entries keep their prefixed string, which holds the
                    // argument index.
                    continue;
                }

                if (call == "Join" && callArgs.Count == 3
                    && XppReconstructor.Unwrap(callArgs[0]) is PrimitiveExpression { Value: int joinKind }
                    && joinKind < JoinKinds.Length)
                {
                    // Replacing segments[real] sends later calls on the joined buffer, such as
                    // Where or field lists, to this new segment instead of the one it was joined
                    // to.
                    var joined = new SelectSegment { Buffer = real, Join = JoinKinds[joinKind] };
                    clause.Segments.Add(joined);
                    segments[real] = joined;
                    continue;
                }

                if (call == "UpdateField" && pendingUpdate != null && callArgs.Count == 1)
                {
                    // Pairs the field name with the index of the value captured by the preceding
                    // Where; clearing pendingUpdate stops the value from being used a second time.
                    clause.Settings.Add((XppReconstructor.IdName(callArgs[0]), args.Count));
                    args.Add(pendingUpdate);
                    pendingUpdate = null;
                    continue;
                }

                // && binds tighter than ||, so this accepts EndFind after a Find start or
                // UpdateAll after an UpdateStart, and nothing else.
                if (call == "EndFind" && startCall == "Find" || call == "UpdateAll" && startCall == "UpdateStart")
                {
                    Finish(used, new ExpressionStatement(Marker(clause, args)));
                    return;
                }

                // An inline select: the next statement reads the selected field off the buffer, either as a
                // member or through getFieldValue with the field's name.
                if (call == "DirFld" && startCall is "Dirs" or "Find" or "Search" && callArgs.Count == 1
                    && i + 1 < statements.Count)
                {
                    // First looks in the next statement for a member on the root buffer named like
                    // the selected field, ignoring case. If there is none, it looks for a
                    // getFieldValue call on the root buffer whose first argument is a string equal
                    // to that field name.
                    var via = statements[i + 1].Descendants.OfType<MemberReferenceExpression>()
                        .FirstOrDefault(m => BufferKey(m.Target) == root
                                          && string.Equals(m.MemberName, XppReconstructor.IdName(callArgs[0]),
                                                           StringComparison.OrdinalIgnoreCase))
                        ?? statements[i + 1].Descendants.OfType<InvocationExpression>()
                            .Where(c => c.Arguments.FirstOrDefault() is PrimitiveExpression { Value: string literal }
                                        && string.Equals(literal, XppReconstructor.IdName(callArgs[0]), StringComparison.OrdinalIgnoreCase))
                            .Select(c => c.Target)
                            .OfType<MemberReferenceExpression>()
                            .FirstOrDefault(m => m.MemberName.Equals("getFieldValue", StringComparison.OrdinalIgnoreCase)
                                              && BufferKey(m.Target) == root);
                    if (via != null)
                    {
                        // The clause becomes an expression; the statement that reads the field
                        // stays and reads from the marker instead of the buffer.
                        clause.Inline = true;
                        // An aggregating inline select drops `firstonly`.
                        if (clause.Segments.FirstOrDefault() is { } first
                            && first.Fields.Any(f => f.StartsWith("sum(", StringComparison.Ordinal)
                                                  || f.StartsWith("avg(", StringComparison.Ordinal)
                                                  || f.StartsWith("count(", StringComparison.Ordinal)
                                                  || f.StartsWith("minOf(", StringComparison.Ordinal)
                                                  || f.StartsWith("maxOf(", StringComparison.Ordinal)))
                            first.Keywords.Remove("firstonly");
                        // Ancestors run outward, so Last is the outermost enclosing block, which
                        // UseTableName searches for the buffer's declaration.
                        var topLevel = statements[start].Ancestors.OfType<BlockStatement>().Last();
                        // Only the buffer operand inside the next statement is replaced; every
                        // used statement still attached is removed on the following lines, instead
                        // of through Finish.
                        via.Target.ReplaceWith(Marker(clause, args));
                        foreach (var dead in used.Where(st => st.Parent != null))
                            dead.Remove();
                        // Must run after the marker is in place, because it counts the buffer's
                        // uses in the method against its uses inside the marker arguments.
                        UseTableName(topLevel, root, clause, args);
                        return;
                    }
                }

                // A Find or Search followed by DeleteAll becomes delete_from; the clause collected
                // so far supplies its table and where part.
                if (call == "DeleteAll" && startCall is "Find" or "Search")
                {
                    clause.Statement = "delete_from";
                    Finish(used, new ExpressionStatement(Marker(clause, args)));
                    return;
                }
                // Any other call on a clause buffer ends the attempt, and the statements stay as
                // they are.
                return;
            }

            if (statement is VariableDeclarationStatement { Variables: { Count: 1 } } declaration)
            {
                var variable = declaration.Variables.First();
                // A local initialized from a clause buffer becomes another name for that buffer's
                // segment key.
                if (variable.Initializer is { } initial && BufferKey(initial) is { } originOfSelection
                    && aliases.TryGetValue(originOfSelection, out var origin))
                {
                    aliases[variable.Name] = origin;
                    continue;
                }
                // A FieldList or SelectFieldList local starts an empty list; Add, AddField and
                // AddValue calls on it then fill it.
                var type = XppReconstructor.TypeName(declaration.Type);
                if (type is "FieldList" or "SelectFieldList")
                {
                    fieldLists[variable.Name] = new List<(string, int)>();
                    continue;
                }

                if (variable.Initializer is InvocationExpression { } creator
                    && XppReconstructor.IsStatic(creator, "PredefinedFunctions", "GetFieldQCollection"))
                {
                    // The list receives AddFieldQ entries until an OrderQ or GroupQ call consumes
                    // it.
                    lists[variable.Name] = new List<(string, string, int)>();
                    continue;
                }

                if (variable.Initializer is ObjectCreateExpression { Arguments.Count: 0 }
                    && i + 1 < statements.Count && RecordCall(statements[i + 1], out var reseat, out var joining, out _)
                    && reseat == variable.Name && joining == "Join")
                {
                    // A fresh buffer that is joined right away; the declaration contributes nothing on its own.
                    aliases[variable.Name] = variable.Name;
                    segments[variable.Name] = segment;
                    // The initializer is cleared and the statement is taken out of used, so the
                    // declaration itself stays in the code without its construction.
                    declaration.Variables.First().Initializer = null;
                    used.Remove(statement);
                    continue;
                }
                // Any other declaration between the start and the terminal call ends the attempt.
                return;
            }

            if (statement is ExpressionStatement { Expression: InvocationExpression discarded })
            {
                var callArgs = discarded.Arguments.ToList();

                // A value added to a field list is captured as an argument of the marker.
                if (discarded.Target is MemberReferenceExpression { MemberName: "AddValue" } value
                    && XppReconstructor.Unwrap(value.Target) is IdentifierExpression storage
                    && fieldLists.TryGetValue(storage.Identifier, out var collected) && callArgs.Count == 1)
                {
                    // The entry names the argument instead of a field; for example, with two
                    // arguments already captured, the entry is the prefix followed by "2", with
                    // code 0.
                    collected.Add((ValuePrefix + args.Count, 0));
                    args.Add(callArgs[0].Clone());
                    continue;
                }

                if (discarded.Target is MemberReferenceExpression { MemberName: "Add" or "AddField" } adding
                    && XppReconstructor.Unwrap(adding.Target) is IdentifierExpression list
                    && fieldLists.TryGetValue(list.Identifier, out var fields) && callArgs.Count == 2
                    && XppReconstructor.Unwrap(callArgs[1]) is PrimitiveExpression { Value: int code })
                {
                    // The integer second argument is the code that FieldItem later turns into an
                    // aggregate or an order direction.
                    fields.Add((XppReconstructor.IdName(callArgs[0]), code));
                    continue;
                }

                // Of the six arguments, this reads the list handle at position 0, the buffer at 1,
                // the field at 3 and the direction at 5; the other two are not read.
                if (XppReconstructor.IsStatic(discarded, "PredefinedFunctions", "AddFieldQ") && callArgs.Count == 6
                    && XppReconstructor.Unwrap(callArgs[0]) is IdentifierExpression handle
                    && lists.TryGetValue(handle.Identifier, out var entries)
                    && BufferKey(callArgs[1]) is { } listBuffer && aliases.TryGetValue(listBuffer, out var listOwner)
                    && XppReconstructor.Unwrap(callArgs[5]) is PrimitiveExpression { Value: int direction })
                {
                    entries.Add((listOwner, XppReconstructor.IdName(callArgs[3]), direction));
                    continue;
                }

                // Order and group lists name their fields with the table when the clause joins several.
                if ((XppReconstructor.IsStatic(discarded, "PredefinedFunctions", "OrderQ")
                     || XppReconstructor.IsStatic(discarded, "PredefinedFunctions", "GroupQ"))
                    && callArgs.Count == 1
                    && XppReconstructor.Unwrap(callArgs[0]) is IdentifierExpression ordering
                    && lists.Remove(ordering.Identifier, out var ordered))
                {
                    // Group lists ignore direction. Order entries with direction 1 get " desc".
                    var group = discarded.Target is MemberReferenceExpression { MemberName: "GroupQ" };
                    foreach (var entry in ordered)
                    {
                        // entry.Buffer is an alias target that AddFieldQ recorded, so it is always
                        // a key of segments.
                        var holder = segments[entry.Buffer];
                        // A clause with a single segment writes the bare field, for example "Field
                        // desc". Once joins exist, the field is qualified as "buffer.Field desc".
                        var column = ReferenceEquals(holder, segment) && clause.Segments.Count == 1
                            ? entry.Field
                            : entry.Buffer + "." + entry.Field;
                        (group ? holder.GroupBy : holder.OrderBy).Add(entry.Direction == 1 && !group ? column + " desc" : column);
                    }
                    continue;
                }

                if (XppReconstructor.IsStatic(discarded, "PredefinedFunctions", "Where") && callArgs.Count == 2
                    && BufferKey(callArgs[1]) is { } whereBuffer && aliases.TryGetValue(whereBuffer, out var whereOwner))
                {
                    // The parts stored in locals are substituted back, at most eight levels deep.
                    var condition = callArgs[0].Clone();
                    // Substitution is capped at eight rounds, so parts that refer to each other
                    // cannot expand forever.
                    var rounds = 0;
                    while (rounds < 8 && condition.DescendantsAndSelf.OfType<IdentifierExpression>()
                               .Any(id => parts.ContainsKey(id.Identifier)))
                    {
                        foreach (var reference in condition.DescendantsAndSelf.OfType<IdentifierExpression>()
                                     .Where(id => parts.ContainsKey(id.Identifier)).ToList())
                        {
                            // When the whole condition is a single part name, it has no parent to
                            // be replaced in, so the variable itself is swapped for a clone of the
                            // part.
                            if (reference == condition)
                                condition = parts[reference.Identifier].Clone();
                            else
                                reference.ReplaceWith(parts[reference.Identifier].Clone());
                        }
                        rounds++;
                    }
                    // Field references are rewritten against the clause's alias targets, and enum
                    // constants are named through scope.
                    var predicate = QueryExpression(condition, aliases, scope);
                    // In an update_recordset the expression right before UpdateField is the value assigned.
                    if (startCall == "UpdateStart" && i + 1 < statements.Count
                        && RecordCall(statements[i + 1], out _, out var nextCall, out _) && nextCall == "UpdateField")
                    {
                        pendingUpdate = predicate;
                        continue;
                    }
                    // A Where that is not an update value becomes the where index of the segment
                    // that owns its buffer.
                    segments[whereOwner].Where = args.Count;
                    args.Add(predicate);
                    continue;
                }
            }

            // A search ends in the loop that fetches the next record; it becomes a `while select`.
            if (startCall == "Search" && statement is WhileStatement loop
                && loop.Condition.Descendants.OfType<MemberReferenceExpression>().Any(m => m.MemberName == "NextRec"))
            {
                // The loop body is detached so it can become the body of the new while statement
                // whose condition is the marker.
                var body = loop.EmbeddedStatement.Detach();
                // Finish replaces the first used statement, and the loop itself is removed with
                // the other used statements.
                Finish(used, new WhileStatement(Marker(clause, args), body));
            }
            // Reached after the while select is built, or when a statement fits no pattern; either
            // way the attempt ends here.
            return;
        }
    }

    /// <summary>When <paramref name="buffer"/> is declared without initializer in <paramref name="method"/> and
    /// used nowhere outside the clause's arguments, the declaration is dropped and the table name stands
    /// in for the buffer in the clause.</summary>
    private static void UseTableName(BlockStatement method, string buffer, SelectClause clause,
        List<Expression> args)
    {
        // Only a single-variable declaration without an initializer can be dropped; one with an
        // initializer keeps the buffer.
        var declaration = method.Descendants.OfType<VariableDeclarationStatement>().FirstOrDefault(d =>
            d.Variables.Count == 1 && d.Variables.First().Name == buffer &&
            d.Variables.First().Initializer == null);
        // Subtracting the occurrences inside the marker arguments leaves the buffer's uses
        // elsewhere in the method. For example, 3 in total and 3 inside args leaves 0, so the
        // declaration goes; any positive remainder keeps it.
        if (declaration is null || method.Descendants.OfType<IdentifierExpression>().Count(i => i.Identifier == buffer)
            - args.Sum(a => a.DescendantsAndSelf.OfType<IdentifierExpression>().Count(i => i.Identifier == buffer)) > 0)
            return;
        declaration.Remove();
        // The declared type name of the buffer becomes the identifier used in the arguments and in
        // the segments.
        var table = XppReconstructor.TypeName(declaration.Type)!;
        // The list is copied first because renaming identifiers while enumerating the query could
        // disturb the enumeration.
        foreach (var reference in args.SelectMany(a => a.DescendantsAndSelf.OfType<IdentifierExpression>()).Where(i => i.Identifier == buffer).ToList())
            reference.Identifier = table;
        foreach (var original in clause.Segments.Where(s => s.Buffer == buffer).ToList())
        {
            var index = clause.Segments.IndexOf(original);
            // A new segment with the table as its buffer takes the same position, and every
            // setting and list of the old one is copied over, so the order of joins is kept.
            clause.Segments[index] = new SelectSegment
            {
                Buffer = table,
                Join = original.Join,
                Index = original.Index,
                IndexHint = original.IndexHint,
                Where = original.Where,
                CrossCompany = original.CrossCompany,
            }; clause.Segments[index].Keywords.AddRange(original.Keywords);
            clause.Segments[index].Fields.AddRange(original.Fields);
            clause.Segments[index].OrderBy.AddRange(original.OrderBy);
            clause.Segments[index].GroupBy.AddRange(original.GroupBy);
        }
    }

    /// <summary>
    /// AggregationList codes 119 to 123 wrap the field in sum, avg, count, minOf or maxOf, code 0
    /// keeps it plain, and any other code gives "aggregate" followed by the code. For Order and
    /// Group, code 0 adds " desc".
    /// </summary>
    private static string FieldItem(string list, string field, int code) => list switch
    {
        "AggregationList" => code switch
        {
            0 => field,
            119 => "sum(" + field + ")",
            120 => "avg(" + field + ")",
            121 => "count(" + field + ")",
            122 => "minOf(" + field + ")",
            123 => "maxOf(" + field + ")",
            _ => $"aggregate{code}({field})",
        },
        "Order" or "Group" => code == 0 ? field + " desc" : field,
        _ => $"aggregate{code}({field})",
    };

    /// <summary>Builds <c>__xpp_select(&lt;args...&gt;)</c>, carrying the clause as an annotation. The
    /// arguments are ordinary expressions, so they are printed like any other.</summary>
    private static InvocationExpression Marker(SelectClause clause, List<Expression> args)
    {
        // The arguments become ordinary children of the marker, while the annotation carries the
        // clause whose indices point into them.
        var marker = new InvocationExpression(new IdentifierExpression(XppReconstructor.SelectMarker), args);
        marker.AddAnnotation(clause);
        return marker;
    }

    /// <summary>
    /// The first used statement takes the replacement's place. The Parent check skips statements
    /// that were already detached or moved out of the block.
    /// </summary>
    private static void Finish(List<Statement> used, Statement replacement)
    {
        used[0].ReplaceWith(replacement);
        foreach (var statement in used.Skip(1).Where(s => s.Parent != null))
            statement.Remove();
    }

    private static InvocationExpression Like(Expression left, Expression right)
    {
        // Built as an invocation of "like" and tagged with LikeOperator.Instance, so it can be
        // told apart from a real call.
        var like = new InvocationExpression(new IdentifierExpression("like"), left, right);
        like.AddAnnotation(LikeOperator.Instance);
        return like;
    }

    /// <summary>Rebuilds a query node tree as expression text, with field references written against
    /// the buffers of the clause.</summary>
    private static Expression QueryExpression(Expression node, Dictionary<string, string> aliases, Scope scope)
    {
        // Works recursively: binary, not and field nodes are rebuilt, valueNode gives back its
        // constant, and anything else is cloned unchanged.
        node = XppReconstructor.Unwrap(node);
        if (node is InvocationExpression { Target: MemberReferenceExpression { MemberName: var constructor } } invocation
            && invocation.Arguments.ToList() is var arguments)
        {
            if (constructor == "newBinNode" && arguments.Count == 3
                && XppReconstructor.Unwrap(arguments[2]) is PrimitiveExpression { Value: int operatorCode })
            {
                var left = QueryExpression(arguments[0], aliases, scope);
                var right = QueryExpression(arguments[1], aliases, scope);
                // A constant compared with an enum column is written as the enum's member.
                right = Named(arguments[0], right, scope) ?? right;
                left = Named(arguments[1], left, scope) ?? left;
                // Operator codes 13 to 24 map to &&, ||, comparisons, like, + and -. Codes outside
                // the table become a call named queryOperator followed by the code.
                return operatorCode switch
                {
                    13 => new BinaryOperatorExpression(left, BinaryOperatorType.ConditionalAnd, right),
                    14 => new BinaryOperatorExpression(left, BinaryOperatorType.ConditionalOr, right),
                    16 => new BinaryOperatorExpression(left, BinaryOperatorType.LessThan, right),
                    17 => new BinaryOperatorExpression(left, BinaryOperatorType.LessThanOrEqual, right),
                    18 => new BinaryOperatorExpression(left, BinaryOperatorType.Equality, right),
                    19 => new BinaryOperatorExpression(left, BinaryOperatorType.InEquality, right),
                    20 => new BinaryOperatorExpression(left, BinaryOperatorType.GreaterThan, right),
                    21 => new BinaryOperatorExpression(left, BinaryOperatorType.GreaterThanOrEqual, right),
                    22 => Like(left, right),
                    23 => new BinaryOperatorExpression(left, BinaryOperatorType.Add, right),
                    24 => new BinaryOperatorExpression(left, BinaryOperatorType.Subtract, right),
                    _ => new InvocationExpression(new IdentifierExpression($"queryOperator{operatorCode}"), left, right),
                };
            }
            if (constructor == "newNotNode" && arguments.Count == 1)
                return new UnaryOperatorExpression(UnaryOperatorType.Not, QueryExpression(arguments[0], aliases, scope));
            // A buffer known to the clause is written under its alias target. Otherwise the
            // original buffer expression is cloned and used as is.
            if (constructor == "newFieldExpr" && arguments.Count == 2)
                return BufferKey(arguments[0]) is { } source && aliases.TryGetValue(source, out var owner)
                    ? new MemberReferenceExpression(new IdentifierExpression(owner), XppReconstructor.IdName(arguments[1]))
                    : new MemberReferenceExpression(XppReconstructor.Unwrap(arguments[0]).Clone(), XppReconstructor.IdName(arguments[1]));
        }
        // A valueNode wraps a constant operand; the operand itself is what the clause shows.
        if (node is ObjectCreateExpression { Arguments.Count: 1 } created
            && XppReconstructor.TypeName(created.Type) == "valueNode")
            return created.Arguments.First().Clone();
        // Any other node is cloned, so the result never shares nodes with the statements that are
        // about to be removed.
        return node.Clone();
    }

    /// <summary>The key a buffer expression resolves to: its local name, or its member name for a
    /// member rooted at <c>this</c>, a local or the extension host.</summary>
    private static string? BufferKey(Expression expression) =>
        XppReconstructor.Unwrap(expression) is IdentifierExpression local ? local.Identifier :
        XppReconstructor.Unwrap(expression) is MemberReferenceExpression { Target: { } target } member && RootedAtThis(target) ? member.MemberName : null;

    /// <summary>
    /// Recursive: a member access qualifies when its target does. An IdentifierExpression qualifies
    /// at once, so chains rooted at any local count.
    /// </summary>
    private static bool RootedAtThis(Expression expression)
    {
        var node = XppReconstructor.Unwrap(expression);
        return node is ThisReferenceExpression or BaseReferenceExpression or IdentifierExpression
            || node is MemberReferenceExpression { Target: { } target } && RootedAtThis(target)
            || node is InvocationExpression { Target: MemberReferenceExpression { MemberName: "__GetExtensionFromHost__" } or IdentifierExpression { Identifier: "__GetExtensionFromHost__" } };
    }

    /// <summary>
    /// Returns null unless value is an int constant and field is a two-argument newFieldExpr, or
    /// unless the index finds no enum for the column or no member for the number.
    /// </summary>
    private static Expression? Named(Expression field, Expression value, Scope scope)
    {
        if (XppReconstructor.Unwrap(value) is not PrimitiveExpression { Value: int number }
            || XppReconstructor.Unwrap(field) is not InvocationExpression { Target: MemberReferenceExpression { MemberName: "newFieldExpr" }, Arguments.Count: 2 } fieldExpression)
            return null;
        var column = XppReconstructor.Unwrap(fieldExpression.Arguments.Last());
        // A column written as Type.Field is looked up on that type; any other column form is
        // looked up on the declaring type from scope.
        var type = column is MemberReferenceExpression { Target: TypeReferenceExpression typeReference }
            ? XppReconstructor.TypeName(typeReference.Type)!
            : scope.Type;
        var enumType = scope.Enums.FieldEnum(type, XppReconstructor.IdName(column));
        var member = enumType is not null ? scope.Enums.Member(enumType, number) : null;
        return member is null ? null :
            new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(enumType!)), member);
    }

    /// <summary>
    /// Matches only an expression statement whose expression calls a method on a buffer expression
    /// that BufferKey resolves. On success it gives the buffer key, the method name and the
    /// invocation.
    /// </summary>
    private static bool RecordCall(Statement statement, out string? buffer, out string? call, out InvocationExpression? invocation)
    {
        // The outputs are cleared first, so every one of them is null whenever the method returns
        // false.
        buffer = call = null;
        invocation = null;
        if (statement is not ExpressionStatement { Expression: InvocationExpression { Target: MemberReferenceExpression member } callExpression }
            || BufferKey(member.Target) is not { } key)
            return false;
        buffer = key;
        call = member.MemberName;
        invocation = callExpression;
        return true;
    }
}
