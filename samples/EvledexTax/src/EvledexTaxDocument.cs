/*
 * Writes info-log warnings for tax reporting: one for a customer invoice journal dated before
 * 2025, and one for a sales order whose delivery name is empty.
 */
namespace Dynamics.AX.Application
{
    public static class EvledexTaxDocument
    {
        public static void prepare(Common _journal)
        {
            CustInvoiceJour   custInvoiceJour = _journal as CustInvoiceJour;
            // The as-cast gives null for any journal that is not a customer invoice journal, so
            // those return without a warning.
            if (custInvoiceJour == null)
                return;

            if (custInvoiceJour.InvoiceDate.Year < 2025)
                Info.warning("Invoice " + custInvoiceJour.InvoiceId + " uses the tax rules before 2025.");
        }
    }

    public static class EvledexTaxPosting
    {
        public static void SalesTable_Post_update(XppPrePostArgs _args)
        {
            SalesTable salesTable = (SalesTable)_args.getThis();

            if (salesTable.DeliveryName.Length == 0)
                Info.warning("Order " + salesTable.SalesId + " has no delivery name for the tax report.");
        }
    }
}
