/*
 * Offers a static Subscribe entry taking a form name, a FormEventType and a FormEventHandler, as
 * InitMethod1 uses.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public class FormEventManager
    {
        public static void Subscribe(string form, FormEventType eventType, FormEventHandler eventHandler)
        {
        }
    }
}
