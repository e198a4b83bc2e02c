using Microsoft.Dynamics.AX.Framework.Reflection.MetaModel;
using Microsoft.Dynamics.Ax.Xpp;
using Microsoft.Dynamics.AX.Framework.Services;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

namespace Dynamics.AX.Application
{
    /// <summary>
    ///Class for Handling Events
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class FenvilorPickingHandler
    {
        /// <summary>
        ///Handles the update of a work line
        /// </summary>
        public static void WHSWorkLine_onUpdated(object sender, object e)
        {
        }
        /// <summary>
        ///Handles the field validation of a sales line
        /// </summary>
        public static void SalesLine_Pre_validateField(object sender)
        {
        }
        /// <summary>
        ///Handles the click on the close button
        /// </summary>
        public static void WHSWorkTable_CloseButton_OnClicked(object sender, object e)
        {
        }
    }
}
