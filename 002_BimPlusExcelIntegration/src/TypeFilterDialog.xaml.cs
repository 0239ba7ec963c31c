/*
 * A WPF dialog for picking element types of a project division, grouped by database layer.
 * Assigning SelectedDivision loads the division's element types through IntBase, groups them per
 * layer with one element type per runtime Type, and then assigns Layer. That assignment drops
 * AllLayers and picks an initial layer. Picking a layer fills ItemsSource sorted by name and sets
 * whether OK is enabled. On OK, the list's selected items are mapped back to their Types in the
 * current layer's dictionary, stored in Result, and the dialog is closed with a true DialogResult.
 */
namespace BimPlusExcelIntegration
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using BimPlus.Sdk.Data.TenantDto;
    using BimPlus.Sdk.IfcData;
    using BimPlusExcelIntegration.Classes;
    using BimPlus.Client.Integration;
    using BimPlus.Sdk.Data.DbCore;

    /// <summary>
    /// Interaktionslogik für TypeFilterDialog.xaml
    /// </summary>
    public partial class TypeFilterDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until OK is clicked, then rebuilt on each click with the chosen element types keyed
        /// by their runtime Type.
        /// </summary>
        public Dictionary<Type, DtoElementType> Result;
        private List<DtoElementType> _itemsSource;
        private Type _currentItem;
        private bool _useFreeAttributes;
        /// <summary>
        /// Used only while loading element types; if it is null, the resulting exception is caught
        /// and the division yields an empty dictionary.
        /// </summary>
        public IntegrationBase IntBase;

        public TypeFilterDialog()
        {
            InitializeComponent();
            DataContext = this;
            UseFreeAttributes = false;
        }

        /// <summary>
        /// Keyed by layer, then by runtime Type; the SelectedDbLayer setter reads it, so it must be
        /// assigned before any layer is selected.
        /// </summary>
        public Dictionary<DbLayer, Dictionary<Type, DtoElementType>> LayerTypeObjectsDictionary { get; set; }

        /// <summary>
        /// Gets or sets the element types shown in the list.
        /// </summary>
        public List<DtoElementType> ItemsSource
        {
            get
            {
                return _itemsSource;
            }

            set
            {
                _itemsSource = value;
                this.OnPropertyChanged("ItemsSource");
            }
        }

        /// <summary>
        /// Gets or sets the current type.
        /// </summary>
        public Type CurrentItem
        {
            get { return _currentItem; }
            set
            {
                _currentItem = value;
                this.OnPropertyChanged("CurrentItem");
            }
        }

        public bool UseFreeAttributes
        {
            get
            {
                return _useFreeAttributes;
            }

            set
            {
                _useFreeAttributes = value;
                this.OnPropertyChanged("UseFreeAttributes");
            }
        }

        private List<DbLayer> _layer;

        /// <summary>
        /// Gets or sets the database layers available for the selected model.
        /// </summary>
        public List<DbLayer> Layer
        {
            get
            {
                return _layer;
            }

            set
            {
                // This is a reference comparison, so assigning the same list instance again
                // neither removes AllLayers nor reselects a layer.
                if (value != _layer)
                {
                    _layer = value;
                    // This removes the entry from the list instance passed in, not from a copy.
                    if (_layer.Contains(DbLayer.AllLayers))
                        _layer.Remove(DbLayer.AllLayers);

                    this.OnPropertyChanged("Layer");

                    // With no layers left, SelectedDbLayer is not assigned, so the previous layer
                    // and item list stay as they were.
                    if (_layer.Count > 0)
                    {
                        // Picks Memo as the initial layer, or the first layer when Memo is not
                        // among them.
                        SelectedDbLayer = _layer.Contains(DbLayer.Memo) ? DbLayer.Memo : _layer[0];
                    }
                }
            }
        }
        
        
        private DbLayer _selectedDbLayer;
        public DbLayer SelectedDbLayer
        {
            get
            {
                return _selectedDbLayer;
            }
            set
            {
                // There is no equality check, so selecting the current layer again still rebuilds
                // the list and updates OK.
                _selectedDbLayer = value;

                Dictionary<Type, DtoElementType> dict;

                if (LayerTypeObjectsDictionary.TryGetValue(_selectedDbLayer, out dict))
                {
                    var types = LayerTypeObjectsDictionary[_selectedDbLayer].Values.ToList();
                    // The list shows types alphabetically by Name, independent of dictionary
                    // order.
                    ItemsSource = types.OrderBy(t => t.Name).ToList();
                }
                else
                {
                    ItemsSource = null;
                }
                // Refreshes OK so it matches whether the list view now has items.
                SelectFirstItem();

                OnPropertyChanged(nameof(SelectedDbLayer));
            }
        }

        /// <summary>
        /// Gets or sets the models associated with the current context.
        /// </summary>
        public List<DtoDivision> Models { get; set; }
        private DtoDivision _selectedModel;

        public DtoDivision SelectedDivision
        {
            get
            {
                return _selectedModel;
            }
            set
            {
                _selectedModel = value;
                // The dictionary must be built first, because the Layer setter selects a layer and
                // that setter reads the dictionary.
                this.LayerTypeObjectsDictionary = GetLayerTypeObjectsDictionary(_selectedModel);
                this.Layer = LayerTypeObjectsDictionary.Keys.ToList();
                this.OnPropertyChanged("Layer");
            }
        }

        /// <summary>
        /// Builds the layer dictionary for one division: each element type's Type string gives the
        /// key Type, and the discipline derived from its Id gives the layer. A missing
        /// TopologyDivisionId passes the default value to the API.
        /// </summary>
        Dictionary<DbLayer, Dictionary<Type, DtoElementType>> GetLayerTypeObjectsDictionary(DtoDivision model)
        {
            Dictionary<DbLayer, Dictionary<Type, DtoElementType>> result = new Dictionary<DbLayer, Dictionary<Type, DtoElementType>>();
            try
            {
                result = new Dictionary<DbLayer, Dictionary<Type, DtoElementType>>();
                using (new TraceCodeTime("Load elements", "Import types", TracingLevel.Info))
                {
                    List<DtoElementType> _allElementTypes;
                    using (new TraceCodeTime("GetProjectElementTypes", "Import types", TracingLevel.Info))
                    {
                        _allElementTypes = IntBase.ApiCore.Projects.GetProjectElementTypes(model.TopologyDivisionId.GetValueOrDefault());
                    }
                    foreach (DtoElementType divisionElementType in _allElementTypes)
                    {
                        Type type = DbObjectList.GetType(divisionElementType.Type);

                        // Create layer
                        var layer = DbLayerHandler.GetLayer(DbObjectList.Discpline(divisionElementType.Id));
                        if (!result.ContainsKey(layer))
                        {
                            result.Add(layer, new Dictionary<Type, DtoElementType>());
                        }

                        // add type with elementType if not exists
                        if (!result[layer].ContainsKey(type))
                        {
                            result[layer].Add(type, divisionElementType);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Discards any layers already added, so a failure at any point gives callers an
                // empty dictionary rather than a partial one.
                result.Clear();
            }

            return result;
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            Result = new Dictionary<Type, DtoElementType>();

            Dictionary<Type, DtoElementType> dict;
            // If the current layer has no entry, dict stays null and Result stays empty, but the
            // dialog still closes with a true DialogResult.
            LayerTypeObjectsDictionary.TryGetValue(_selectedDbLayer, out dict);

            if (dict != null)
            {
                foreach (DtoElementType item in this.ListViewTypeNames.SelectedItems)
                {
                    // The listed items are this layer's dictionary values, so the lookup finds the
                    // Type key holding each selected item.
                    if (dict.ContainsValue(item))
                    {
                        var type = dict.FirstOrDefault(x => x.Value == item).Key;
                        Result.Add(type, item);
                    }
                }
            }

            // In WPF, setting DialogResult closes a window shown with ShowDialog and returns this
            // value to the caller.
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // At load, the list may already be filled from a layer chosen before the window was
            // shown, so OK is refreshed here too.
            SelectFirstItem();
        }

        /// <summary>
        /// Does not change the selection: it focuses the list and enables OK when the list view has
        /// items, and disables OK otherwise.
        /// </summary>
        void SelectFirstItem()
        {
            if (this.ListViewTypeNames.Items.Count > 0)
            {
                this.ListViewTypeNames.Focus();
                this.OKButton.IsEnabled = true;
            }
            else
            {
                this.OKButton.IsEnabled = false;
            }
        }
    }
}
