/*
 * Defines the two-argument callback type, with untyped sender and event arguments, that
 * DataEventManager.Subscribe accepts.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public delegate void DataEventHandler(object sender, object e);
}
