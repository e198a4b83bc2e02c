/*
 * Turns a passing item validation into a failure with an error when the item group is empty, while
 * an earlier failure passes through unchanged.
 */
namespace Dynamics.AX.Application
{
    public sealed class InventTable_Fenvilor_Extension
    {
        public static bool validateWrite(InventTable _this, bool _ret)
        {
        if (_ret && _this.ItemGroupId.Length == 0)
        {
            Info.error("Item " + _this.ItemId + " needs an item group before it can be stored.");
            return false;
        }

        return _ret;
        }
    }
}
