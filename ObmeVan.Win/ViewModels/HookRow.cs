using Hive.IsvXRay.Core;

namespace ObmeVan.Win.ViewModels;

/// <summary>One hook in either list, with the type and method whose code it shows.</summary>
public sealed class HookRow
{
    public HookRow (PackageInfo package, Hook hook)
    {
        Package = package;
        Kind = hook.Kind.Label();
        Target = hook.Target;
        Handler = hook.Handler;
        CodeTarget = CodeOf(hook);
    }

    public PackageInfo Package { get; }
    public string PackageName => Package.Name;
    /// <summary>The kind as the window shows it, e.g. "coc" or "post".</summary>
    public string Kind { get; }
    public string Target { get; }
    public string Handler { get; }
    /// <summary>The type and method to show (method null: the whole type), or null for a shape that is not read.</summary>
    public (string Type, string? Method)? CodeTarget { get; }

    private static (string Type, string? Method)? CodeOf (Hook hook)
    {
        if (hook.Kind == HookKind.Unrecognized || hook.Handler.Length == 0)
        {
            return null;
        }
        if (hook.Kind == HookKind.Extension)
        {
            // Handler is the extension class; the whole class is shown.
            return (hook.Handler, null);
        }
        if (hook.Kind == HookKind.ChainOfCommand)
        {
            // Handler is the extension class; Target ends with the wrapped method.
            return (hook.Handler, hook.Target[(hook.Target.LastIndexOf('.') + 1)..]);
        }
        // Events and delegates: Handler is "Class.method" or "Namespace.Class.method".
        string[] parts = hook.Handler.Split('.');
        return parts.Length < 2 ? null : (parts[^2], parts[^1]);
    }
}
