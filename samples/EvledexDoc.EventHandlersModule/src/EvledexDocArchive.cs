/*
 * Provides a static one-argument handler whose signature matches XppPrePostDelegate, so InitMethod
 * can add it to Post_insert.
 */
namespace Dynamics.AX.Application
{
    public class EvledexDocArchive
    {
        public static void CustInvoiceJour_Post_insert(object sender)
        {
        }
    }
}
