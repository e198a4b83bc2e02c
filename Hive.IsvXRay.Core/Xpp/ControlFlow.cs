using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

// Making the control flow explicit: turn the decompiler's GOTOs back into the structured code they stand for.
internal static class ControlFlow
{
    public static void Run(BlockStatement body, IReadOnlyList<(int Offset, int Line)>? lines = null)
    {
        var changed = false;
        // Runs at most 50 passes, so rewrites that keep undoing each other cannot loop forever. It
        // stops at the first pass in which no rewrite reports a change.
        for (var pass = 0; pass < 50; pass++)
        {
            // The `||` short-circuits, so each pass applies only the first kind of rewrite that
            // succeeds. The order here is a priority: returns are sunk before gotos are removed,
            // and switches are tried last.
            changed = SinkReturns(body) || ReturnsIntoBranches(body) || RedundantGotos(body) || SkippingGotos(body) || OutOfLineBlocks(body) || IfGotoElse(body) || Switches(body, lines);
            // Jumps are tidied after every pass, whether or not anything changed, so the next pass
            // sees the cleaned tree.
            XppReconstructor.CleanJumps(body);
            if (!changed)
                break;
        }
        // Last, because it has to see the final code, after the passes above moved statements around.
        ElseAfterReturn(body, lines);
    }

    // `if (c) { ...; return; } else { rest }` as the last statement of its block is `if (c) { ...; return; } rest`: the else's statements move out
    // behind the `if`.
    private static void ElseAfterReturn(BlockStatement body, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        bool merged;
        do
        {
            merged = false;
            // The list is a snapshot, because the loop moves statements around in the tree it
            // walks.
            foreach (var test in body.Descendants.OfType<IfElseStatement>().ToList())
            {
                if (test.Parent is not BlockStatement parent || test.NextSibling != null)
                    continue; // the `if` is the last thing in its block
                if (test.TrueStatement is not BlockStatement then || test.FalseStatement is not BlockStatement otherwise)
                    continue;
                if (then.Statements.LastOrDefault() is not (ReturnStatement or ThrowStatement))
                    continue;
                // A name the else declares that the branch declares too would be declared twice in the enclosing block.
                if (Redeclares(otherwise, then))
                    continue;
                // Nor is the else moved where the lines say it was written apart from the branch.
                if (WrittenElse(then, otherwise, lines))
                    continue;
                // The else's statements are copied into a list first, because removing them
                // changes the collection being enumerated.
                foreach (var s in otherwise.Statements.ToList())
                {
                    s.Remove();
                    parent.Statements.Add(s); // the `if` is the last statement, so this lands right behind it
                }
                // Dropping the else leaves the `if`, whose branch ends in a return or throw,
                // followed by the former else statements in the parent block.
                test.FalseStatement = null;
                merged = true;
            }
        } while (merged);
    }

    // Whether the else's code starts after the branch's code has ended, with at least two lines in between.
    private static bool WrittenElse(BlockStatement then, BlockStatement otherwise, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        // With two or fewer entries, no gap of two lines can be shown, so the else is treated as
        // not written apart.
        if (lines == null || lines.Count <= 2)
            return false;
        List<ICSharpCode.Decompiler.Util.Interval>? Ranges(AstNode node) => node.DescendantsAndSelf.SelectMany(n => n.Annotations.OfType<ICSharpCode.Decompiler.IL.ILInstruction>()).SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).ToList();
        var thenRanges = Ranges(then);
        if (thenRanges is not { Count: > 0 })
            return false;
        var elseRanges = Ranges(otherwise);
        if (elseRanges is not { Count: > 0 })
            return false;
        var thenEnd = thenRanges.Max(r => r.End);
        var elseStart = elseRanges.Min(r => r.Start);
        // Example: the branch's code ends at 0x20 and the else's code starts at 0x40. Two entries
        // starting at 0x24 and 0x30, each with `End > 0`, count as two lines in between, so the
        // else is kept.
        return elseStart > thenEnd && lines.Count(l => l.Offset >= thenEnd && l.Offset < elseStart && l.Line > 0) >= 2;
    }

    // Sinking `return` statements into the jumps that lead to them.
    private static bool SinkReturns(BlockStatement body)
    {
        // A goto to the labels the method ends at is a plain `return`.
        var ends = VoidEnd(body);
        if (ends != null && ends.Count > 0)
        {
            // Taken as a list first, because each goto is replaced while the list is walked.
            var jumps = body.Descendants.OfType<GotoStatement>().Where(g => ends.Contains(g.Label ?? string.Empty)).ToList();
            foreach (var jump in jumps)
                jump.ReplaceWith(new ReturnStatement());
            // Returns after this rewrite alone, so that the next pass starts from the changed
            // tree.
            if (jumps.Count > 0)
                return true;
        }

        // The rest only applies when the body ends in `return temp;` and `temp` is a generated
        // variable.
        if (body.Statements.LastOrDefault() is not ReturnStatement { Expression: IdentifierExpression { Identifier: var returned } } ret
                || !IsReturnTemporary(body, returned))
            return false;
        var labels = new HashSet<string>(StringComparer.Ordinal);
        // Collects the labels stacked directly in front of that final return.
        for (var n = ret.PrevSibling; n is LabelStatement leading; n = n.PrevSibling)
            labels.Add(leading.Label ?? string.Empty);
        // A label whose only statement is a goto to one of these leads there too.
        bool extended;
        // Repeats until no label is added. Example: if `L2:` is in the set, then `L1: goto L2;`
        // adds `L1`, and on the next round `L0: goto L1;` adds `L0`.
        do
        {
            extended = false;
            foreach (var label in body.Descendants.OfType<LabelStatement>())
            {
                if (labels.Contains(label.Label ?? string.Empty) || label.NextSibling is not GotoStatement { Label: var target })
                    continue;
                if (labels.Contains(target ?? string.Empty))
                    extended |= labels.Add(label.Label ?? string.Empty);
            }
        } while (extended);
        var moved = false;
        foreach (var jump in body.Descendants.OfType<GotoStatement>().Where(g => labels.Contains(g.Label ?? string.Empty)).ToList())
        {
            // `temp = value; goto end;` is `return value;`.
            if (jump.PrevSibling is ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression assigned } assign } eval
                    && assigned.Identifier == returned)
            {
                // The assignment becomes `return value;` and the goto is dropped, so the variable
                // is no longer written on this path.
                eval.ReplaceWith(new ReturnStatement(assign.Right.Detach()));
                jump.Remove();
            }
            else
                jump.ReplaceWith(new ReturnStatement(new IdentifierExpression(returned)));
            // Any other goto to the end becomes `return temp;`, which keeps the value the variable
            // holds at that point.
            moved = true;
        }
        // An assignment to the variable directly in front of one of these labels falls into the
        // final return, so it is turned into a return too.
        foreach (var label in body.Descendants.OfType<LabelStatement>().Where(l => labels.Contains(l.Label ?? string.Empty)).ToList())
        {
            if (label.PrevSibling is not ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression assigned } assign })
                continue;
            if (assigned.Identifier != returned)
                continue;
            label.PrevSibling.ReplaceWith(new ReturnStatement(assign.Right.Detach()));
            moved = true;
        }
        return moved;
    }

    // Whether a top-level declaration of the moved block shares a name (compared case-insensitively) with a declaration anywhere in the other one.
    private static bool Redeclares(BlockStatement moved, BlockStatement other)
    {
        var names = other.Descendants.OfType<VariableDeclarationStatement>().SelectMany(d => d.Variables).Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return moved.Statements.OfType<VariableDeclarationStatement>().SelectMany(d => d.Variables).Any(v => names.Contains(v.Name));
    }

    // Whether the name is a generated variable declared in the body.
    private static bool IsReturnTemporary(BlockStatement body, string name)
        => body.Descendants.OfType<VariableDeclarationStatement>().SelectMany(d => d.Variables)
               .Any(v => v.Name == name && XppReconstructor.IsGenerated(v));

    // The labels a method ends at: those that close the body, in front of a final `return;` if there is one.
    private static HashSet<string>? VoidEnd(BlockStatement body)
    {
        var ends = new HashSet<string>(StringComparer.Ordinal);
        // A trailing `return;` is stepped over, so labels just in front of it still count as the
        // end.
        var node = body.Statements.LastOrDefault() is ReturnStatement { Expression: null } ret ? ret.PrevSibling : body.Statements.LastOrDefault();
        while (node is LabelStatement label)
        {
            ends.Add(label.Label ?? string.Empty);
            node = node.PrevSibling;
        }
        // This is never null. An empty set means the method does not end at a label.
        return ends;
    }

    // `if (c) { ...; v = a; } else { ...; v = b; } return v;` is `if (c) { ...; return a; } else { ...; return b; }`.
    private static bool ReturnsIntoBranches(BlockStatement body)
    {
        var changed = false;
        foreach (var ret in body.Descendants.OfType<ReturnStatement>().ToList())
        {
            if (ret.Expression is not IdentifierExpression { Identifier: var variable })
                continue;
            // Only an `if` that has an else qualifies, so both paths reach the assignment. The
            // variable must be generated, so removing the return drops no user-written code.
            if (ret.PrevSibling is not IfElseStatement { FalseStatement: not null } test || !IsReturnTemporary(body, variable) || !EndsAssigning(test, variable))
                continue;
            // EndsAssigning has already checked every path, so each path ends in an assignment or
            // a jump. Jumps are left as they are.
            ReturnAtEnds(test, variable);
            ret.Remove();
            changed = true;
        }
        return changed;
    }

    // Whether every path through `statement` ends in an assignment to the variable, or leaves the code by a jump.
    private static bool EndsAssigning(Statement? statement, string variable) => statement switch
    {
        BlockStatement block => block.Statements.LastOrDefault() is { } last && EndsAssigning(last, variable),
        IfElseStatement { FalseStatement: not null } sub => EndsAssigning(sub.TrueStatement, variable) && EndsAssigning(sub.FalseStatement, variable),
        ExpressionStatement { Expression: AssignmentExpression { Operator: AssignmentOperatorType.Assign, Left: IdentifierExpression id } } => id.Identifier == variable,
        ReturnStatement or ThrowStatement or GotoStatement or ContinueStatement => true,
        _ => false,
    };

    // Turns the assignments that end each path into returns of the assigned value.
    private static void ReturnAtEnds(Statement statement, string variable)
    {
        switch (statement)
        {
            case BlockStatement block:
                // `Last()` cannot fail here: EndsAssigning rejects a block with no statements.
                ReturnAtEnds(block.Statements.Last(), variable);
                break;
            case IfElseStatement { FalseStatement: not null } sub:
                ReturnAtEnds(sub.TrueStatement, variable);
                ReturnAtEnds(sub.FalseStatement!, variable);
                break;
            case ExpressionStatement { Expression: AssignmentExpression assign } eval:
                eval.ReplaceWith(new ReturnStatement(assign.Right.Detach()));
                break;
        }
    }

    // `goto A` where the code falls into `A:` anyway says nothing and goes.
    private static bool RedundantGotos(BlockStatement body)
    {
        var changed = false;
        foreach (var jump in body.Descendants.OfType<GotoStatement>().ToList())
        {
            // Only removed when falling through from the goto lands exactly on its label. Removing
            // it then changes nothing about what runs.
            if (FallthroughTarget(jump) is LabelStatement label && label.Label == jump.Label)
            {
                jump.Remove();
                changed = true;
            }
        }
        return changed;
    }

    // What runs next if `statement` comes to its end: the next statement, or - when there is none - what follows the enclosing `if` or block.
    // Anything else around a block (a loop, a switch, a try) ends the search.
    private static AstNode? FallthroughTarget(Statement statement)
    {
        for (AstNode node = statement; ; )
        {
            if (node.NextSibling != null)
                return node.NextSibling;
            var parent = node.Parent;
            // The end of an `if` branch continues after the `if`. The end of a nested block
            // continues after that block.
            if (parent is BlockStatement { Parent: IfElseStatement or BlockStatement } block)
                node = block.Parent as IfElseStatement ?? (AstNode)block;
            else if (parent is IfElseStatement enclosing)
                node = enclosing;
            else
                return null;
        }
    }

    // `if (c) goto skip; ...; skip:` is `if (!c) { ... }`.
    private static bool SkippingGotos(BlockStatement body)
    {
        foreach (var block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
            var statements = block.Statements.ToList();
            for (var i = 0; i < statements.Count; i++)
            {
                if (statements[i] is not IfElseStatement { FalseStatement: null } test)
                    continue;
                var branch = Single(test.TrueStatement);
                if (branch is not GotoStatement { Label: var label })
                    continue;
                // The label has to come later in the same block. A jump backwards is not a skip.
                var target = statements.FindIndex(i + 1, s => s is LabelStatement l && l.Label == label);
                // The label may also be what runs after the whole block. In that case everything
                // to the block's end is skipped.
                if (target < 0 && statements.Count > 0 && FallthroughTarget(statements[^1]) is LabelStatement at && at.Label == label)
                    target = statements.Count;
                if (target < 0)
                    continue;
                if (statements.Skip(i + 1).Take(target - i - 1).Any(s => s.DescendantsAndSelf.OfType<LabelStatement>().Any()))
                    continue; // something lands among them: reached by a goto, so they have to stay where they are
                var then = new BlockStatement();
                foreach (var s in statements.Skip(i + 1).Take(target - i - 1))
                    then.Statements.Add(s.Detach());
                // The skipped statements become the body of an `if` that runs them when the
                // original condition is false.
                test.ReplaceWith(new IfElseStatement(Negate(test.Condition.Detach()), then));
                // Stops after one rewrite, because `statements` no longer matches the block.
                return true;
            }
        }
        return false;
    }

    // Code behind a label that only one goto reaches, and that nothing falls into, is moved to where that goto is.
    private static bool OutOfLineBlocks(BlockStatement body)
    {
        // Gotos are counted per label before anything moves. This stays valid because the method
        // returns after its first move.
        var jumps = body.Descendants.OfType<GotoStatement>().GroupBy(g => g.Label).ToDictionary(g => g.Key ?? string.Empty, g => g.ToList());
        foreach (var label in body.Descendants.OfType<LabelStatement>().ToList())
        {
            if (!jumps.TryGetValue(label.Label ?? string.Empty, out var incoming) || incoming.Count != 1)
                continue;
            // The statement in front of the label never falls through, so the single goto is the
            // only way to reach the label.
            if (label.PrevSibling is not (GotoStatement or ReturnStatement or ThrowStatement or ContinueStatement or BreakStatement))
                continue;
            var segment = new List<Statement>();
            var next = label.NextSibling as Statement;
            // The segment runs up to the next label or the end of the block.
            for (; next != null && next is not LabelStatement; next = next.NextSibling as Statement)
                segment.Add(next);
            var ends = segment.LastOrDefault() is ReturnStatement or ThrowStatement;
            var selfContained = ends && !segment.Any(s => s.DescendantsAndSelf.Any(d => d is BreakStatement or ContinueStatement or GotoStatement));
            // The goto sits inside a loop or try that the label's block encloses.
            if (incoming[0].Ancestors.Contains(label.Parent) && IsInside(incoming[0], label))
            {
                // The jump comes from inside a loop or try: only code that ends there and jumps nowhere else may be moved in.
                if (!selfContained)
                    continue;
                // A declaration with a value cannot be hoisted without moving when that value is
                // computed.
                if (segment.OfType<VariableDeclarationStatement>().Any(d => d.Variables.Any(v => v.Initializer != null)))
                    continue;
                // Declarations without a value go to the front of the body, so what follows them can still see them.
                foreach (var declaration in segment.OfType<VariableDeclarationStatement>().ToList())
                {
                    segment.Remove(declaration);
                    declaration.Remove();
                    // Each hoisted declaration is put in front of the current first statement, so
                    // they end up in reverse order at the top.
                    body.Statements.InsertBefore(body.Statements.First(), declaration);
                }
            }
            // A segment can be moved if it ends by leaving, or if it is the last code of the
            // method body, where running off the end is the method's end.
            var inline = segment.LastOrDefault() is GotoStatement or ReturnStatement or ThrowStatement or ContinueStatement or BreakStatement
                || segment.Count > 0 && label.Parent == body && segment[^1].NextSibling == null;
            if (!inline && next is LabelStatement following && segment.Count > 0)
            {
                // The code fell through into the next label: keep going there from its new place.
                segment.Add(new GotoStatement(following.Label));
                inline = true;
            }
            // Segments longer than 60 statements stay where they are. A segment that contains its
            // own goto cannot be moved into itself.
            if (inline && segment.Count <= 60 && !segment.Any(s => s.Descendants.Contains(incoming[0])))
            {
                var jump = incoming[0];
                // A goto that is the bare branch of an `if` is wrapped in a block, so statements
                // can be inserted in front of it.
                if (jump.Parent is not BlockStatement frame)
                {
                    frame = new BlockStatement();
                    jump.ReplaceWith(frame);
                    frame.Statements.Add(jump);
                }
                foreach (var s in segment)
                {
                    s.Remove();
                    // Each statement is placed in front of the goto, which keeps the segment's
                    // order. The goto and the label are then dropped.
                    frame.Statements.InsertBefore(jump, s);
                }
                jump.Remove();
                label.Remove();
                return true;
            }
        }
        // Only tried when no out-of-line block could be moved.
        return SegmentsIntoBranches(body, jumps);
    }

    // A labelled run of code that is reached only from inside an `if` branch ending in a jump, and that itself ends by jumping to what follows
    // that `if`, belongs at the end of the branch.
    private static bool SegmentsIntoBranches(BlockStatement body, Dictionary<string, List<GotoStatement>> jumps)
    {
        foreach (var label in body.Descendants.OfType<LabelStatement>().ToList())
        {
            if (!jumps.TryGetValue(label.Label ?? string.Empty, out var incoming) || label.Parent is not BlockStatement block)
                continue;
            if (label.PrevSibling is not (GotoStatement or ReturnStatement or ThrowStatement))
                continue;
            // Looks for the one `if` without an else, in the same block, that contains every goto
            // to this label.
            var test = block.Statements.FirstOrDefault(s => s is IfElseStatement { FalseStatement: null } && incoming.All(g => s.Descendants.Contains(g)));
            if (test is not IfElseStatement placed || placed.TrueStatement is not BlockStatement branch)
                continue;
            if (placed.StartLocation > label.StartLocation)
                continue; // a backwards jump: the label is a loop's
            // The branch must end in a jump. Otherwise code appended to it would also run on the
            // branch's normal path.
            if (CompletesNormally(branch.Statements.ToList()))
                continue;
            // A jump out of a loop, try or switch inside the branch is not the branch's own.
            if (incoming.Any(g => g.Ancestors.TakeWhile(a => a != branch).Any(a => a is WhileStatement or DoWhileStatement or ForStatement or ForeachStatement or TryCatchStatement or SwitchStatement)))
                continue;
            var tail = new List<Statement>();
            for (var n = label.NextSibling as Statement; n != null && n is not LabelStatement; n = n.NextSibling as Statement)
                tail.Add(n);
            // The tail must end by jumping to exactly what follows the `if`. Inside the branch,
            // that jump is then the same as falling out of it.
            if (tail.LastOrDefault() is not GotoStatement jump || FallthroughTarget(placed) is not LabelStatement after || after.Label != jump.Label)
                continue;
            // The label moves into the branch along with the code, so the gotos to it still have a
            // target.
            branch.Statements.Add(label.Detach());
            foreach (var s in tail.Take(tail.Count - 1))
            {
                s.Remove();
                branch.Statements.Add(s);
            }
            // The final goto is dropped, because the end of the branch now falls through to the
            // same place.
            tail[^1].Remove();
            return true;
        }
        return false;
    }

    private static bool IsInside(GotoStatement jump, LabelStatement label)
        => jump.Ancestors.TakeWhile(a => a != label.Parent).Any(a => a is WhileStatement or DoWhileStatement or ForStatement or ForeachStatement or TryCatchStatement);

    // `if (c1) { if (c2) { a; goto end; } } b; end:` is `if (c1 && c2) { a } else { b }`.
    private static bool IfGotoElse(BlockStatement body)
    {
        foreach (var block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
            var statements = block.Statements.ToList();
            for (var i = 0; i < statements.Count; i++)
            {
                if (statements[i] is not IfElseStatement { FalseStatement: null } test)
                    continue;
                var chain = new List<Expression> { test.Condition };
                var deepest = test;
                // Follows `if`s nested one inside another, each as the only statement of its
                // branch, and collects their conditions.
                while (deepest.TrueStatement is BlockStatement { Statements.Count: 1 } arm && arm.Statements.First() is IfElseStatement { FalseStatement: null } nested)
                {
                    deepest = nested;
                    chain.Add(nested.Condition);
                }
                if (deepest.TrueStatement is not BlockStatement branch
                    || branch.Statements.LastOrDefault() is not GotoStatement jump)
                    continue;
                var exit = statements.FindIndex(i + 1, s => s is LabelStatement l && l.Label == jump.Label);
                // The label must exist later in this block, and there must be at least one
                // statement between the `if` and the label to become the else.
                if (exit <= i + 1)
                    continue; // nothing in between, or no such label behind it in this block
                if (statements.Skip(i + 1).Take(exit - i - 1).Any(s => s.DescendantsAndSelf.OfType<LabelStatement>().Any()))
                    continue; // something in between is reached by a goto as well
                jump.Remove();
                // The conditions are folded left: `[c1, c2, c3]` becomes `(c1 && c2) && c3`.
                var condition = chain.Select(c => c.Detach()).Aggregate((a, b) => new BinaryOperatorExpression(a, BinaryOperatorType.ConditionalAnd, b));
                var otherwise = new BlockStatement();
                foreach (var s in statements.Skip(i + 1).Take(exit - i - 1))
                {
                    s.Remove();
                    otherwise.Statements.Add(s);
                }
                test.ReplaceWith(new IfElseStatement(condition, branch.Detach(), otherwise));
                return true;
            }
        }
        return false;
    }

    // A chain of `if`s comparing one value against constants is a `switch`.
    private static bool Switches(BlockStatement body, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        foreach (var block in body.DescendantsAndSelf.OfType<BlockStatement>().ToList())
        {
            var list = block.Statements.ToList();
            for (var start = 0; start < list.Count; start++)
            {
                // The subject is taken from the leftmost comparison of the first `if`. TrySwitch
                // then checks that the rest of the chain uses the same subject.
                if (list[start] is IfElseStatement first && Comparison(Leftmost(first.Condition), null, out var subject, out _, out _) && TrySwitch(list, start, subject, lines))
                    return true;
            }
        }
        return false;
    }

    // Lays the chain that starts at `statements[start]` out as a switch on `subject`, if it reads as one.
    private static bool TrySwitch(List<Statement> statements, int start, Expression subject, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        // The chain's one exit label, if it has jumps: the chain runs up to it.
        var exits = statements[start].Descendants.OfType<GotoStatement>().Select(g => g.Label).Distinct().ToList();
        var at = start + 1;
        string? exit = null;
        if (exits.Count > 0)
        {
            if (exits.Count > 1)
                return false;
            exit = exits[0];
            // The chain ends at the exit label, which must come later in the block.
            at = statements.FindIndex(start + 1, s => s is LabelStatement label && label.Label == exit);
            if (at < 0 && FallthroughTarget(statements[^1]) is LabelStatement falls && falls.Label == exit)
                at = statements.Count; // the label follows the block: the chain runs to its end
            if (at < 0 || statements.Skip(start + 1).Take(at - start - 1).Any(s => s.DescendantsAndSelf.OfType<LabelStatement>().Any()))
                return false; // something in between is reached by a goto of its own
        }

        // A generated variable holding the value switched on, declared just in front of the chain.
        VariableDeclarationStatement? temporary = null;
        // The variable only counts if it has the SwitchSubject annotation and is the subject
        // itself.
        if (start > 0 && statements[start - 1] is VariableDeclarationStatement { Variables.Count: 1 } declared
            && declared.Annotation<SwitchSubject>() != null && subject is IdentifierExpression ident && declared.Variables.First().Name == ident.Identifier)
            temporary = declared;
        var cases = new List<(Expression Value, List<Statement> Body)>();
        var tests = new List<IfElseStatement>();
        // A null result means more than 64 values were compared, and the chain is left alone.
        var rest = Dispatch(statements.Skip(start).Take(at - start).ToList(), subject, cases, tests);
        if (rest == null)
            return false;
        // Without such a variable, a chain that has only one body or only one value is no switch, unless a single test compares on several lines.
        bool reject;
        // Example without a temporary: `if (x == 1) a; else if (x == 2) a;` has only one body, and
        // is rejected unless it is one test whose comparisons stand on two or more lines.
        if (temporary != null)
            reject = cases.Count == 0;
        else if (cases.Select(c => (object)c.Body).Distinct(ReferenceEqualityComparer.Instance).Count() < 2 || cases.Select(c => c.Value.ToString()).Distinct().Count() < 2)
            reject = tests.Count == 1 && cases.Count > 1 ? ComparisonLines(tests[0], lines) <= 1 : true;
        else
            reject = false;
        if (reject)
            return false;
        // Tests that read as separate `if`s in the lines are not merged into a switch.
        if (temporary == null && InterleavedBodies(tests, lines))
            return false;
        // Without an exit label, when exactly one of the bodies runs on, the rest of the block is what it runs on into: the chain takes all of it.
        if (exit == null && at < statements.Count
            && !statements.Skip(at).Any(s => s.DescendantsAndSelf.OfType<LabelStatement>().Any())
            && cases.Select(c => c.Body).Append(rest).Count(CompletesNormally) == 1)
        {
            // Dispatch runs again over everything up to the block's end, so the running-on body
            // takes in that code.
            at = statements.Count;
            cases.Clear();
            rest = Dispatch(statements.Skip(start).ToList(), subject, cases, new List<IfElseStatement>());
        }

        // One section per distinct body; a value compared against a second time is already taken by the first comparison.
        var sections = new List<(List<Expression> Values, List<Statement> Body)>();
        foreach (var (value, caseBody) in cases)
        {
            // Values are compared by their printed text. A repeated value can never be reached
            // after its first comparison.
            if (sections.Any(g => g.Values.Any(v => v.ToString() == value.ToString())))
                continue;
            var trimmed = Trim(caseBody, exit);
            // Bodies are grouped by reference. Dispatch gives every value of one `||` or `&&` test
            // the same statement list, so those values share a section.
            var same = sections.FindIndex(g => g.Body.Count == trimmed.Count && g.Body.Zip(trimmed).All(p => ReferenceEquals(p.First, p.Second)));
            if (same >= 0)
                sections[same].Values.Add(value);
            else
                sections.Add((new List<Expression> { value }, trimmed));
        }
        var fallback = Trim(rest!, exit);
        // A `break` that leaves an enclosing loop would leave the switch instead.
        if (sections.Append((Values: new List<Expression>(), Body: fallback)).Any(g => g.Body.Any(BreaksOutOfLoop)))
            return false;

        // The subject is cloned, because the original is still part of the `if` that is about to
        // be replaced.
        var switchStatement = new SwitchStatement { Expression = subject.Clone() };
        foreach (var (values, sectionBody) in sections)
        {
            var section = new SwitchSection();
            foreach (var value in values)
                section.CaseLabels.Add(new CaseLabel(value.Clone()));
            AddBody(section, sectionBody, exit);
            switchStatement.SwitchSections.Add(section);
        }
        if (fallback.Count > 0)
        {
            var section = new SwitchSection();
            // A case label with no value is the `default` section.
            section.CaseLabels.Add(new CaseLabel());
            AddBody(section, fallback, exit);
            switchStatement.SwitchSections.Add(section);
        }
        // The first statement of the chain becomes the switch. Everything after it up to `at` is
        // removed, including the exit label.
        statements[start].ReplaceWith(switchStatement);
        foreach (var statement in statements.Skip(start + 1).Take(at - start - 1))
            statement.Remove();
        // The temporary goes again where it is used once or holds a pure expression.
        if (temporary != null)
        {
            var name = temporary.Variables.First().Name;
            var initial = temporary.Variables.First().Initializer;
            var uses = temporary.Parent!.Descendants.OfType<IdentifierExpression>().Where(i => i.Identifier == name).ToList();
            // The temporary is inlined only if it is read once or its value has no side effects,
            // so evaluating it again changes nothing.
            if (uses.Count == 1 || XppReconstructor.IsPure(initial))
            {
                foreach (var use in uses)
                    use.ReplaceWith(initial.Clone());
                temporary.Remove();
            }
        }
        return true;
    }

    // Whether the tests stand on ascending lines with other lines between each two of them: separate `if`s written one after the other, not a switch.
    private static bool InterleavedBodies(List<IfElseStatement> tests, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        if (lines == null || lines.Count <= 1 || tests.Count < 2)
            return false;
        var placed = new List<(int Offset, int Line)>();
        foreach (var test in tests)
        {
            var starts = test.Annotations.Concat(test.Condition.Annotations).OfType<ICSharpCode.Decompiler.IL.ILInstruction>()
                .SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).Select(r => r.Start).ToList();
            if (starts.Count == 0)
                return false;
            var first = starts.Min();
            // Takes the last entry whose start is at or before the offset, which relies on the
            // entries being ordered by start.
            var line = lines.LastOrDefault(l => l.Offset <= first);
            if (line.Line <= 0)
                return false;
            placed.Add((first, line.Line));
        }
        placed = placed.OrderBy(p => p.Offset).ToList();
        // Example: tests at offsets 0x10 and 0x40 on lines 5 and 9 are interleaved if some entry
        // starts between the two offsets with a line between 5 and 9.
        return placed.Zip(placed.Skip(1)).All(pair => pair.First.Line < pair.Second.Line
            && lines.Any(l => l.Offset > pair.First.Offset && l.Offset < pair.Second.Offset && l.Line > pair.First.Line && l.Line < pair.Second.Line));
    }

    // On how many distinct lines the comparisons of a test's condition stand.
    private static int ComparisonLines(IfElseStatement test, IReadOnlyList<(int Offset, int Line)>? lines)
    {
        if (lines == null || lines.Count <= 1)
            return 0;
        // Only the right-hand side of each `==` or `!=` is located. A side without ranges is
        // dropped through -1, and so is a line of 0.
        return test.Condition.DescendantsAndSelf.OfType<BinaryOperatorExpression>()
            .Where(b => b.Operator is BinaryOperatorType.Equality or BinaryOperatorType.InEquality)
            .Select(b => b.Right.DescendantsAndSelf.SelectMany(n => n.Annotations.OfType<ICSharpCode.Decompiler.IL.ILInstruction>())
                .SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty).Select(r => r.Start).DefaultIfEmpty(-1).Min())
            .Where(start => start >= 0)
            .Select(start => lines.LastOrDefault(l => l.Offset <= start).Line)
            .Where(line => line > 0)
            .Distinct()
            .Count();
    }

    // Walks a chain of comparisons against the subject and records a (value, body) pair for each value compared against.
    // Returns the statements that are left once the comparisons end, or null if there were too many of them.
    private static List<Statement>? Dispatch(List<Statement> list, Expression subject, List<(Expression Value, List<Statement> Body)> cases, List<IfElseStatement> tests)
    {
        while (true)
        {
            if (list.Count == 0)
                return list;
            if (list[0] is not IfElseStatement test)
                return list;
            var after = list.Skip(1);
            // `if (x == c && more) { ... }`: the case of `c` tests the rest of the condition as an `if` of its own.
            if (test.FalseStatement == null && test.Condition is BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalAnd } conjunction
                && Labels(conjunction.Left, subject) is { } taken)
            {
                // The remaining condition is wrapped in an `if` of its own, built from clones,
                // because the original test stays in the tree until the switch replaces it.
                var guarded = new List<Statement> { new IfElseStatement(conjunction.Right.Clone(), test.TrueStatement.Clone()) };
                guarded.AddRange(after);
                tests.Add(test);
                cases.AddRange(taken.Select(v => (v, guarded)));
                list = after.ToList();
                continue;
            }
            // `if (x != a && x != b) { ... } else { ... }`: `a` and `b` take the else, the chain goes on in the branch.
            if (test.Condition is BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalAnd } && Labels(test.Condition, subject, equal: false) is { } excluded)
            {
                var matched = new List<Statement>();
                // An `&&` of inequalities without an else leaves the excluded values with only
                // what follows the test.
                matched.AddRange(test.FalseStatement == null ? new List<Statement>() : Statements(test.FalseStatement));
                matched.AddRange(after);
                tests.Add(test);
                cases.AddRange(excluded.Select(v => (v, matched)));
                list = Statements(test.TrueStatement).Concat(after).ToList();
                continue;
            }
            // `if (x == a || x == b) { ... } else { ... }`: `a` and `b` share the branch, the chain goes on in the else.
            if (test.Condition is BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalOr } && Labels(test.Condition, subject) is { } all)
            {
                var shared = new List<Statement>();
                shared.AddRange(Statements(test.TrueStatement));
                shared.AddRange(after);
                tests.Add(test);
                cases.AddRange(all.Select(v => (v, shared)));
                list = (test.FalseStatement == null ? new List<Statement>() : Statements(test.FalseStatement)).Concat(after).ToList();
                continue;
            }
            if (!Comparison(test.Condition, subject, out _, out var value, out var equal))
                return list;
            tests.Add(test);
            var body = Statements(test.TrueStatement);
            var miss = test.FalseStatement == null ? new List<Statement>() : Statements(test.FalseStatement);
            // For `==`, the value takes the branch and the chain goes on in the else. For `!=`, it
            // is the other way round. Either way, the statements after the test are appended.
            cases.Add((value, (equal ? body : miss).Concat(after).ToList()));
            list = (equal ? miss : body).Concat(after).ToList();
            // Beyond 64 cases the whole chain is given up.
            if (cases.Count > 64)
                return null; // a decompiled switch never comes anywhere near this
        }
    }

    // The constants a condition compares the subject against: `x == a || x == b` when `equal`, `x != a && x != b` otherwise.
    private static List<Expression>? Labels(Expression condition, Expression subject, bool equal = true)
    {
        // Both sides must reduce to comparisons of the subject, or the whole condition is
        // rejected.
        if (condition is BinaryOperatorExpression combined && combined.Operator == (equal ? BinaryOperatorType.ConditionalOr : BinaryOperatorType.ConditionalAnd))
        {
            if (Labels(combined.Left, subject, equal) is not { } left || Labels(combined.Right, subject, equal) is not { } right)
                return null;
            return [.. left, .. right];
        }
        if (!Comparison(condition, subject, out _, out var value, out var compared) || compared != equal)
            return null;
        return [value];
    }

    // The leftmost operand of a chain of `&&` and `||`.
    private static Expression Leftmost(Expression condition)
        => condition is BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalOr or BinaryOperatorType.ConditionalAnd } combined
            ? Leftmost(combined.Left)
            : condition;

    // Whether the condition is `==` or `!=` between a subject and a constant, either way round, and the subject reads as `expected` when given.
    private static bool Comparison(Expression condition, Expression? expected, out Expression subject, out Expression value, out bool equal)
    {
        // The out values are assigned up front, because they must be set on every return.
        subject = null!;
        value = null!;
        equal = false;
        if (condition is not BinaryOperatorExpression { Operator: var comparison } binary
            || comparison is not (BinaryOperatorType.Equality or BinaryOperatorType.InEquality))
            return false;
        equal = comparison == BinaryOperatorType.Equality;
        // Tries `subject op constant` first, then `constant op subject`.
        foreach (var (side, other) in new[] { (binary.Left, binary.Right), (binary.Right, binary.Left) })
            if (IsSubject(side) && IsConstant(other) && (expected == null || side.ToString() == expected.ToString()))
            {
                subject = side;
                value = other;
                return true;
            }
        return false;
    }

    // A variable, or a chain of member reads on one or on `this`.
    private static bool IsSubject(Expression e)
        => e is IdentifierExpression
           || e is MemberReferenceExpression { Target: not TypeReferenceExpression } member && (IsSubject(member.Target) || member.Target is ThisReferenceExpression);

    // A literal, `null`, a static or constant field, a static property, a member of a type, an X++ element id (`tableNum(...)` and the like)
    // or a negated literal.
    private static bool IsConstant(Expression e)
        => e is PrimitiveExpression or NullReferenceExpression
           || e is IdentifierExpression id && id.GetSymbol() is ICSharpCode.Decompiler.TypeSystem.IField { IsStatic: true } or ICSharpCode.Decompiler.TypeSystem.IField { IsConst: true } or ICSharpCode.Decompiler.TypeSystem.IProperty { IsStatic: true }
           || e is MemberReferenceExpression { Target: TypeReferenceExpression }
           || e is InvocationExpression { Target: IdentifierExpression { Identifier: "tableNum" or "classNum" or "fieldNum" or "enumNum" } }
           || e is UnaryOperatorExpression { Operator: UnaryOperatorType.Minus, Expression: PrimitiveExpression };

    private static List<Statement> Statements(Statement statement)
        => statement is BlockStatement block ? block.Statements.ToList() : [statement];

    private static Statement Single(Statement statement)
        => statement is BlockStatement { Statements.Count: 1 } block ? block.Statements.First() : statement;

    private static bool CompletesNormally(List<Statement> statements)
        => statements.LastOrDefault() is not (ReturnStatement or ThrowStatement or ContinueStatement or GotoStatement or BreakStatement);

    // A case's body: up to the jump to the exit, or up to and including the first statement that leaves it.
    private static List<Statement> Trim(List<Statement> statements, string? exit)
    {
        var trimmed = new List<Statement>();
        foreach (var statement in statements)
        {
            // A jump to the exit ends the body and is left out. Any other goto is kept, and it
            // also ends the body.
            if (statement is GotoStatement goTo && goTo.Label == exit)
                break;
            trimmed.Add(statement);
            if (statement is ReturnStatement or ThrowStatement or ContinueStatement or GotoStatement)
                break;
        }
        return trimmed;
    }

    // Copies the body into the section: jumps to the exit become `break`, unless a loop or switch of their own would take that `break`, and a body that does not end in a jump gets one.
    private static void AddBody(SwitchSection section, List<Statement> statements, string? exit)
    {
        foreach (var statement in statements)
        {
            // Cloned, because the statements are taken from the original `if`s, which are still in
            // the tree at this point.
            var body = statement.Clone();
            foreach (var goTo in body.DescendantsAndSelf.OfType<GotoStatement>().Where(g => g.Label == exit && !g.Ancestors.Any(a => a is WhileStatement or DoWhileStatement or ForStatement or ForeachStatement or SwitchStatement)).ToList())
                goTo.ReplaceWith(new BreakStatement());
            section.Statements.Add(body);
        }
        // Checks the untranslated last statement. A trailing jump to the exit was already cut by
        // Trim, so those bodies get a `break` here.
        if (statements.LastOrDefault() is not (ReturnStatement or ThrowStatement or ContinueStatement or GotoStatement))
            section.Statements.Add(new BreakStatement());
    }

    // Whether the statement holds a `break` that is not inside a loop or switch of its own.
    private static bool BreaksOutOfLoop(Statement statement)
        => statement.DescendantsAndSelf.OfType<BreakStatement>().Any(b => !b.Ancestors.TakeWhile(a => a != statement).Any(a => a is WhileStatement or DoWhileStatement or ForStatement or ForeachStatement or SwitchStatement));

    /// <summary>
    /// `!`, `==` and `!=` are inverted directly. Any other condition is wrapped in `!` without
    /// moving it.
    /// </summary>
    internal static Expression Negate(Expression condition) => condition switch
    {
        UnaryOperatorExpression { Operator: UnaryOperatorType.Not } not => not.Expression.Detach(),
        BinaryOperatorExpression { Operator: BinaryOperatorType.Equality } equality => new BinaryOperatorExpression(equality.Left.Detach(), BinaryOperatorType.InEquality, equality.Right.Detach()),
        BinaryOperatorExpression { Operator: BinaryOperatorType.InEquality } inequality => new BinaryOperatorExpression(inequality.Left.Detach(), BinaryOperatorType.Equality, inequality.Right.Detach()),
        _ => new UnaryOperatorExpression(UnaryOperatorType.Not, condition),
    };
}
