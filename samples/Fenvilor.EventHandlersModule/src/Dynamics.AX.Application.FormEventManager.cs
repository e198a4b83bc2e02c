using System.Diagnostics.CodeAnalysis;
using Dynamics.AX;
using Microsoft.Dynamics.ApplicationPlatform.Core.Events;
using Microsoft.Dynamics.ApplicationPlatform.Serialization;

namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>FormEventManager</c> class subscribes to events and specific event handlers raised by a <c>FormRun</c> object.
    /// </summary>
    [ExcludeFromCodeCoverage()]
    [SysObsolete("This class is not intended to be used directly and may be removed in a future release", false, 12, 10, 2016)]
    public class FormEventManager
    {
        /// <summary>
        /// The <c>Subscribe</c> method subscribes to X++ form events.
        /// </summary>
        /// <param name="formName">
        /// The name of the form that has raised an event.
        /// </param>
        /// <param name="eventType">
        /// The event type.
        /// </param>
        /// <param name="handler">
        /// An instance of <c>FormEventHandler</c> to subscribe to.
        /// </param>
        public static void Subscribe(string formName, FormEventType eventType, FormEventHandler handler)
        {
        }
    }
}
