/*
 * Provides a static handler that matches FormEventHandler's signature, which InitMethod1 registers
 * for the SalesTable form.
 */
namespace Dynamics.AX.Application
{
    public class EvledexDocSalesTableForm
    {
        public static void SalesTable_OnInitialized(object sender, object e)
        {
        }
    }
}
