/*
 * Runs the rule checks for a newly created invoice journal and records the run. run gives every
 * enabled rule of the requested type that matches the journal the same run id, then writes one log
 * record with that id so rule output and log can be linked. The log text depends on the rule type.
 */
using System;
using System.Collections.Generic;

namespace Dynamics.AX.Application
{
    public class EvledexDocValidationRun
    {
        public static void run(Common _journal, EvledexDocRuleType _ruleType)
        {
            System.Guid runId;

            // A null journal or one with RecId 0 gets neither rule checks nor a log entry.
            if (_journal == null || _journal.RecId == 0)
            {
                return;
            }

            runId = System.Guid.NewGuid();

            foreach (EvledexDocRule rule in EvledexDocRule.enabledRules(_ruleType))
            {
                if (rule.matches(_journal))
                {
                    rule.validate(_journal, runId);
                }
            }

            // The log is written even when no rule matched.
            EvledexDocValidationLog.create(runId, _journal, _ruleType);
        }

    }

    public class EvledexDocValidationLog : Common
    {
        public System.Guid RunId;
        public string Description = "";

        public static void create(System.Guid _runId, Common _journal, EvledexDocRuleType _ruleType)
        {
            EvledexDocValidationLog log = new EvledexDocValidationLog();

            log.RunId = _runId;
            // Enum ToString gives the member name, so the text starts with, for example,
            // "ProjectInvoice: ".
            log.Description = _ruleType.ToString() + ": ";

            if (_ruleType == EvledexDocRuleType.ProjectInvoice)
            {
                log.Description = log.Description + "Project invoice " + _journal.RecId.ToString();
            }
            else
            {
                // Sales and free-text runs need a CustInvoiceJour here, or the cast fails. For
                // example, a SalesInvoice run for account C1, invoice INV1 gives "SalesInvoice:
                // Customer C1, invoice INV1".
                CustInvoiceJour invoice = (CustInvoiceJour)_journal;
                log.Description = log.Description + "Customer " + invoice.InvoiceAccount + ", invoice " + invoice.InvoiceId;
            }

            log.insert();
        }

        public void insert()
        {
        }
    }

    public class EvledexDocRule
    {
        public string RuleId = "";
        public string FieldName = "";

        public static List<EvledexDocRule> enabledRules(EvledexDocRuleType _ruleType)
        {
            List<EvledexDocRule> rules = new List<EvledexDocRule>();

            return rules;
        }

        public bool matches(Common _journal)
        {
            // Any journal with a nonzero TableId matches.
            return _journal.TableId != 0;
        }

        public void validate(Common _journal, System.Guid _runId)
        {
            if (FieldName.Length == 0)
            {
                Info.warning("Rule " + RuleId + " has no field to check.");
            }
        }
    }
}
