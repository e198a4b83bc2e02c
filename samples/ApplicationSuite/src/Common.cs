/*
 * Plain data records for invoice, sales, item and warehouse work tables, all inheriting RecId and
 * TableId from Common and holding only public fields with no behavior. Records relate only through
 * matching string keys such as SalesId, ItemId and WorkId, and WHSWorkStatus supplies the closed
 * value for a work line's status.
 */
using System;

namespace Dynamics.AX.Application
{
    /// <summary>
    /// Base of every record type here; a new record starts with RecId and TableId at zero.
    /// </summary>
    public class Common
    {
        public long RecId;
        public int TableId;
    }

    public class CustInvoiceJour : Common
    {
        public decimal InvoiceAmount;
        /// <summary>
        /// Unset dates hold DateTime.MinValue, not null.
        /// </summary>
        public DateTime InvoiceDate;
        /// <summary>
        /// String fields start empty rather than null, so callers can compare or concatenate them
        /// without a null check.
        /// </summary>
        public string InvoiceId = "";
        public string InvoiceAccount = "";
        public string SalesId = "";
    }

    public class SalesTable : Common
    {
        public string SalesId = "";
        public string CustAccount = "";
        public string DeliveryName = "";
    }

    public class SalesLine : Common
    {
        public decimal SalesQty;
        public string SalesId = "";
        public string ItemId = "";
    }

    public class InventTable : Common
    {
        public string ItemId = "";
        public string ItemGroupId = "";
    }

    public class WHSWorkTable : Common
    {
        public string WorkId = "";
        public string InventLocationId = "";
        public int WorkPriority;
        /// <summary>
        /// As a struct field, an unset value is DateTime.MinValue, not null.
        /// </summary>
        public DateTime CreatedDateTime;
    }

    public class WHSWorkLine : Common
    {
        public string WorkId = "";
        public decimal QtyWork;
        /// <summary>
        /// A plain int; WHSWorkStatus defines only the closed value, 4.
        /// </summary>
        public int WorkStatus;
    }

    public static class WHSWorkStatus
    {
        public const int Closed = 4;
    }
}
