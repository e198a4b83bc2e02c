// Stand-in for the platform's own assemblies: only the event types, the attribute and the namespaces that
// the sample event-handler modules (samples/*.EventHandlersModule) name. The numbers are this stand-in's own.
using System;

namespace Dynamics.AX.Application
{
    public enum DataEventType { OnUpdated = 5 }

    public enum FormEventType { Initialized = 2 }

    public enum FormControlEventType { OnClicked = 1 }
}

namespace Dynamics.AX
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class SysObsoleteAttribute : Attribute
    {
        public SysObsoleteAttribute(string message, bool isError, int day, int month, int year) { }
    }
}

// Imported by Fenvilor.EventHandlersModule; a namespace is only there to import when it holds a type.
namespace Microsoft.Dynamics.ApplicationPlatform.Core.Events { internal static class Namespace { } }
namespace Microsoft.Dynamics.ApplicationPlatform.Serialization { internal static class Namespace { } }
namespace Microsoft.Dynamics.AX.Framework.QueryService.Services { internal static class Namespace { } }
namespace Microsoft.Dynamics.AX.Framework.Reflection.MetaModel { internal static class Namespace { } }
namespace Microsoft.Dynamics.AX.Framework.Services { internal static class Namespace { } }
