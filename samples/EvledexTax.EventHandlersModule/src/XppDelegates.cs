/*
 * Declares handler signatures for the subscription methods and the post-update hook.
 */
namespace Dynamics.AX.Application
{
    public delegate void DataEventHandler(object sender, object e);

    public delegate void FormControlEventHandler(object sender, object e);

    public delegate void FormEventHandler(object sender, object e);
}

namespace Microsoft.Dynamics.Ax.Xpp
{
    /// <summary>
    /// Takes only the sender.
    /// </summary>
    public delegate void XppPrePostDelegate(object sender);
}
