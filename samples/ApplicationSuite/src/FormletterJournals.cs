/*
 * Declares a journal-creation base class whose overridable getJournal returns a fresh empty
 * record, and two subclasses that inherit it unchanged.
 */
namespace Dynamics.AX.Application
{
    public abstract class FormletterJournalCreate
    {
        public virtual Common getJournal()
        {
            // Each call builds a new record, so callers never share one instance.
            return new Common();
        }
    }

    public class SalesInvoiceJournalCreate : FormletterJournalCreate { }
    public class ProjInvoiceJournalCreate : FormletterJournalCreate { }
}
