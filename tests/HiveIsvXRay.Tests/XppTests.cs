/*
 * Builds C# syntax trees by hand, makes each the body of a void method named run on type Job, and
 * checks the X++ text XppReconstructor.Method returns. Call builds Type.member(args), which the
 * output shows as Type::member(...). Local attaches an ILVariable annotation so the passes treat a
 * variable as a local the code names. Body trims the printed method down to its statement lines.
 * Each test covers one rewrite: a tracing using, a conditional temporary, gotos out of nested
 * code, closure captures, declaration order, and a local read by a cross-company select.
 */
using Hive.IsvXRay.Core.Xpp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using PrimitiveType = ICSharpCode.Decompiler.CSharp.Syntax.PrimitiveType;

namespace Hive.IsvXRay.Tests;

/// <summary>The X++ passes on method bodies built here, in the shapes the compiler leaves behind.</summary>
public class XppTests
{
    [Fact]
    public void A_tracing_using_goes_and_the_statements_it_wraps_stay()
    {
        // The resource is the tracing helper call, so the output must drop the using and keep only
        // the statement it wraps.
        var code = Xpp(new UsingStatement
        {
            ResourceAcquisition = Call("ReflectionCallHelper", "DisposableInitExtDesignETWEvent"),
            EmbeddedStatement = new BlockStatement { new ExpressionStatement(Call("Info", "warning", new PrimitiveExpression("kept"))) },
        });

        // The expected text also shows string literals printed in single quotes.
        Assert.Equal("Info::warning('kept');", Body(code));
    }

    [Fact]
    public void A_boolean_temporary_whose_other_branch_does_not_fold_stays_whole()
    {
        // One branch gives t a ? 1 : 0 but the other calls Global::any(), so there is nothing to
        // fold across the branches, and the conditional must come through intact.
        var code = Xpp(
            new VariableDeclarationStatement(new PrimitiveType("int"), "t"),
            new IfElseStatement(new IdentifierExpression("c"),
                Assign("t", new ConditionalExpression(new IdentifierExpression("a"), new PrimitiveExpression(1), new PrimitiveExpression(0))),
                Assign("t", Call("Global", "any"))),
            new ExpressionStatement(Call("Info", "warning", new IdentifierExpression("t"))));

        Assert.Contains("a ? 1 : 0", code);
    }

    [Fact]
    public void A_jump_out_of_a_loop_in_a_case_leaves_the_switch()
    {
        // Each branch compares x with a constant and ends in goto done, which makes an if/else-if
        // chain on one value.
        static Expression Is(int value) => new BinaryOperatorExpression(new IdentifierExpression("x"), BinaryOperatorType.Equality, new PrimitiveExpression(value));
        static Statement Warn(string text) => new ExpressionStatement(Call("Info", "warning", new PrimitiveExpression(text)));
        var code = Xpp(
            new IfElseStatement(Is(1), new BlockStatement
            {
                new WhileStatement(new IdentifierExpression("w"), new BlockStatement { new IfElseStatement(new IdentifierExpression("d"), new GotoStatement("done")), Warn("loop") }),
                Warn("after"),
                new GotoStatement("done"),
            }, new IfElseStatement(Is(2), new BlockStatement { Warn("two"), new GotoStatement("done") })),
            Warn("other"),
            new LabelStatement { Label = "done" },
            Warn("end"));

        // Inside the while, a break would end only the loop, so the jump to done must stay a goto.
        // The exact indentation is matched, which pins its nesting depth too.
        Assert.Contains("if (d)\n                    goto done;", code.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Variables_captured_by_two_closures_are_declared_when_the_first_closure_opens_the_body()
    {
        static Statement Closure(string type, string name) => new VariableDeclarationStatement(new SimpleType(type), name, new ObjectCreateExpression(new SimpleType(type)));
        // Each LocalFunction carries the closure type, the function name, its declaration and the
        // captured (name, type) pairs.
        static LocalFunction Function(string closure, string name, string captured, string type)
            => new(closure, name, new MethodDeclaration { Name = name, ReturnType = new PrimitiveType("void"), Body = new BlockStatement() }, [(captured, type)]);
        // c1.a and c2.b read captured fields, and the expected output declares a then b at the top
        // of the body, in the order the closures are created.
        var code = Xpp([Function("C1", "<run>b__1", "a", "int"), Function("C2", "<run>b__2", "b", "str")],
            Closure("C1", "c1"),
            Closure("C2", "c2"),
            new ExpressionStatement(Call("Info", "warning", new MemberReferenceExpression(new IdentifierExpression("c1"), "a"), new MemberReferenceExpression(new IdentifierExpression("c2"), "b"))));

        Assert.StartsWith("int a;\nstr b;\n", Body(code));
    }

    [Fact]
    public void Opening_declarations_that_each_call_keep_their_order()
    {
        // The indices run opposite to source order, and each initializer makes a call, so the
        // output must follow statement order and not index.
        var code = Xpp(Local("b", 1, Call("Job", "first")), Local("a", 0, Call("Job", "second")), new ExpressionStatement(Call("Info", "warning", new IdentifierExpression("a"), new IdentifierExpression("b"))));

        Assert.StartsWith("int b = Job::first();\nint a = Job::second();\n", Body(code));
    }

    [Fact]
    public void A_local_the_query_reads_is_declared_above_a_cross_company_select()
    {
        static Expression On(string member, params Expression[] arguments) => new InvocationExpression(new MemberReferenceExpression(new IdentifierExpression("t"), member), arguments);
        // CrossCompany, Find, Where and EndFind on t frame a select whose where node reads v, so v
        // must be declared before the select starts.
        var code = Xpp(
            new ExpressionStatement(Call("Common", "CrossCompany", new NullReferenceExpression())),
            new ExpressionStatement(On("Find")),
            Local("v", 0, new PrimitiveExpression(5)),
            new VariableDeclarationStatement(new SimpleType("ExprNode"), "n", On("newBinNode", On("newFieldExpr", new PrimitiveExpression("Qty")), new IdentifierExpression("v"))),
            new ExpressionStatement(Call("PredefinedFunctions", "Where", new IdentifierExpression("n"), new IdentifierExpression("t"))),
            new ExpressionStatement(On("EndFind")));

        Assert.StartsWith("int v = 5;\n", Body(code));
    }

    private static Expression Call(string type, string member, params Expression[] arguments)
        => new InvocationExpression(new MemberReferenceExpression(new TypeReferenceExpression(new SimpleType(type)), member), arguments);

    // A local the code names, which the passes keep as it is written.
    private static Statement Local(string name, int index, Expression value)
    {
        var declaration = new VariableDeclarationStatement(new PrimitiveType("int"), name, value);
        // The index only tells variables apart; the name on the ILVariable is what the passes
        // keep.
        declaration.Variables.First().AddAnnotation(new ILVariableResolveResult(new ILVariable(VariableKind.Local, SpecialType.UnknownType, index) { Name = name }));
        return declaration;
    }

    private static Statement Assign(string name, Expression value)
        => new ExpressionStatement(new AssignmentExpression(new IdentifierExpression(name), value));

    /// <summary>
    /// An overload for tests that have no local functions.
    /// </summary>
    private static string Xpp(params Statement[] statements) => Xpp([], statements);

    private static string Xpp(IReadOnlyList<LocalFunction> locals, params Statement[] statements)
    {
        var body = new BlockStatement();
        foreach (var statement in statements)
            body.Statements.Add(statement);
        return XppReconstructor.Method(new MethodDeclaration { Name = "run", ReturnType = new PrimitiveType("void"), Body = body }, "Job", locals: locals);
    }

    /// <summary>
    /// Keeps the lines between the first two and the last one, trimmed, so the assertions compare
    /// statements without their indentation.
    /// </summary>
    private static string Body(string code)
        => string.Join("\n", code.ReplaceLineEndings("\n").Split('\n')[2..^1].Select(l => l.Trim()));
}
