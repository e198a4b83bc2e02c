namespace Hive.IsvXRay.Core;

/// <summary>The source language of the analysed element.</summary>
public enum CodeLanguage { CSharp, Xpp }

/// <summary>How the subscription attaches to its target.  Mirrors <see href="https://learn.microsoft.com/en-us/dynamics365/fin-ops-core/dev-itpro/extensibility/extensibility-attributes-handler-methods#key-differences">FinOps extensibility handler kinds</see>.</summary>
public enum HookKind
{
    /// <summary>
    /// Values are implicit and follow declaration order, so inserting a member shifts every later
    /// value.
    /// </summary>
    ChainOfCommand,
    Extension,
    PostHandler,
    PreHandler,
    Delegate,
    TableEvent,
    FormEvent,
    FormDataSourceEvent,
    FormControlEvent,
    FormDataFieldEvent,
    /// <summary>
    /// Used when a subscription matches none of the kinds above.
    /// </summary>
    Unrecognized,
}
