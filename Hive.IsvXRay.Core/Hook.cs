namespace Hive.IsvXRay.Core;

/// <summary>
/// Kinds map to the reader patterns; Unrecognized is the catch-all for lines no pattern accepts.
/// </summary>
public enum HookKind
{
    /// <summary>[ExtensionOf(tableStr(T))] - sits in the call chain.</summary>
    ChainOfCommand,
    /// <summary>[ExtensionOf(classStr(...))] or (tableStr + formStr) - augments a type.</summary>
    Extension,
    /// <summary>T.$method_PreDelegate - runs before the event.</summary>
    PreEvent,
    /// <summary>T.$method_PostDelegate - runs after the event.</summary>
    PostEvent,
    /// <summary>T.$static$_method - add your own static handler.</summary>
    Delegate,
    /// <summary>DataEventManager.Subscribe(...) - table data events.</summary>
    TableEvent,
    /// <summary>FormEventManager.Subscribe(...)</summary>
    FormEvent,
    /// <summary>FormDataSourceEventManager.Subscribe(...)</summary>
    FormDataSourceEvent,
    /// <summary>FormControlEventManager.Subscribe(...)</summary>
    FormControlEvent,
    /// <summary>FormDataFieldEventManager.Subscribe(...)</summary>
    FormDataFieldEvent,
    /// <summary>A line that looks like code an ISV added (handler subscription or
    /// delegate) but matched no known pattern. Nothing is cut silently: unknown
    /// extension points surface here for manual review instead of being dropped.</summary>
    Unrecognized
}

/// <summary>
/// Target is what is hooked, Handler is the extending code, and DeclaredOn is set only for
/// chain-of-command hooks whose actual target differs.
/// </summary>
public sealed record Hook(
    HookKind Kind,
    string Target,
    string Handler,
    string Note = "",
    string? DeclaredOn = null);
