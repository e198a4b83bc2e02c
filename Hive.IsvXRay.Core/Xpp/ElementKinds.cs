/*
 * Bit-flag X++ element kinds, each a distinct power of two, so several kinds can be combined and
 * tested in one value.
 */
namespace Hive.IsvXRay.Core.Xpp;

/// <summary>X++ element kinds.</summary>
[Flags]
public enum ElementKinds
{
    /// <summary>
    /// Zero means no bits are set, so a combination with no kinds equals None.
    /// </summary>
    None = 0,
    Class = 1 << 0,
    Table = 1 << 1,
    Form = 1 << 2,
    MenuItemDisplay = 1 << 3,
    MenuItemAction = 1 << 4,
    MenuItemOutput = 1 << 5,
    Query = 1 << 6,
    Edt = 1 << 7,
    Enum = 1 << 8,
    View = 1 << 9,
    Map = 1 << 10,
    DataEntityView = 1 << 11,
    Other = 1 << 12,
    Report = 1 << 13,
}
