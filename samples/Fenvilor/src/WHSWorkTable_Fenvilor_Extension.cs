/*
 * The insert method passes the work record to FenvilorWorkPriority.assign, which sets its
 * priority.
 */
namespace Dynamics.AX.Application
{
    public sealed class WHSWorkTable_Fenvilor_Extension
    {
        public static void insert(WHSWorkTable _this)
        {
        FenvilorWorkPriority.assign(_this);
        }
    }
}
