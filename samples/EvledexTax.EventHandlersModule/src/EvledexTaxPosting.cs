/*
 * Provides the sales table post-update handler, whose body takes no action.
 */
namespace Dynamics.AX.Application
{

    public class EvledexTaxPosting
    {
        public static void SalesTable_Post_update(object _salesTable)
        {
        }
    }
}
