/*
 * Attaches handlers in two separate static methods: InitMethod chains onto
 * CustInvoiceJour.Post_insert, and InitMethod1 registers through FormEventManager.
 */
using System;
using Microsoft.Dynamics.Ax.Xpp;

namespace Dynamics.AX.Application.EventHandler
{
    public class EventHandlersInitializeClass
    {
        public static void InitMethod()
        {
            // += keeps handlers already attached, so each extra call to InitMethod adds this
            // handler again.
            CustInvoiceJour.Post_insert += EvledexDocArchive.CustInvoiceJour_Post_insert;
        }

        public static void InitMethod1()
        {
            FormEventManager.Subscribe("SalesTable", FormEventType.Initialized, EvledexDocSalesTableForm.SalesTable_OnInitialized);
        }
    }
}
