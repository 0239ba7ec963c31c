// Stand-in for the VSTO runtime (Microsoft.Office.Tools, .Excel, .Ribbon and
// Microsoft.VisualStudio.Tools.Applications.Runtime) that loads the add-in into Excel: a host
// program, not rebuilt. AddInBase runs the lifecycle that the loader drives through IEntryPoint;
// the factory hands out the ribbon factory, task panes, smart tags and the sheets' VSTO host items;
// ribbon controls keep their state and raise Click and Load when the host (stubs/ExcelHost) asks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>
    /// The explicit IEntryPoint members forward the loader's calls to the add-in's protected
    /// overrides. Each RibbonBase adds itself to its factory's Ribbons list when constructed, and
    /// RibbonCollectionBase.GetRibbon returns the first ribbon of the asked type from that list.
    /// GetVstoObject keeps one Worksheet per interop sheet, so controls added through it stay with
    /// that sheet, and AddControl refuses a second control with a name already used on the same
    /// sheet. The only state the host changes directly is Visible on a task pane, which raises
    /// VisibleChanged only when the value actually changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) => Index = index;

        public int Index { get; }
    }
}

namespace Microsoft.Office.StandIn
{
    /// <summary>What the VSTO loader calls on the add-in, in this order.</summary>
    public interface IEntryPoint
    {
        void Initialize();
        RibbonBase[] CreateRibbonObjects();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory { }

    public interface IHostItemProvider { }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public class AddInBase : Component, StandIn.IEntryPoint
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataProvider DataHost => _serviceProvider?.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider;

        /// <summary>The host objects (the Excel Application) come from the loader's service provider.</summary>
        protected T GetHostItem<T>(Type type, string cookie) => (T)_serviceProvider.GetService(type);

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void InitializeDataBindings() { }
        protected void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>As VSTO does by default: one instance of each ribbon class of the add-in's assembly.</summary>
        protected virtual RibbonBase[] CreateRibbonObjects() => LoadableTypes(GetType().Assembly)
            .Where(t => typeof(RibbonBase).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (RibbonBase)Activator.CreateInstance(t)).ToArray();

        /// <summary>The assembly's types that can be loaded here (a type whose base is missing is skipped).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        void StandIn.IEntryPoint.Initialize() => Initialize();
        RibbonBase[] StandIn.IEntryPoint.CreateRibbonObjects() => CreateRibbonObjects();
        void StandIn.IEntryPoint.InitializeDataBindings() => InitializeDataBindings();
        void StandIn.IEntryPoint.FinishInitialization() => FinishInitialization();
        void StandIn.IEntryPoint.OnShutdown() => OnShutdown();
    }

    public class CustomTaskPane
    {
        private bool _visible;

        internal CustomTaskPane(System.Windows.Forms.UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public System.Windows.Forms.UserControl Control { get; }
        public string Title { get; }
        public int Width { get; set; }
        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(System.Windows.Forms.UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            _panes.Add(pane);
            return pane;
        }

        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() => _panes.Clear();
        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SmartTagCollection : IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory : Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();
        private readonly Dictionary<Interop.Excel._Worksheet, Worksheet> _hostItems = new Dictionary<Interop.Excel._Worksheet, Worksheet>();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;

        /// <summary>The task panes of the add-in, for the host to show.</summary>
        public CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider,
            string primaryCookie, string identifier, object containerComponent) => CustomTaskPanes = new CustomTaskPaneCollection();

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider,
            string primaryCookie, string identifier, object containerComponent) => new SmartTagCollection();

        /// <summary>The VSTO host item of a sheet: the same one each time, holding the controls put on it.</summary>
        public Worksheet GetVstoObject(Interop.Excel._Worksheet worksheet)
        {
            if (!_hostItems.TryGetValue(worksheet, out var item))
            {
                item = new Worksheet();
                _hostItems.Add(worksheet, item);
            }
            return item;
        }
    }

    public class Worksheet
    {
        public ControlCollection Controls { get; } = new ControlCollection();
    }

    public class ControlSite
    {
        internal ControlSite(System.Windows.Forms.Control control, Interop.Excel.Range range, string name)
        {
            Control = control;
            Range = range;
            Name = name;
        }

        public System.Windows.Forms.Control Control { get; }
        public Interop.Excel.Range Range { get; }
        public string Name { get; }
    }

    public class ControlCollection : IEnumerable<ControlSite>
    {
        private readonly List<ControlSite> _sites = new List<ControlSite>();

        public int Count => _sites.Count;
        public object this[string name] => _sites.FirstOrDefault(s => s.Name == name)?.Control;

        public ControlSite AddControl(System.Windows.Forms.Control control, Interop.Excel.Range range, string name)
        {
            if (_sites.Any(s => s.Name == name))
                throw new ArgumentException("A control of that name is already on the sheet: " + name);
            var site = new ControlSite(control, range, name);
            _sites.Add(site);
            return site;
        }

        public IEnumerator<ControlSite> GetEnumerator() => _sites.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs { }
    public class RibbonUIEventArgs : EventArgs { }

    public interface OfficeRibbon
    {
        IList<RibbonTab> Tabs { get; }
    }

    public class RibbonFactory
    {
        internal readonly List<RibbonBase> Ribbons = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonLabel CreateRibbonLabel() => new RibbonLabel();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
    }

    public class RibbonBase : Component, OfficeRibbon
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory.Ribbons.Add(this);
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public event RibbonUIEventHandler Load;
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }

        /// <summary>Raised by the host once the ribbon is shown, with the ribbon as sender.</summary>
        public void RaiseLoad() => Load?.Invoke(this, new RibbonUIEventArgs());
    }

    public class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        protected RibbonCollectionBase(RibbonFactory factory) => _factory = factory;

        protected T GetRibbon<T>() where T : RibbonBase => _factory.Ribbons.OfType<T>().FirstOrDefault();
    }

    public class RibbonTab
    {
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
        public string Label { get; set; }
        public string Name { get; set; }
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public class RibbonGroup
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
        public string Label { get; set; }
        public string Name { get; set; }
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public class RibbonControl
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class RibbonLabel : RibbonControl { }

    public class RibbonButton : RibbonControl
    {
        public Core.RibbonControlSize ControlSize { get; set; }
        public string OfficeImageId { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public bool ShowImage { get; set; }
        public System.Drawing.Image Image { get; set; }
        public event RibbonControlEventHandler Click;

        public void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs());
    }

    public class RibbonToggleButton : RibbonControl
    {
        public Core.RibbonControlSize ControlSize { get; set; }
        public string OfficeImageId { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public bool ShowImage { get; set; }
        public bool Checked { get; set; }
        public event RibbonControlEventHandler Click;

        /// <summary>As Office does: Checked holds the new state when Click is raised.</summary>
        public void PerformClick()
        {
            Checked = !Checked;
            Click?.Invoke(this, new RibbonControlEventArgs());
        }
    }
}
