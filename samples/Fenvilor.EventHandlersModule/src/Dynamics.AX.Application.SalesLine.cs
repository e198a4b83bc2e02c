namespace Dynamics.AX.Application
{
    /// <summary>
    /// The <c>SalesLine</c> class holds the pre-handlers for field validation.
    /// </summary>
    public class SalesLine
    {
        /// <summary>
        /// The handlers that run before a field is validated.
        /// </summary>
        public static Microsoft.Dynamics.Ax.Xpp.XppPrePostDelegate Pre_validateFieldDelegate;
    }
}
