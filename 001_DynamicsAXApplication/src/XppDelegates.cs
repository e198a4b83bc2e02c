namespace Dynamics.AX.Application
{
    /// <summary>
    /// Both arguments are untyped objects, so handlers must cast them and check for null.
    /// </summary>
    public delegate void DataEventHandler(object p0, object p1);

    public delegate void FormControlEventHandler(object p0, object p1);

    public delegate void FormEventHandler(object p0, object p1);
}

namespace Microsoft.Dynamics.Ax.Xpp
{
    /// <summary>
    /// Takes a single untyped argument, matching the one-parameter post-update handler.
    /// </summary>
    public delegate void XppPrePostDelegate(object p0);
}
