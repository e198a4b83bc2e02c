/*
 * Turns hook kinds into short lower-case text labels through an extension method, called as
 * kind.Label().
 */
namespace Hive.IsvXRay.Core;

/// <summary>
/// Stable, lower-case labels for hook kinds.
/// </summary>
public static class HookKindLabels
{
    /// <summary>
    /// Any enum value without its own arm, including an undefined cast integer, falls to the
    /// discard arm and returns "other"; the labels are literal strings, so renaming an enum member
    /// leaves its label unchanged.
    /// </summary>
    public static string Label(this HookKind kind) => kind switch
    {
        HookKind.ChainOfCommand       => "coc",
        HookKind.Extension            => "extension",
        HookKind.PostEvent            => "post",
        HookKind.PreEvent             => "pre",
        HookKind.Delegate             => "delegate",
        HookKind.TableEvent           => "table-event",
        HookKind.FormEvent            => "form-event",
        HookKind.FormDataSourceEvent  => "form-ds-event",
        HookKind.FormControlEvent     => "form-control-event",
        HookKind.FormDataFieldEvent   => "form-field-event",
        _                             => "other",
    };
}
