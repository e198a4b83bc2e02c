/*
 * Offers a static Subscribe entry taking a table name, a DataEventType and a DataEventHandler
 * callback.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public class DataEventManager
    {
        public static void Subscribe(string table, DataEventType eventType, DataEventHandler dataEventHandler)
        {
        }
    }
}
