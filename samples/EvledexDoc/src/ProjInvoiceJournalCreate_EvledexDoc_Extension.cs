/*
 * Once a project invoice journal is created, runs the ProjectInvoice rules on it and logs the run.
 */
namespace Dynamics.AX.Application
{
    public sealed class ProjInvoiceJournalCreate_EvledexDoc_Extension
    {
        public static void endCreate(ProjInvoiceJournalCreate _this)
        {
            EvledexDocValidationRun.run(_this.getJournal(), EvledexDocRuleType.ProjectInvoice);
        }
    }
}
