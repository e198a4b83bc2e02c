using System;
using Dynamics.AX;
using Microsoft.Dynamics.AX.Framework.QueryService.Services;

namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>DataEventHandler</c> delegate handles events from X++ tables.
    /// </summary>
    /// <param name="sender">
    /// The object that raised the event.
    /// </param>
    /// <param name="e">
    /// The contextual information about the event.
    /// </param>
    public delegate void DataEventHandler(object sender, object e);
}
namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>FormEventHandler</c> delegate handles events from X++ forms.
    /// </summary>
    /// <param name="sender">
    /// The object that raised the event.
    /// </param>
    /// <param name="e">
    /// The contextual information about the event.
    /// </param>
    public delegate void FormEventHandler(object sender, object e);
}
namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>FormControlEventHandler</c> delegate handles events from form controls.
    /// </summary>
    /// <param name="sender">
    /// The object that raised the event.
    /// </param>
    /// <param name="e">
    /// The contextual information about the event.
    /// </param>
    public delegate void FormControlEventHandler(object sender, object e);
}
namespace Microsoft.Dynamics.Ax.Xpp
{
    /// <summary>
    /// The Pre/post event handler method.
    /// </summary>
    /// <param name="sender">
    /// The object that raised the event.
    /// </param>
    [CLSCompliant(false)]
    [SysObsolete("not intended to be used directly or may be removed in future releases.", false, 1, 8, 2019)]
    public delegate void XppPrePostDelegate(object sender);
}
