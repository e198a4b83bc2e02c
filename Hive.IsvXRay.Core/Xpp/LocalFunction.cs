using ICSharpCode.Decompiler.CSharp.Syntax;

namespace Hive.IsvXRay.Core.Xpp;

/// <summary>
/// A local function recovered from a closure class (the <c>&lt;Method&gt;g__Name|0_0</c>
/// shape).  <see cref="Closure"/> is the synthetic class name, <see cref="Name"/> the
/// recovered method name, <see cref="Declaration"/> the full method body, and
/// <see cref="Captured"/> the enclosing parameters the body references.
/// </summary>
public sealed record LocalFunction(
    string Closure,
    string Name,
    MethodDeclaration Declaration,
    IReadOnlyList<(string Name, string Type)> Captured);
