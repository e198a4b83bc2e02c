using System.Diagnostics.CodeAnalysis;
using Dynamics.AX;
using Microsoft.Dynamics.ApplicationPlatform.Core.Events;
using Microsoft.Dynamics.ApplicationPlatform.Serialization;

namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>DataEventManager</c> class subscribes to events and specific event handlers.
    /// </summary>
    [ExcludeFromCodeCoverage()]
    [SysObsolete("This class is not intended to be used directly and may be removed in a future release", false, 12, 10, 2016)]
    public class DataEventManager
    {
        /// <summary>
        /// The <c>Subscribe</c> method subscribes to X++ table events.
        /// </summary>
        /// <param name="tableName">
        /// The name of the table that has raised an event.
        /// </param>
        /// <param name="eventType">
        /// The event type.
        /// </param>
        /// <param name="handler">
        /// An instance of <c>DataEventHandler</c> to subscribe to.
        /// </param>
        public static void Subscribe(string tableName, DataEventType eventType, DataEventHandler handler)
        {
        }
    }
}
