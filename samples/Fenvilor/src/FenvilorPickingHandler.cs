/*
 * Static handlers post Info messages: a warning when a closed work line still has quantity, an
 * error for a negative sales quantity, and a fixed warning that reads neither argument.
 */
namespace Dynamics.AX.Application
{
    public static class FenvilorPickingHandler
    {
        public static void WHSWorkLine_onUpdated(object _sender, object _e)
        {
        WHSWorkLine line = (WHSWorkLine)_sender;

        // Both conditions must hold, so a closed line with zero quantity, or a line that is not
        // closed, posts nothing.
        if (line.WorkStatus == WHSWorkStatus.Closed && line.QtyWork > 0)
        {
            Info.warning("Work " + line.WorkId + " was closed with open quantity " + line.QtyWork + ".");
        }
        }

        public static void SalesLine_Pre_validateField(XppPrePostArgs _args)
        {
        SalesLine salesLine = (SalesLine)_args.getThis();
        if (salesLine.SalesQty < 0)
        {
            Info.error("Sales line quantity cannot be negative for item " + salesLine.ItemId + ".");
        }
        }

        public static void WHSWorkTable_CloseButton_OnClicked(object _sender, object _e)
        {
        Info.warning("Closing work keeps the open lines for the next wave.");
        }
    }
}
