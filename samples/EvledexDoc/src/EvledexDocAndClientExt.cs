/*
 * Sends sales documents to the document queue: after a customer invoice journal is inserted, and
 * when the sales table form initializes, the document's number and account go to
 * EvledexDocQueue.enqueue with a type label. The queue call only checks that a number is present
 * and reports an error otherwise.
 */
using System;

namespace Dynamics.AX.Application
{
    public enum EvledexDocRuleType
    {
        SalesInvoice    = 0,
        ProjectInvoice  = 1,
        FreeTextInvoice = 2
    }

    public static class EvledexDocArchive
    {
        public static void CustInvoiceJour_Post_insert(XppPrePostArgs _args)
        {
            CustInvoiceJour invoice = (CustInvoiceJour)_args.getThis();

            // Only an amount of exactly zero is skipped; negative amounts are still queued.
            if (invoice.InvoiceAmount == 0)
            {
                return;
            }

            EvledexDocQueue.enqueue("Invoice", invoice.InvoiceId, invoice.InvoiceAccount);
        }
    }

    public static class EvledexDocQueue
    {
        /// <summary>
        /// Expects a non-null document id, because Length is read directly.
        /// </summary>
        public static void enqueue(string _documentType, string _documentId, string _account)
        {
            // An empty document number raises an error.
            if (_documentId.Length == 0)
            {
                Info.error("Document " + _documentType + " for " + _account + " has no number.");
            }
        }
    }

    public static class EvledexDocSalesTableForm
    {
        /// <summary>
        /// Called when the sales table form is initialized.
        /// </summary>
        /// <param name="_sender">
        /// The event sender.
        /// </param>
        /// <param name="_e">
        /// The event arguments.
        /// </param>
        public static void SalesTable_OnInitialized(System.Object _sender, System.Object _e)
        {
            // Assumes the sender is a FormRun with a data source named SalesTable; its current
            // cursor record supplies the order id and account.
            SalesTable salesTable = (SalesTable)((FormRun)_sender).dataSource("SalesTable").cursor();
            EvledexDocQueue.enqueue("Confirmation", salesTable.SalesId, salesTable.CustAccount);
        }
    }
}
