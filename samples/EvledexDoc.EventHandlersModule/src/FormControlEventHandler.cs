/*
 * Defines the callback type, with a sender and an event argument, that
 * FormControlEventManager.Subscribe takes.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public delegate void FormControlEventHandler(object sender, object e);
}
