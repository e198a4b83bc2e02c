/*
 * Defines the one-argument delegate type behind CustInvoiceJour.Post_insert, taking only a sender
 * object.
 */
using System;

#pragma warning disable 108

namespace Microsoft.Dynamics.Ax.Xpp
{
    public delegate void XppPrePostDelegate(Object sender);
}
