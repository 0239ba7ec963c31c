// Stand-in for Office's shared types (Microsoft.Office.Core) that the add-in calls: the ribbon
// control size and the workbook's custom document properties. Office is a host program: not rebuilt.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public enum RibbonControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }

    public enum MsoDocProperties { msoPropertyTypeString = 4 }

    public class DocumentProperties : IEnumerable
    {
        private readonly List<DocumentProperty> _items = new List<DocumentProperty>();

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            var property = new DocumentProperty(Name, Value);
            _items.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class DocumentProperty
    {
        internal DocumentProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
