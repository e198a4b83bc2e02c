/*
 * Registers the tax posting handler for sales table post-update.
 */
namespace Dynamics.AX.Application.EventHandler
{
    using Microsoft.Dynamics.Ax.Xpp;

    public class EventHandlersInitializeClass
    {
        public static void InitMethod()
        {
            // Each call adds one more subscription.
            Application.SalesTable._SalesTable_Post_update += EvledexTaxPosting.SalesTable_Post_update;
        }
    }
}
