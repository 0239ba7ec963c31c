namespace BimPlusExcelIntegration.Classes
{
    /// <summary>
    /// Defines tracing levels.
    /// </summary>
    public enum TracingLevel
    {
        /// <summary>
        /// Numbers rise with detail, so levels can be compared by value.
        /// </summary>
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Methods = 4
    }
}
