namespace Hive.IsvXRay.Core;

public static class HookFilter
{
    /// <summary>True when the hook's application target is the filter or a member of it.
    /// "SalesFormLetter" covers the table itself, its handlers and its methods;
    /// "SalesFormLetter.insert" covers exactly one method.</summary>
    public static bool Matches(Hook hook, string filter)
    {
        // An empty or whitespace filter matches every hook, so no filter means no narrowing.
        if (string.IsNullOrWhiteSpace(filter)) return true;

        var wanted = filter.Trim();
        if (Covers(hook.Target, wanted)) return true;

        // Inside an augmentation class the handler refers to methods through the
        // class name, not the table (SalesFormLetter.validateWrite vs
        // SalesFormLetterClass.validateWrite). Pull the method name out of the
        // class target and retry so --filter SalesFormLetter still catches those.
        if (hook.DeclaredOn is null) return false;

        // Only the last segment is kept: "SalesFormLetterClass.validateWrite" becomes
        // "validateWrite", retried as "SalesFormLetter.validateWrite".
        var dot = hook.Target.LastIndexOf('.');
        var member = dot >= 0 ? hook.Target[(dot + 1)..] : hook.Target;
        return Covers(hook.DeclaredOn + "." + member, wanted);
    }

    /// <summary>
    /// The trailing dot keeps "SalesFormLetter" from covering "SalesFormLetterClass"; comparison
    /// ignores case.
    /// </summary>
    private static bool Covers(string target, string filter)
        => target.Equals(filter, StringComparison.OrdinalIgnoreCase)
        || target.StartsWith(filter + ".", StringComparison.OrdinalIgnoreCase);
}
