namespace Dynamics.AX.Application
{
    public class XppPrePostArgs
    {
        /// <summary>
        /// Each call returns a new plain object, so casting it to a record type throws.
        /// </summary>
        public object getThis() => new object();
        public object getArg(string name) => new object();
        /// <summary>
        /// Discards the value; nothing reads it back.
        /// </summary>
        public void setReturnValue(object value) { }
    }

    public class FormRun
    {
        public FormDataSource dataSource(string name) => new FormDataSource();
    }

    public class FormDataSource
    {
        /// <summary>
        /// Each call returns a new plain record, so casting it to a table type throws.
        /// </summary>
        public Common cursor() => new Common();
    }

    public static class Info
    {
        public static void warning(string text) { }
        public static void error(string text) { }
    }

    public static class Ttsbegin
    {
        /// <summary>
        /// Does nothing: no transaction is opened, so nothing is rolled back on failure.
        /// </summary>
        public static void begin() { }
        public static void commit() { }
    }
}
