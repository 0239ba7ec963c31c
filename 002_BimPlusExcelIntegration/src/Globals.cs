namespace BimPlusExcelIntegration
{
    /// <summary>
    /// The add-in's shared objects, as the VSTO generator writes them: the factory and the add-in,
    /// set at start, and the ribbons that the runtime created through that factory.
    /// </summary>
    internal sealed partial class Globals
    {
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        private static ThisRibbonCollection _ribbons;

        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get { return _factory; }
            set
            {
                _factory = value;
                _ribbons = null;
            }
        }

        internal static ThisRibbonCollection Ribbons
        {
            get { return _ribbons ?? (_ribbons = new ThisRibbonCollection(_factory.GetRibbonFactory())); }
        }
    }
}
