/*
 * Offers a static Subscribe entry keyed by form name, control name and FormControlEventType, which
 * takes a FormControlEventHandler.
 */
using Microsoft.Dynamics.Ax.Xpp;

#pragma warning disable 108

namespace Dynamics.AX.Application
{
    public class FormControlEventManager
    {
        public static void Subscribe(string form, string formControl, FormControlEventType eventType, FormControlEventHandler eventHandler)
        {
        }
    }
}
