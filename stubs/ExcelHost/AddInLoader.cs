// Plays the VSTO loader for the add-in: creates ThisAddIn with the factory and a service provider
// that hands out Excel's Application, runs its lifecycle (Initialize, ribbon creation, data
// bindings, FinishInitialization so that Startup runs), raises the ribbon's Load with the ribbon as
// sender, and on closing raises WorkbookBeforeClose and then the add-in's Shutdown.
using System;
using System.IO;
using System.Linq;
using BimPlusExcelIntegration;
using Microsoft.Office.StandIn;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public sealed class AddInLoader : IServiceProvider
    {
        public AddInLoader(Excel.Application application)
        {
            Application = application;
            // Windows always has the user's local application data folder; the add-in writes there.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Factory = new ApplicationFactory();
            AddIn = new ThisAddIn(Factory, this);
            var entryPoint = (IEntryPoint)AddIn;
            entryPoint.Initialize();
            Ribbons = entryPoint.CreateRibbonObjects();
            entryPoint.InitializeDataBindings();
            entryPoint.FinishInitialization();
            foreach (var ribbon in Ribbons)
            {
                ribbon.RaiseLoad();
            }
        }

        public Excel.Application Application { get; }
        public ApplicationFactory Factory { get; }
        public ThisAddIn AddIn { get; }
        public RibbonBase[] Ribbons { get; }

        /// <summary>The ribbon control of the given name, on any tab and group.</summary>
        public RibbonControl Control(string name) => Ribbons.SelectMany(r => r.Tabs).SelectMany(t => t.Groups)
            .SelectMany(g => g.Items).First(i => i.Name == name);

        public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? Application : null;

        /// <summary>Excel closing: the workbook's BeforeClose, then the add-in's shutdown. False when a handler cancelled.</summary>
        public bool Close()
        {
            if (Application.RaiseWorkbookBeforeClose())
            {
                return false;
            }
            ((IEntryPoint)AddIn).OnShutdown();
            return true;
        }
    }
}
