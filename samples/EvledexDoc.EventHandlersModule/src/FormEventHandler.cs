/*
 * Defines the callback type FormEventManager.Subscribe accepts, which EvledexDocSalesTableForm's
 * handler converts to implicitly.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public delegate void FormEventHandler(object sender, object e);
}
