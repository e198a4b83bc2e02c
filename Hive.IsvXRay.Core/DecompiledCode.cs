namespace Hive.IsvXRay.Core;

public sealed record DecompiledCode(string ModulePath, string TypeName, string MethodName, string Code);
