/*
 * Declares subscription entry points for table data, form and form control events, whose Subscribe
 * bodies store nothing, plus the sales table post-update delegate field.
 */
namespace Dynamics.AX.Application
{
    public class DataEventManager
    {
        public static void Subscribe(string tableName, DataEventType eventType, DataEventHandler eventHandler)
        {
        }
    }

    public class FormEventManager
    {
        public static void Subscribe(string tableName, FormEventType eventType, FormEventHandler eventHandler)
        {
        }
    }

    public class FormControlEventManager
    {
        public static void Subscribe(string formName, string controlName, FormControlEventType eventType, FormControlEventHandler eventHandler)
        {
        }
    }

    public class SalesTable
    {
        /// <summary>
        /// Stays null until InitMethod attaches a handler; += on null yields a single-handler
        /// delegate.
        /// </summary>
        public static Microsoft.Dynamics.Ax.Xpp.XppPrePostDelegate _SalesTable_Post_update;
    }
}
