namespace BimPlusExcelIntegration.Properties
{
    /// <summary>
    /// Strongly typed access to Properties/Resources.resx, as the resource generator writes it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("BimPlusExcelIntegration.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static byte[] MicrosoftEdgeWebview2Setup
        {
            get { return ((byte[])(ResourceManager.GetObject("MicrosoftEdgeWebview2Setup", resourceCulture))); }
        }

        internal static string Topology
        {
            get { return ResourceManager.GetString("Topology", resourceCulture); }
        }
    }
}
