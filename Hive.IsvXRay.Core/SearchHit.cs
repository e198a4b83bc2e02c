/*
 * An immutable record with value equality that pairs a module path and line number with that
 * line's text.
 */
namespace Hive.IsvXRay.Core;

public sealed record SearchHit(string ModulePath, int LineNumber, string Line);
