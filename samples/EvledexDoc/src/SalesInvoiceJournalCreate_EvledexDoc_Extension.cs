/*
 * Once a sales invoice journal is created, runs the SalesInvoice rules on it and logs the run.
 */
namespace Dynamics.AX.Application
{
    public sealed class SalesInvoiceJournalCreate_EvledexDoc_Extension
    {
        public static void endCreate(SalesInvoiceJournalCreate _this)
        {
            EvledexDocValidationRun.run(_this.getJournal(), EvledexDocRuleType.SalesInvoice);
        }
    }
}
