using System;

namespace Hive.IsvXRay.Core;

/// <summary>
/// Base exception type for IsvXRay.
/// </summary>
public class IsvXRayException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is chained through this constructor.
    /// </summary>
    public IsvXRayException(string message) : base(message) { }
}
