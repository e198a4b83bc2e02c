using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Util;

namespace Hive.IsvXRay.Core.Xpp
{
    /// <summary>
    /// Turns condition shapes in decompiled code back into the statements they
    /// were compiled from. Each shape is checked against the method's IL
    /// before it is rewritten.
    /// </summary>
    internal static class CompiledConditions
    {
        public static void Run(BlockStatement body, MethodBodyBlock il)
        {
            // Decoding is deferred until a shape actually needs the IL, so bodies without
            // candidate shapes never read the instruction stream.
            Lazy<List<(int Start, int End, ILOpCode Code, int Target)>> instructions = new(() => Decode(il));
            NestedIfs(body, instructions);
            IfElseAssignments(body, instructions);
        }

        /// <summary>
        /// An if without else whose && operands jump past the start of its body
        /// is split into nested ifs: each run of operands that ends with such an
        /// operand becomes one if, the later ones inside the earlier.
        /// </summary>
        private static void NestedIfs(BlockStatement body, Lazy<List<(int Start, int End, ILOpCode Code, int Target)>> instructions)
        {
            // The list is taken up front because the loop replaces conditions and bodies while
            // walking the tree.
            foreach (IfElseStatement outer in body.Descendants.OfType<IfElseStatement>()
                .Where(s => s.FalseStatement == null)
                .ToList())
            {
                List<Expression> operands = new();
                Flatten(outer.Condition, operands);
                if (operands.Count < 2)
                    continue;

                // Without an IL offset for the body the jumps cannot be compared, and a typeof in
                // the condition also skips the split.
                int bodyStart = Start(outer.TrueStatement) ?? -1;
                if (bodyStart == -1 || outer.Condition.Descendants.OfType<TypeOfExpression>().Any())
                    continue;

                List<int> later = new();
                for (int i = 0; i < operands.Count - 1; i++)
                {
                    if (End(operands[i]) is not { } exit)
                        continue;
                    // An operand whose false jump lands beyond the body start skips more than this
                    // body, which marks where one nested if ends and the next begins.
                    if (Target(instructions.Value, exit) is { } target && target > bodyStart)
                        later.Add(i);
                }
                if (later.Count == 0)
                    continue;

                List<List<Expression>> groups = new();
                int from = 0;
                // The last operand always closes the final group, so every operand lands in
                // exactly one group. For example, with five operands and later holding 1, the
                // groups are 0 to 1 and 2 to 4.
                foreach (int at in later.Append(operands.Count - 1))
                {
                    groups.Add(operands.GetRange(from, at - from + 1));
                    from = at + 1;
                }

                // The body is detached first so it can be re-parented inside the innermost new if.
                Statement inner = outer.TrueStatement.Detach();
                // Groups are wrapped from the last inward, so groups[0] stays on the outer if and
                // each later group sits inside the one before it.
                for (int i = groups.Count - 1; i > 0; i--)
                    inner = new BlockStatement
                    {
                        new IfElseStatement(Combine(groups[i]), inner)
                    };

                outer.Condition = Combine(groups[0]);
                outer.TrueStatement = inner;
            }
        }

        /// <summary>
        /// An assignment, a single-variable declaration or a return whose value
        /// is a conditional expression, standing directly in a block, is
        /// replaced by the if/else that stores or returns each arm, when the IL
        /// backs that up. A declaration keeps its place without its initializer
        /// and the if/else follows it.
        /// </summary>
        private static void IfElseAssignments(BlockStatement body, Lazy<List<(int Start, int End, ILOpCode Code, int Target)>> instructions)
        {
            // Candidates are collected before rewriting because ReplaceWith changes the tree being
            // enumerated.
            foreach (ExpressionStatement statement in body.Descendants.OfType<ExpressionStatement>().ToList())
            {
                // Only statements directly in a block can become an if/else in place.
                if (statement.Parent is not BlockStatement)
                    continue;
                if (statement.Expression is not AssignmentExpression { Operator: AssignmentOperatorType.Assign } assignment)
                    continue;
                if (assignment.Left is not { } target)
                    continue;
                if (Unwrap(assignment.Right) is not ConditionalExpression ternary)
                    continue;

                // The target is cloned for each arm because one node cannot have two parents.
                if (Branches(ternary, instructions.Value, target, s => new ExpressionStatement(new AssignmentExpression(target.Clone(), s))) is { } rebuilt)
                    statement.ReplaceWith(rebuilt);
            }
            foreach (VariableDeclarationStatement declaration in body.Descendants.OfType<VariableDeclarationStatement>().ToList())
            {
                if (declaration.Parent is not BlockStatement || declaration.Variables.Count != 1 || declaration.Variables.First() is not { } variable || variable.Initializer is not { } value)
                    continue;
                if (Unwrap(value) is not ConditionalExpression ternary)
                    continue;

                if (Branches(ternary, instructions.Value, null, s => new ExpressionStatement(new AssignmentExpression(new IdentifierExpression(variable.Name), s))) is not { } rebuilt)
                    continue;
                // The declaration keeps its place so the variable stays in scope for the if/else
                // inserted right after it.
                variable.Initializer = null;
                ((BlockStatement)declaration.Parent).Statements.InsertAfter(declaration, rebuilt);
            }
            foreach (ReturnStatement statement in body.Descendants.OfType<ReturnStatement>().ToList())
            {
                if (statement.Parent is not BlockStatement || statement.Expression is not { } returned)
                    continue;
                if (Unwrap(returned) is not ConditionalExpression ternary)
                    continue;

                if (Branches(ternary, instructions.Value, null, s => new ReturnStatement(s)) is { } rebuilt)
                    statement.ReplaceWith(rebuilt);
            }
        }

        /// <summary>
        /// Rebuilds the conditional as an if/else with <paramref name="store"/>
        /// applied to each arm. The arm that comes first in the IL becomes the
        /// true branch, with the condition negated when that is the false arm,
        /// and a conditional in the other arm is rebuilt the same way. Returns
        /// null when the IL after the first arm does not store.
        /// </summary>
        private static IfElseStatement? Branches(ConditionalExpression ternary, List<(int Start, int End, ILOpCode Code, int Target)> instructions, Expression? target, Func<Expression, Statement> store)
        {
            if (Start(ternary.TrueExpression) is not { } first || Start(ternary.FalseExpression) is not { } second)
                return null;

            // The arm whose IL starts first is the one the compiler emitted right after the
            // condition; its end is where the store or call following that arm should appear.
            Expression firstArm = first < second ? ternary.TrueExpression : ternary.FalseExpression;
            // Without a store or call right after the first arm, the conditional was a plain value
            // in the IL, so it is left as it stands.
            if (End(firstArm) is not { } firstArmEnd || !StoresAfter(instructions, firstArmEnd))
                return null;

            Expression condition = Bare(ternary.Condition);
            Expression whenFirst = Bare(ternary.TrueExpression);
            Expression whenSecond = Bare(ternary.FalseExpression);

            if (first > second)
            {
                // The first arm in the IL becomes the true branch, so when that is the false arm
                // the condition is negated and the arms swapped to keep the meaning.
                condition = Bare(ControlFlow.Negate(condition));
                (whenFirst, whenSecond) = (whenSecond, whenFirst);
            }

            // A conditional nested in the later arm becomes an else-if chain; when its own IL
            // check fails it falls back to a single store of the whole nested conditional.
            Statement otherwise = whenSecond is ConditionalExpression nested
                ? (Statement?)Branches(nested, instructions, target, store) ?? new BlockStatement { store(whenSecond) }
                : new BlockStatement { store(whenSecond) };

            return new IfElseStatement(condition, new BlockStatement { store(whenFirst) }, otherwise);
        }

        /// <summary>
        /// Whether the first instruction at or after <paramref name="end"/>,
        /// nops aside, stores to a local, an argument, a field or an array
        /// element, or is a call.
        /// </summary>
        private static bool StoresAfter(List<(int Start, int End, ILOpCode Code, int Target)> instructions, int end)
        {
            // Scanning starts at the first instruction whose offset is at or past the arm's end,
            // which is where a store or call following the arm would sit.
            foreach (var (start, _, code, _) in instructions.SkipWhile(i => i.Start < end))
            {
                switch (code)
                {
                    case ILOpCode.Nop:
                        continue;
                    case ILOpCode.Stloc or ILOpCode.Stloc_s or ILOpCode.Stloc_0 or ILOpCode.Stloc_1 or ILOpCode.Stloc_2 or ILOpCode.Stloc_3
                        or ILOpCode.Starg or ILOpCode.Starg_s or ILOpCode.Stfld or ILOpCode.Stsfld or ILOpCode.Stelem
                        or ILOpCode.Stelem_i or ILOpCode.Stelem_i1 or ILOpCode.Stelem_i2 or ILOpCode.Stelem_i4 or ILOpCode.Stelem_i8
                        or ILOpCode.Stelem_r4 or ILOpCode.Stelem_r8 or ILOpCode.Stelem_ref
                        or ILOpCode.Call or ILOpCode.Callvirt:
                        return true;
                    // Any other instruction means the value is used some other way, such as a
                    // branch or further arithmetic.
                    default:
                        return false;
                }
            }
            // Running off the end of the body counts as no store.
            return false;
        }

        private static Expression Unwrap(Expression e)
            => e is ParenthesizedExpression { Expression: { } inner } ? Unwrap(inner) : e;

        private static Expression Bare(Expression e)
        {
            Expression inner = Unwrap(e);
            // Detaching only nodes that have a parent lets results of Negate, which may be new
            // nodes, pass through unchanged.
            return inner.Parent != null ? inner.Detach() : inner;
        }

        /// <summary>
        /// Collects the operands of an && chain, looking through parentheses
        /// around a nested &&.
        /// </summary>
        private static void Flatten(Expression condition, List<Expression> operands)
        {
            // A parenthesized && is treated as part of the same chain, so a && (b && c) yields
            // three operands.
            if (condition is ParenthesizedExpression { Expression: BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalAnd } binary })
            {
                Flatten(binary, operands);
            }
            else if (condition is BinaryOperatorExpression { Operator: BinaryOperatorType.ConditionalAnd } nested)
            {
                Flatten(nested.Left, operands);
                Flatten(nested.Right, operands);
            }
            else
            {
                operands.Add(condition);
            }
        }

        private static Expression Combine(List<Expression> operands)
        {
            Expression result = operands[0].Detach();
            // A single parenthesized operand loses its parentheses, since it now stands alone as
            // an if condition.
            if (operands.Count == 1 && result is ParenthesizedExpression only)
                return only.Expression.Detach();
            foreach (Expression clause in operands.Skip(1))
                result = new BinaryOperatorExpression(result, BinaryOperatorType.ConditionalAnd, clause.Detach());
            return result;
        }

        /// <summary>
        /// Empty ranges are dropped so they do not pull Start down or push End up.
        /// </summary>
        private static IEnumerable<Interval> Ranges(AstNode node)
            => node.DescendantsAndSelf.SelectMany(n => n.Annotations.OfType<ILInstruction>()).SelectMany(i => i.ILRanges).Where(r => !r.IsEmpty);
        private static int? Start(AstNode node) => Ranges(node).Select(r => (int?)r.Start).Min();
        private static int? End(AstNode node) => Ranges(node).Select(r => (int?)r.End).Max();

        /// <summary>
        /// Where a conditional jump at <paramref name="end"/> goes: the branch
        /// that ends there, or else the first branch from there on, past nops
        /// and loads and stores of locals. Unconditional jumps give null.
        /// </summary>
        private static int? Target(List<(int Start, int End, ILOpCode Code, int Target)> instructions, int end)
        {
            // First look for an instruction ending exactly at the operand's end, which is the
            // operand's own branch when it has one.
            int at = instructions.FindIndex(i => i.End == end);
            if (at >= 0 && instructions[at].Target >= 0)
                return Unconditional(instructions[at].Code) ? null : instructions[at].Target;

            // Otherwise the branch may follow after local loads and stores, so scan forward from
            // the instruction starting there.
            at = instructions.FindIndex(i => i.Start == end);
            while (at >= 0 && at < instructions.Count)
            {
                var (_, _, code, target) = instructions[at];
                if (target >= 0)
                    return Unconditional(code) ? null : target;
                // Any other instruction means the operand does not end in a jump, so no target is
                // reported.
                if (code is not (ILOpCode.Nop
                    or ILOpCode.Ldloc_0 or ILOpCode.Ldloc_1 or ILOpCode.Ldloc_2 or ILOpCode.Ldloc_3
                    or ILOpCode.Stloc_0 or ILOpCode.Stloc_1 or ILOpCode.Stloc_2 or ILOpCode.Stloc_3
                    or ILOpCode.Ldloc or ILOpCode.Ldloc_s or ILOpCode.Stloc or ILOpCode.Stloc_s))
                    return null;
                at++;
            }
            return null;
        }

        private static bool Unconditional(ILOpCode code) => code is ILOpCode.Br or ILOpCode.Br_s or ILOpCode.Leave or ILOpCode.Leave_s;

        /// <summary>
        /// The method's instructions in offset order, each with its start and
        /// end offset, its opcode and, for branches, its target.
        /// </summary>
        private static List<(int Start, int End, ILOpCode Code, int Target)> Decode(MethodBodyBlock il)
        {
            List<(int, int, ILOpCode, int)> instructions = new();
            BlobReader reader = il.GetILReader();
            while (reader.RemainingBytes > 0)
            {
                int start = reader.Offset;
                ILOpCode code = ILParser.DecodeOpCode(ref reader);
                // A target of -1 marks a non-branch; Target and the tuples rely on that value.
                int target = -1;
                if (code.IsBranch())
                    target = ILParser.DecodeBranchTarget(ref reader, code);
                else
                    ILParser.SkipOperand(ref reader, code);
                instructions.Add((start, reader.Offset, code, target));
            }
            return instructions;
        }
    }
}
