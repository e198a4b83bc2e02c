/*
 * Holds a public static XppPrePostDelegate field that InitMethod extends with += to attach a
 * handler.
 */
using Microsoft.Dynamics.Ax.Xpp;

namespace Dynamics.AX.Application
{
    public class CustInvoiceJour
    {
        public static XppPrePostDelegate Post_insert;
    }
}
