/*
 * Sends the invoice-creation object's journal to the pre-2025 tax-rule warning check.
 */
namespace Dynamics.AX.Application
{
    public sealed class SalesInvoiceJournalCreate_EvledexTax_Extension
    {
        public static void createJournalHeader(SalesInvoiceJournalCreate _this)
        {
            EvledexTaxDocument.prepare(_this.getJournal());
        }
    }
}
